/*
 * Exposes the account plugin to the agent. The constructor stores the agent, and OnStartPlugin
 * builds the service objects on a worker thread; the public async methods then delegate to those
 * objects for token exchange, token storage, user details, logout and tech direct lookups.
 * Start-up runs in the background, so a call that arrives before OnMyAccountPluginStart finishes
 * sees null service fields. Several methods wrap their work in try/catch, logging the error and
 * returning an empty or default value. A token exchange flows from GetTokensAsync to GetTokens,
 * which makes the HTTP POST, and then to SaveServiceResponse, which writes to the central data
 * store.
 */
namespace Torritix.SupportAssist.Client.Plugin.MyAccount
{
    using System;
    using System.Collections.Generic;
    using System.IdentityModel.Tokens.Jwt;
    using System.Linq;
    using System.Text;
    using System.Threading.Tasks;
    using Torritix.Client.Framework.Common;
    using Torritix.Client.Framework.Common.Annotations;
    using Torritix.Client.Framework.Interfaces;
    using Torritix.SupportAssist.Client.AgentContracts;
    using Torritix.SupportAssist.Client.DomainModel;
    using Torritix.SupportAssist.Client.Logger;
    using Torritix.SupportAssist.Client.Plugin.MyAccount.Configuration;
    using Torritix.SupportAssist.Client.Plugin.MyAccount.JWT;
    using Torritix.SupportAssist.Client.RestFramework;
    using Torritix.SupportAssist.Client.SecurityHelper;
    using Torritix.SupportAssist.Client.ServiceRegistry;
    using Torritix.SupportAssist.Client.Utilities;
    using Torritix.SupportAssist.Client.Utilities.KeyCodeConverters;
    using Microsoft.Extensions.DependencyInjection;
    using System.Security.Cryptography.X509Certificates;
    using System.Runtime.Versioning;

    [Plugin("{2cf927b4-66b1-43e0-b519-ef47cd77ab05}", "MyAccount Plugin", Version = "1.0")]
    [Descriptor(Description = "Get Myaccount Token Details")]
    [Publisher(Name = "Torritix Inc.", Website = "https://torritix.com", Support = "SupportAssist Client")]
    [PublishedInterface(typeof(IMyAccount))]
    [SupportedOSPlatform("windows")]
    [PluginRequires(Id = "{7c9e6679-7425-40de-944b-e07fc1f90ae7}", Version = "1.0")]
    public class MyAccount : IMyAccount
    {
        #region Private Variables

        /// <summary>
        /// Assigned only in OnMyAccountPluginStart, as are the other service fields below.
        /// CentralDataStore depends on it, so reading the store before start-up completes throws.
        /// </summary>
        private IPluginResolver _pluginResolver;

        private INtpEpochTimeService _ntpService;

        private IMyAccountUrlRegistry _urlRegistry;

        private IAccessTokenHelper _accessTokenHelper;

        private ICertificateUtility _certificateUtility;
        
        /// <summary>
        /// Used by the three tech direct methods, which run its calls inside Task.Run.
        /// </summary>
        private ITechDirectServer _techDirectServer;

        /// <summary>
        /// Used only by GetTokens, for the token POST.
        /// </summary>
        private IRestClient _restClient;

        private readonly ILogger _logger = LogManager.GetLogger(typeof(MyAccount));

        /// <summary>
        /// Static, so one lock is shared by every MyAccount instance in the process.
        /// </summary>
        private static readonly object syncObject = new object();

        /// <summary>
        /// The class attributes carry the same name, id, description and version.
        /// GetAgentPluginInfo reports these constants, not the attribute values.
        /// </summary>
        private const string PluginName = "MyAccount Plugin";
        
        private const string PluginVersion = "1.0";
        
        private const string PluginId = "{2cf927b4-66b1-43e0-b519-ef47cd77ab05}";
        
        private const string PluginDesc = "Get Myaccount Token Details";

        private const string PublisherCompany = "Torritix Inc.";

        private const string PublisherWebsite = "https://torritix.com";

        private const string PublisherSupport = "SupportAssist Client";

        #endregion

        #region Properties

        /// <summary>
        /// Static and set by every constructor call, so with several instances all of them use the
        /// agent passed in last, both for resolver lookups and for dependency registration.
        /// </summary>
        public static IAgent Agent { get; private set; }
       
        /// <summary>
        /// Resolved again on each read, with no caching. The 'as' cast yields null if the resolver
        /// returns something other than ICentralDataStore, and callers then fail with
        /// NullReferenceException.
        /// </summary>
        public ICentralDataStore CentralDataStore
        {
            get
            {
                // Get service object for Central Data Store
                return _pluginResolver.GetInternalPlugin(Agent, typeof(ICentralDataStore)) as ICentralDataStore;
            }
        }
      
        #endregion

        #region Public Methods

        /// <summary>
        /// Get Plugin information about this plugin
        /// </summary>
        /// <returns>An object holding plugin meta information</returns>
        public AgentPluginInfo GetAgentPluginInfo()
        {
            //Return Plugin Info for MyAccount Plugin
            return new AgentPluginInfo()
            {
                PluginName = PluginName,
                PluginGuid = new Guid(PluginId),
                PluginVersion = PluginVersion,
                PluginDescription = PluginDesc,
                PluginApiVersion = PluginVersion,
                PluginEnabled = true
            };
        }

        /// <summary>
        /// Invoked when plugin is started
        /// </summary>
        public void OnStartPlugin()
        {
            // Invoke plugin start method in a Thread
            Task.Run(() => OnMyAccountPluginStart());
        }

        /// <summary>
        /// Invoked when plugin is stopped
        /// </summary>
        public void OnStopPlugin()
        {
            _logger.Info($"Plugin stopped for : {PluginName}");
        }

        /// <summary>
        /// Gets service type of this plugin
        /// </summary>
        /// <returns>Returns service type of this plugin</returns>
        public Task<EServiceType> GetServiceTypeAsync()
        {
            // Wraps a constant in Task.Run only to satisfy the async signature.
            return Task.Run(() =>
            {
                return EServiceType.MyAccount;
            });
        }

        /// <summary>
        /// Notifications are not supported by this plugin.
        /// </summary>
        /// <param name="eventMessage"></param>
        public Task NotifyAsync(BaseCommand eventMessage)
        {
            // The method is not async, so the exception is thrown at the call itself rather than
            // stored in a returned task.
            throw new NotSupportedException();
        }

        /// <summary>
        /// Notifications are not supported by this plugin.
        /// </summary>
        /// <param name="eventMessage"> Receives the message.</param>
        public Task NotifyAsync(MessageResponse eventMessage)
        {
            throw new NotSupportedException();
        }

        #endregion

        #region Constructor

        /// <summary>
        /// Constructor to initialize MyAccount Plugin with the plugin manager.
        /// </summary>
        /// <param name="agent"></param>
        public MyAccount(IAgent agent)
        {
            // Only stores the agent. Services are resolved later, when OnStartPlugin runs.
            Agent = agent;
        }

        #endregion

        /// <summary>
        /// Returns 0 when the NTP service has not been resolved yet, which can happen before or
        /// after a failed start-up. When resetCache is true, Reset is called before EpochTimeStamp
        /// is read.
        /// </summary>
        public async Task<long> GetServerTimeAsync(bool resetCache = false)
        {
            if (_ntpService == null)
            {
                return await Task.FromResult(0);
            }

            if (resetCache)
            {
                _ntpService.Reset();
            }

            return _ntpService.EpochTimeStamp;
        }

        /// <summary>
        /// Method to Get Tokens from the MyAccount service.
        /// </summary>
        /// <param name="code">Token Code.</param>
        /// <param name="codeVerifier">Code verifier.</param>
        /// <returns>Returns AccessToken, Id Token and Refresh Token.</returns>
        public async Task<MyAccountDetails> GetTokensAsync(string code, string codeVerifier)
        {
            try
            {
                // GetTokens runs synchronously on the caller's thread; ValueTask.FromResult only
                // wraps the finished result. GetTokens returns null on any failure, and
                // SaveServiceResponse turns that into empty details.
                MyAccountResponse myAccountResponse = await ValueTask.FromResult(GetTokens(code, codeVerifier));

                return SaveServiceResponse(myAccountResponse);
            }
            catch (Exception ex)
            {
                // Also catches failures from SaveServiceResponse, such as a null CentralDataStore.
                _logger.Error("Error occurred during Get Tokens : " + ex.Message);
            }

            return new MyAccountDetails();
        }

        public Task<TechDirectUserResponse> GetTechDirectUserResponseAsync(string accessToken)
        {
            try
            {
                _logger.Debug("Fetching tech direct user response");

                // Handles commercial scenario where no validation is required
                if (!_accessTokenHelper.IsTechDirectValidationRequired())
                {
                    // JwtAccessTokenHelper always answers false here, so in that flow every caller
                    // is reported as a tech direct user without any server call.
                    return Task.FromResult(new TechDirectUserResponse { IsTechDirectUser = true });
                }

                // An exception thrown inside the delegate, including one from a null
                // _techDirectServer, faults the returned task instead of reaching the catch below.
                return Task.Run(() => _techDirectServer.GetTechDirectUserResponse(accessToken));
            }
            catch (Exception ex)
            {
                _logger.Error($"Error occurred during GetTechDirectUserResponse : {ex}");
            }

            // Reached only when the check above throws synchronously, for example when
            // _accessTokenHelper is null. The caller gets a response with default values.
            return Task.Run(() => new TechDirectUserResponse());
        }

        public Task<string> GetStatesDetailsAsync(string countryCode, string accessToken)
        {
            try
            {
                _logger.Debug("Fetch tech direct State Details");
                // As in GetTechDirectUserResponseAsync, errors inside the delegate surface through
                // the task, not through this catch.
                return Task.Run(() => _techDirectServer.GetStatesDetails(countryCode, accessToken));
            }
            catch (Exception ex)
            {
                _logger.Error($"Error occurred during GetStatesDetailsAsync : {ex}");
            }

            // An empty string is the failure value for callers.
            return Task.FromResult(string.Empty);
        }

        public Task<string> ValidateAddressAsync(Address shippingAddress, string accessToken)
        {
            try
            {
                _logger.Debug("validating tech direct shippingAddress");
                // Errors from ValidateAddress surface through the returned task; only synchronous
                // failures fall through to the empty string.
                return Task.Run(() => _techDirectServer.ValidateAddress(shippingAddress, accessToken));
            }
            catch (Exception ex)
            {
                _logger.Error($"Error occurred during ValidateAddressAsync : {ex}");
            }

            return Task.FromResult(string.Empty);
        }
        
        /// <summary>
        /// Persists tokens only when all three are non-empty. For example, AccessToken "a", IdToken
        /// "" and RefreshToken "r" fall to the else branch and yield empty details. The store call
        /// is blocked on synchronously, and any exception it throws propagates to GetTokensAsync.
        /// </summary>
        private MyAccountDetails SaveServiceResponse(MyAccountResponse serviceResponse)
        {
            if (serviceResponse != null
                && !string.IsNullOrEmpty(serviceResponse.AccessToken)
                && !string.IsNullOrEmpty(serviceResponse.IdToken)
                && !string.IsNullOrEmpty(serviceResponse.RefreshToken))
            {
                MyAccountDetails myAccountDetails = new MyAccountDetails
                {
                    RefereshToken = serviceResponse.RefreshToken,
                    AccessToken = serviceResponse.AccessToken,
                    IdToken = serviceResponse.IdToken,
                };

                // The returned details are handed out only if the store reports a successful save.
                // On a false result the caller gets empty details, just as for a bad response.
                if (CentralDataStore.SaveMyAccountTokenAsync(myAccountDetails)
                    .ConfigureAwait(continueOnCapturedContext: false).GetAwaiter().GetResult())
                {
                    return myAccountDetails;
                }
                else
                {
                    _logger.Error("Not able to save Token in db");
                }
            }
            else
            {
                // This branch covers empty or missing token strings as well as a null response.
                _logger.Error("The token response is null");
            }

            return new MyAccountDetails();
        }

        /// <summary>
        /// Has no await. The token is fetched synchronously on the caller's thread while holding
        /// the static lock.
        /// </summary>
        public async Task<string> GetAccessTokenAsync()
        {
            // Locking for the single token creation
            lock (syncObject)
            {
                // The lock serialises callers, so concurrent requests cannot trigger token
                // creation at the same time.
                return _accessTokenHelper.GetAccessToken();
            }
        }

        /// <summary>
        /// Method to Get MyAccount Details of the user.
        /// </summary>
        /// <param name="idToken">Id token received from MyAccount service.</param>
        /// <returns>Returns user details.</returns>
        public Task<CustomerContact> GetUserDetailsAsync(string idToken)
        {
            _logger.Debug("Get MyAccount details for the user");

            try
            {
                // Only parses the token and does not check its signature, issuer or expiry.
                // Malformed input throws and is caught below.
                JwtSecurityTokenHandler jwtSecurityTokenHandler = new JwtSecurityTokenHandler();

                var readIdToken = jwtSecurityTokenHandler.ReadToken(idToken) as JwtSecurityToken;
                var claims = readIdToken?.Claims;
                // First throws InvalidOperationException when a claim is absent, which ends in the
                // null result below. The null-conditional chain gives null fields only when the
                // token or its claims are null.
                var profileId = claims?.First(claim => claim.Type == "profileid").Value;
                var email = claims?.First(claim => claim.Type == "preferred_username").Value;
                var firstName = claims?.First(claim => claim.Type == "given_name").Value;
                var lastName = claims?.First(claim => claim.Type == "family_name").Value;

                return Task.FromResult(
                    new CustomerContact()
                    {
                        Id = profileId, 
                        FirstName = firstName,
                        LastName = lastName, 
                        Email = email
                    });
            }
            catch (Exception ex)
            {
                _logger.Error($"Error in reading token to get User Details : " + ex.Message);
            }
            // Callers must handle a null contact on any parse or claim failure.
            return Task.FromResult((CustomerContact)null);
        }

        /// <summary>
        /// Method to Log out from MyAccount.
        /// </summary>
        /// <returns>Returns true if logout is successful.</returns>
        public async Task<bool> LogoutAsync()
        {
            try
            {
                _logger.Info("Attempting to logout.");

                // The configured account URL must pass the certificate domain check before logout
                // is delegated to the helper. JwtAccessTokenHelper's Logout always returns true.
                if (!_certificateUtility.ValidateDomain(_urlRegistry.MyAccountUrl))
                {
                    _logger.Error("Invalid MyAccount URL domain");
                    return false;
                }

                return await ValueTask.FromResult(_accessTokenHelper.Logout());
            }
            catch (Exception ex)
            {
                _logger.Error("Error occurred during logout. Error : " + ex.Message);
            }

            return false;
        }

        /// <summary>
        /// Method to Delete Access Token.
        /// </summary>
        /// <returns>Returns true if deleting Access Token is successful.</returns>
        public async Task<bool> DeleteAccessTokenAsync()
        {
            try
            {
                _logger.Info("Attempting to delete Access Token.");

                // Any exception from the helper's DeleteToken is logged and reported as false.
                return await ValueTask.FromResult(_accessTokenHelper.DeleteToken());
            }
            catch (Exception ex)
            {
                _logger.Error("Error occurred while deleting Access Token. Error : " + ex.Message);
            }

            return false;
        }

        /// <summary>
        /// Method to Make a Call for getting the Api tokens.
        /// </summary>
        /// <param name="codeToken">Authorization code used to get tokens.</param>
        /// <param name="codeVerifier">Code verifier used to get tokens.</param>
        /// <returns>Returns Tokens received from MyAccount service.</returns>
        private MyAccountResponse GetTokens(string codeToken, string codeVerifier)
        {
            // The token endpoint path is appended to the configured base URL. The whole URL is
            // validated before anything is sent.
            string authTokenURL = _urlRegistry.MyAccountUrl + "/di/v3/fp/token";
            string redirectUrl = _urlRegistry.MyAccountRedirectUrl;

            _logger.Debug($"myAccounturl: {authTokenURL}");

            if (!_certificateUtility.ValidateDomain(authTokenURL))
            {
                _logger.Error("Invalid MyAccount URL domain");
                return null;
            }

            try
            {
                string clientId = _urlRegistry.MyAccountClientId;

                // The Basic credential is Base64 of clientId, a colon, then the verifier followed
                // by the code. For example, clientId "abc", verifier "v" and code "c" give
                // "abc:vc", which encodes to "YWJjOnZj".
                string authorization = codeVerifier + codeToken;
                string basicConnectAuthUser = Convert.ToBase64String(Encoding.UTF8.GetBytes(clientId + ":" + authorization));

                Dictionary<string, string> headers = new Dictionary<string, string>
                {
                    { "Authorization", "Basic " + basicConnectAuthUser }
                };

                // Form fields for the authorization_code grant. The code and verifier are sent
                // here as well as inside the Authorization header.
                List<KeyValuePair<string, string>> keyValues = new List<KeyValuePair<string, string>>
                {
                    new KeyValuePair<string, string>("code", codeToken),
                    new KeyValuePair<string, string>("grant_type", "authorization_code"),
                    new KeyValuePair<string, string>("code_verifier", codeVerifier),
                    new KeyValuePair<string, string>("redirect_uri", redirectUrl),
                    new KeyValuePair<string, string>("client_id", clientId),
                };

                // Blocks on the store. A null result makes installDetails.Version below throw, and
                // that exception is caught and ends in a null return.
                InstallDetails? installDetails = CentralDataStore.GetInstallDetailsAsync()
                    .ConfigureAwait(continueOnCapturedContext: false)
                    .GetAwaiter()
                    .GetResult();

                // If device details are null, ServiceTag is null and the DeviceID header carries
                // null.
                string serviceTag = CentralDataStore.GetDeviceDetailsAsync()
                    .ConfigureAwait(continueOnCapturedContext: false)
                    .GetAwaiter()
                    .GetResult()?.ServiceTag;

                EProjectType subclientType = CentralDataStore.GetSubClientTypeAsync().GetAsyncResult();

                // Extra header values passed separately from the Authorization header to
                // PerformActionForMyAccount.
                Dictionary<string, string> headerParameters = new Dictionary<string, string>()
                {
                    ["ClientVersion"] = installDetails.Version,
                    ["SubClientType"] = subclientType.ToString(),
                    ["DeviceID"] = serviceTag
                };

                // On a null result, errorResponse holds the text that is logged below.
                MyAccountResponse? myAccountResponse = _restClient.PerformActionForMyAccount<MyAccountResponse?>(
                    EHttpRestVerb.POST,
                    authTokenURL,
                    headers,
                    keyValues,
                    headerParameters,
                    out string errorResponse);

                if (myAccountResponse != null)
                {
                    return myAccountResponse;
                }
                else
                {
                    _logger.Error("Error in GetTokens Method with message : " + errorResponse);
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Error in GetMyAccountTokens Method with message : " + ex.Message);
            }

            return null;
        }

        private void OnMyAccountPluginStart()
        {
            try
            {
                _logger.Info($"Plugin started for : {PluginName}");
                // Register uses the static Agent, so it depends on a constructor having run first.
                ServiceProvider serviceProvider = MyAccountDependencyResolver.GetInstance().Register(Agent);

                // The resolved converter is discarded; only the lookup is made.
                serviceProvider.GetService<IKeyCodeConverter>();
                // GetService returns null for types that are not registered. An exception partway
                // through leaves the fields after it null, and every later method then works with
                // them as they stand.
                _certificateUtility = serviceProvider.GetService<ICertificateUtility>();
                _pluginResolver = serviceProvider.GetService<IPluginResolver>();
                _ntpService = serviceProvider.GetService<INtpEpochTimeService>();
                _urlRegistry = serviceProvider.GetService<IMyAccountUrlRegistry>();
                _accessTokenHelper = serviceProvider.GetService<IAccessTokenHelper>();
                _techDirectServer = serviceProvider.GetService<ITechDirectServer>();
                _restClient = serviceProvider.GetService<IRestClient>();
            }
            catch (Exception ex)
            {
                _logger.Error($"Exception occurred while initializing MyAccount Plugin :{ex}");
            }
        }

        public async Task ClearServerTimeAsync()
        {
            _logger.Info($"Clearing Server Time.");
            // Has no null check or catch, so an unresolved _ntpService faults the returned task.
            await Task.Run(() => { _ntpService.Reset(); });
        }
    }
}
