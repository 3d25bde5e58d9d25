/*
 * Checks that the network time service fetches the time once through the gateway and answers later
 * reads from its cache until Reset. It also checks that a failed fetch returns zero and caches
 * nothing, so every read asks again. The constructor sets the plugin's static agent before it
 * builds the service by hand. Each test sets the gateway's TimeReply and TimeErrorCode, then
 * counts the requests the gateway records.
 */
using Torritix.SupportAssist.Client.DomainModel;
using Torritix.SupportAssist.Client.Plugin.MyAccount;
using Torritix.SupportAssist.Client.Plugin.MyAccount.Configuration;
using Torritix.SupportAssist.Client.Plugin.MyAccount.JWT;
using Torritix.SupportAssist.Client.SecurityHelper;
using Torritix.SupportAssist.Client.ServiceRegistry;

namespace MyAccount.Tests
{
    /// <summary>
    /// The network time: fetched once, then moved on from the cache until reset; a failed fetch caches nothing.
    /// </summary>
    public class NtpEpochTimeServiceTests
    {
        private readonly FakeGatewayClient _gateway = new FakeGatewayClient();
        private readonly NtpEpochTimeService _service;

        public NtpEpochTimeServiceTests()
        {
            // Sets the plugin's static agent to a commercial store before the service is built.
            // The plugin object made inside AgentOnly is discarded.
            PluginHost.AgentOnly(PluginHost.CommercialStore());
            var registry = new MyAccountUrlRegistry { NtpServerUrl = "https://localhost:5443/satd/ntp" };
            _service = new NtpEpochTimeService(new PluginResolver(), registry, _gateway, new MyAccountKeyProvider(), new CertificateUtility());
        }

        [Fact]
        public void TimeIsCachedUntilReset()
        {
            _gateway.TimeReply = new NtpEpochResponseDto { EpochMiliSeconds = 1_700_000_000_000 };

            long first = _service.EpochTimeStamp;
            long second = _service.EpochTimeStamp;
            // Two reads and one request show that the second read came from the cache.
            Assert.Single(_gateway.Requests);
            Assert.Equal(TorritixServerAccessProvider.Instance.SITSatdTorritixGatewayEApiKey, _gateway.Requests[0]["apikey"]);

            // The reply changes before Reset, so the read after it can only return
            // 1_800_000_000_000 by fetching again. That fetch raises the request count to 2.
            _gateway.TimeReply = new NtpEpochResponseDto { EpochMiliSeconds = 1_800_000_000_000 };
            _service.Reset();

            Assert.Equal(1_700_000_000_000, first);
            Assert.InRange(second, first, first + 5000);
            Assert.Equal(1_800_000_000_000, _service.EpochTimeStamp);
            Assert.Equal(2, _gateway.Requests.Count);
        }

        [Fact]
        public void FailedFetchGivesZeroAndCachesNothing()
        {
            // A null reply with error code "503" is the failure case. Both reads give 0, and each
            // makes its own request, so two reads leave two recorded requests.
            _gateway.TimeReply = null;
            _gateway.TimeErrorCode = "503";

            Assert.Equal(0, _service.EpochTimeStamp);
            Assert.Equal(0, _service.EpochTimeStamp);
            Assert.Equal(2, _gateway.Requests.Count);
        }
    }
}
