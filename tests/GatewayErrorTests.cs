/*
 * Builds the real JwtRestInterface, CertificateService and NtpEpochTimeService over
 * FakeGatewayClient, which answers from a queue of (value, code) replies and records each
 * request's fields, and FakeNetworkTime, which counts resets; each test queues replies, makes one
 * call and checks the result, the requests and the events recorded on the agent.
 */
using Torritix.SupportAssist.Client.DomainModel;
using Torritix.SupportAssist.Client.Plugin.MyAccount;
using Torritix.SupportAssist.Client.Plugin.MyAccount.Configuration;
using Torritix.SupportAssist.Client.Plugin.MyAccount.JWT;
using Torritix.SupportAssist.Client.SecurityHelper;
using Torritix.SupportAssist.Client.ServiceRegistry;
using Torritix.SupportAssist.Client.Utilities.StateLogger;

namespace MyAccount.Tests
{
    /// <summary>
    /// How the gateway calls (JSON web token, public certificate, network time) handle the gateway's error codes
    /// and addresses outside the allowed domain; the gateway's failures come from a double.
    /// </summary>
    public class GatewayErrorTests
    {
        private readonly RecordingAgent _agent = PluginHost.AgentOnly(PluginHost.CommercialStore());
        private readonly FakeGatewayClient _gateway = new FakeGatewayClient();
        private readonly FakeNetworkTime _time = new FakeNetworkTime();

        /// <summary>
        /// All three addresses hang off one base, so the domain test moves them together.
        /// </summary>
        private static MyAccountUrlRegistry Registry(string baseUrl) => new MyAccountUrlRegistry
        {
            JsonwebTokenServiceUrl = baseUrl + "/satd/jwt",
            PublicCertificateUrl = baseUrl + "/satd/certificate",
            NtpServerUrl = baseUrl + "/satd/ntp"
        };

        private string Call(string call, string baseUrl = "https://localhost:5443")
        {
            if (call == "jwt")
            {
                return new JwtRestInterface(new PluginResolver(), _time, _gateway, Registry(baseUrl), new MyAccountKeyProvider(), new CertificateUtility())
                    .FetchJsonWebToken("ST12345", "reg-001");
            }

            return new CertificateService(new PluginResolver(), _gateway, _time, Registry(baseUrl), new CertificateUtility(), new MyAccountKeyProvider(), new CommercialStateLogger())
                .FetchPublicCertificate("ST12345", "reg-001", "c2lnbmVk");
        }

        [Theory]
        [InlineData("jwt")]
        [InlineData("certificate")]
        public void Stale4010IsRetriedOnceWithAFreshNetworkTime(string call)
        {
            // The first reply carries only the code 4010; the retry gets "answer" with no code.
            _gateway.Replies.Enqueue((null, "4010"));
            _gateway.Replies.Enqueue(("answer", string.Empty));

            Assert.Equal("answer", Call(call));
            Assert.Equal(1, _time.Resets);
            // The retry must carry the time read after the single reset, which differs from the
            // first request's ntpValue.
            Assert.Equal(_time.TimeAfterReset.ToString(), _gateway.Requests[1]["ntpValue"]);
            Assert.NotEqual(_gateway.Requests[0]["ntpValue"], _gateway.Requests[1]["ntpValue"]);
        }

        [Theory]
        [InlineData("jwt", nameof(ECentralDataStoreEvents.DeviceDeregistered))]
        [InlineData("certificate", nameof(ECentralDataStoreEvents.DeviceIsDeactivated))]
        public void Deactivated4020RaisesTheEventOnTheAgent(string call, string eventName)
        {
            // A 4020 raises a different event per service, DeviceDeregistered for the token and
            // DeviceIsDeactivated for the certificate, gives an empty result and is not retried.
            _gateway.Replies.Enqueue((null, "4020"));

            Assert.Equal(string.Empty, Call(call));
            Assert.Contains(eventName, _agent.Events);
            Assert.Single(_gateway.Requests);
        }

        [Fact]
        public void Jwt3FromTheGatewayIsHandedOn()
        {
            _gateway.Replies.Enqueue((null, "JWT-3"));

            // JWT-3 comes back as the result, not as an error, so JsonWebTokenManager can react to
            // it, as JsonWebTokenManagerTests shows.
            Assert.Equal("JWT-3", Call("jwt"));
        }

        [Fact]
        public void AddressOutsideTheAllowedDomainIsNotCalled()
        {
            const string baseUrl = "https://satd.example.com";
            var networkTime = new NtpEpochTimeService(new PluginResolver(), Registry(baseUrl), _gateway, new MyAccountKeyProvider(), new CertificateUtility());

            // Outside the allowed domain the time is 0, the other calls give empty strings, and no
            // request reaches the gateway.
            Assert.Equal(0, networkTime.GetEpochTimeStamp());
            Assert.Equal(string.Empty, Call("jwt", baseUrl));
            Assert.Equal(string.Empty, Call("certificate", baseUrl));
            Assert.Empty(_gateway.Requests);
        }
    }
}
