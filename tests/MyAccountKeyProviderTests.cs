/*
 * Compares the gateway key MyAccountKeyProvider returns for an environment name with the keys
 * TorritixServerAccessProvider holds.
 */
using Torritix.SupportAssist.Client.DomainModel;
using Torritix.SupportAssist.Client.Plugin.MyAccount;

namespace MyAccount.Tests
{
    public class MyAccountKeyProviderTests
    {
        private readonly MyAccountKeyProvider _keyProvider = new MyAccountKeyProvider();

        [Fact]
        public void GatewayKeyFollowsTheBuildEnvironment()
        {
            TorritixServerAccessProvider keys = TorritixServerAccessProvider.Instance;

            // uat in lowercase gives the UAT key; the PROD key need only be contained in the held
            // one; an unknown name gives SIT's.
            Assert.Equal(keys.UATSatdTorritixGatewayEApiKey, _keyProvider.GetSatdGatewayApiKey("uat"));
            Assert.Contains(_keyProvider.GetSatdGatewayApiKey("PROD"), keys.PRODSatdTorritixGatewayEApiKey);
            Assert.Equal(keys.SITSatdTorritixGatewayEApiKey, _keyProvider.GetSatdGatewayApiKey("unknown"));
        }
    }
}
