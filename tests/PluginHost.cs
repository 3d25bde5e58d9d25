/*
 * PluginHost makes a data store and a recording agent, clears the resolver's cached service
 * provider, and constructs and starts the plugin. It then polls until startup has set the plugin's
 * private _restClient. AgentOnly only constructs the plugin, which sets the static agent for tests
 * that build one service directly. AgedTokenStore wraps a store so that account details read back
 * an hour old. FakeGatewayClient replays queued replies and records request headers, and
 * FakeNetworkTime returns a set time that jumps on Reset.
 */
using System.Reflection;
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Interfaces;
using Torritix.SupportAssist.Client.AgentContracts;
using Torritix.SupportAssist.Client.DomainModel;
using Torritix.SupportAssist.Client.Host;
using Torritix.SupportAssist.Client.Plugin.MyAccount;
using Torritix.SupportAssist.Client.Plugin.MyAccount.JWT;
using Torritix.SupportAssist.Client.RestFramework;

// The plugin keeps one service set per process (a cached provider, a static agent): no test runs beside another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MyAccount.Tests
{
    /// <summary>
    /// Loads the plugin as the host does: the stand-in store and registration manager as the agent's internal
    /// plugins, new MyAccount(agent), OnStartPlugin(), then waits for the start's background work.
    /// </summary>
    internal class PluginHost
    {
        /// <summary>
        /// wrapStore, when given, wraps only the store that the agent hands to the plugin. Store
        /// and the RegistrationManager keep the unwrapped instance, so tests read the real data
        /// underneath.
        /// </summary>
        public PluginHost(EProjectType subClientType, string serviceTag = "ST12345", Func<ICentralDataStore, ICentralDataStore> wrapStore = null)
        {
            Store = new CentralDataStore(subClientType, serviceTag, "test-device", "reg-001", "1.0.0", "SIT");
            Agent = new RecordingAgent(wrapStore == null ? Store : wrapStore(Store), new RegistrationManager(Store));
            // Resets the singleton resolver's ServiceProvider, which would otherwise carry over
            // from an earlier host in the same process.
            MyAccountDependencyResolver.GetInstance().ServiceProvider = null;
            var plugin = new Torritix.SupportAssist.Client.Plugin.MyAccount.MyAccount(Agent);
            Plugin = plugin;
            Plugin.OnStartPlugin();
            // OnStartPlugin returns before its background work ends, and _restClient becoming
            // non-null is taken as the sign that startup finished. SpinUntil polls for up to 20
            // seconds, and the assert fails the test if the field is still null.
            FieldInfo lastService = plugin.GetType().GetField("_restClient", BindingFlags.NonPublic | BindingFlags.Instance);
            Assert.True(SpinWait.SpinUntil(() => lastService.GetValue(plugin) != null, TimeSpan.FromSeconds(20)), "the plugin did not start");
        }

        public IMyAccount Plugin { get; }

        public CentralDataStore Store { get; }

        public RecordingAgent Agent { get; }

        /// <summary>
        /// Sets the plugin's static agent without starting it, for the parts tested on their own.
        /// </summary>
        public static RecordingAgent AgentOnly(CentralDataStore store)
        {
            RecordingAgent agent = new RecordingAgent(store, new RegistrationManager(store));
            _ = new Torritix.SupportAssist.Client.Plugin.MyAccount.MyAccount(agent);
            return agent;
        }

        /// <summary>
        /// Uses the same store values as PluginHost, with the commercial project type.
        /// </summary>
        public static CentralDataStore CommercialStore() => new CentralDataStore(EProjectType.Commercial, "ST12345", "test-device", "reg-001", "1.0.0", "SIT");
    }

    /// <summary>
    /// The stand-in agent, also recording the events raised on it.
    /// </summary>
    internal class RecordingAgent : IAgent
    {
        /// <summary>
        /// Internal plugin lookups go to this Agent, which is built from the objects passed to the
        /// constructor. Events stay in this class.
        /// </summary>
        private readonly Agent _agent;

        public RecordingAgent(params object[] internalPlugins)
        {
            _agent = new Agent(internalPlugins);
        }

        public List<string> Events { get; } = new List<string>();

        public object GetInternalPlugin(Type pluginType) => _agent.GetInternalPlugin(pluginType);

        /// <summary>
        /// Only the event name is recorded. The sender, args and isAsync are dropped, and nothing
        /// reaches the wrapped agent.
        /// </summary>
        public void RaiseEvent(string eventName, object sender, EventManagerArgs args, bool isAsync = true) => Events.Add(eventName);
    }

    /// <summary>
    /// A store whose saved tokens read as saved an hour ago.
    /// </summary>
    internal class AgedTokenStore : DispatchProxy
    {
        private ICentralDataStore _inner;

        /// <summary>
        /// DispatchProxy.Create builds the proxy through the parameterless constructor, so _inner
        /// can only be set after creation. Every ICentralDataStore call on the proxy then goes to
        /// Invoke.
        /// </summary>
        public static ICentralDataStore Wrap(ICentralDataStore inner)
        {
            ICentralDataStore proxy = Create<ICentralDataStore, AgedTokenStore>();
            ((AgedTokenStore)(object)proxy)._inner = inner;
            return proxy;
        }

        protected override object Invoke(MethodInfo targetMethod, object[] args)
        {
            // Every call goes to the wrapped store unchanged. For a Task<MyAccountDetails> result,
            // reading Result waits for the task; a non-null value then gets ModifiedTime set to
            // one hour before now. Null details and all other results pass through untouched.
            object result = targetMethod.Invoke(_inner, args);
            if (result is Task<MyAccountDetails> details && details.Result != null)
            {
                details.Result.ModifiedTime = DateTime.Now.AddHours(-1);
            }

            return result;
        }
    }

    /// <summary>
    /// A gateway that answers from a queue of (reply, error code) and records each request's headers.
    /// </summary>
    internal class FakeGatewayClient : IRestClient
    {
        /// <summary>
        /// Each call to the two string methods dequeues one pair. An empty queue makes Dequeue
        /// throw InvalidOperationException, so a test must queue one entry per such request.
        /// </summary>
        public Queue<(string Reply, string ErrorCode)> Replies { get; } = new Queue<(string, string)>();

        /// <summary>
        /// Holds a copy of each request's headers in call order. It is filled by GetResponse and
        /// the two string methods, never by PerformSoapAction.
        /// </summary>
        public List<Dictionary<string, string>> Requests { get; } = new List<Dictionary<string, string>>();

        public string SoapReply { get; set; }

        /// <summary>
        /// TimeReply and TimeErrorCode answer every GetResponse call, whatever T is. The
        /// (T)(object) cast throws InvalidCastException when a non-null reply is not a T.
        /// </summary>
        public NtpEpochResponseDto TimeReply { get; set; }

        /// <summary>
        /// Defaults to empty; FailedFetchGivesZeroAndCachesNothing sets "503".
        /// </summary>
        public string TimeErrorCode { get; set; } = string.Empty;

        public string PerformActionAndGetResponseString(EHttpRestVerb verb, string url, Dictionary<string, string> headers, object body, Dictionary<string, string> commonHeaders, ref string errorCode)
        {
            return Next(headers, out errorCode);
        }

        public string PerformActionAndGetResponseHeader(EHttpRestVerb verb, string url, Dictionary<string, string> headers, object body, string headerName, Dictionary<string, string> commonHeaders, ref string errorCode)
        {
            return Next(headers, out errorCode);
        }

        public T GetResponse<T>(string url, Dictionary<string, string> headers, Dictionary<string, string> commonHeaders, out string errorCode)
        {
            // Copies the headers so that later changes by the caller leave the record as it was. A
            // null headers dictionary makes this constructor throw ArgumentNullException.
            Requests.Add(new Dictionary<string, string>(headers));
            errorCode = TimeErrorCode;
            return (T)(object)TimeReply;
        }

        public string PerformSoapAction(EHttpRestVerb verb, string url, Dictionary<string, string> headers, string xml, Dictionary<string, string> commonHeaders, out string errorCode)
        {
            // SOAP calls always return SoapReply with an empty error code and are not added to
            // Requests.
            errorCode = string.Empty;
            return SoapReply;
        }

        public string PerformAction(EHttpRestVerb verb, string url, Dictionary<string, string> headers, string jsonBody, Dictionary<string, string> commonHeaders, out string errorCode) => throw new NotSupportedException();

        public T PerformActionForMyAccount<T>(EHttpRestVerb verb, string url, Dictionary<string, string> headers, List<KeyValuePair<string, string>> form, Dictionary<string, string> commonHeaders, out string errorResponse) => throw new NotSupportedException();

        private string Next(Dictionary<string, string> headers, out string errorCode)
        {
            Requests.Add(new Dictionary<string, string>(headers));
            (string reply, string error) = Replies.Dequeue();
            errorCode = error;
            return reply;
        }
    }

    /// <summary>
    /// Network time that moves on when reset.
    /// </summary>
    internal class FakeNetworkTime : INtpEpochTimeService
    {
        /// <summary>
        /// Both defaults are read when the object is built, so TimeAfterReset starts 1000 ms after
        /// Time.
        /// </summary>
        public long Time { get; set; } = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

        public long TimeAfterReset { get; set; } = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + 1000;

        public int Resets { get; private set; }

        public long EpochTimeStamp => Time;

        public long GetEpochTimeStamp() => Time;

        /// <summary>
        /// Counts the call and moves Time to TimeAfterReset. A second reset leaves Time where it is
        /// unless the test has changed TimeAfterReset in between.
        /// </summary>
        public void Reset()
        {
            Resets++;
            Time = TimeAfterReset;
        }
    }
}
