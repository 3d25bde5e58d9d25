/*
 * Checks that replies the plugin cannot use come back as empty results without an exception. An
 * HTML page in place of a SOAP envelope gives a non-user with an empty field and status. An id
 * token missing one required claim gives a null user.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using Torritix.SupportAssist.Client.DomainModel;
using Torritix.SupportAssist.Client.Plugin.MyAccount;
using Torritix.SupportAssist.Client.Plugin.MyAccount.Configuration;
using Torritix.SupportAssist.Client.SecurityHelper;
using Torritix.SupportAssist.Client.ServiceRegistry;

namespace MyAccount.Tests
{
    /// <summary>
    /// Replies the plugin cannot use: a TechDirect answer that is no SOAP envelope, an id token without a claim.
    /// </summary>
    public class ReplyParsingTests
    {
        [Fact]
        public void UnparsableTechDirectReplyIsNoUser()
        {
            // The user-check service is built directly, so AgentOnly sets the static agent first.
            // The gateway's SoapReply is the HTML body that the service must parse.
            RecordingAgent agent = PluginHost.AgentOnly(new Torritix.SupportAssist.Client.Host.CentralDataStore(EProjectType.Consumer, "ST12345", "test-device", "reg-001", "1.0.0", "SIT"));
            var gateway = new FakeGatewayClient { SoapReply = "<html><body>Bad gateway</body></html>" };
            var registry = new MyAccountUrlRegistry { TechDirectServerUrl = "https://localhost:5443/techdirect" };

            TechDirectUserResponse response = new TechDirectServer(agent, registry, new CertificateUtility(), gateway, new PluginResolver())
                .GetTechDirectUserResponse("access-token");

            Assert.Equal((false, string.Empty, string.Empty), (response.IsTechDirectUser, response.ResponseField, response.ResponseStatus));
        }

        [Fact]
        public void IdTokenWithoutAClaimGivesNoUser()
        {
            var host = new PluginHost(EProjectType.Consumer);
            // The token carries every listed claim except family_name, each with the value
            // "value". No signing credentials are given, so the token is written unsigned.
            var claims = new[] { "profileid", "preferred_username", "given_name", "family_name" }
                .Where(type => type != "family_name").Select(type => new Claim(type, "value"));
            string idToken = new JwtSecurityTokenHandler().WriteToken(new JwtSecurityToken(claims: claims));

            Assert.Null(host.Plugin.GetUserDetailsAsync(idToken).Result);
        }
    }
}
