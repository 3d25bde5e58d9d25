/*
 * Exercises each public plugin job through a freshly started PluginHost. Most tests use a consumer
 * project; server time and the device token use a commercial one. Tests that need a login first
 * exchange a code and verifier through GetTokensAsync and then use the tokens it returns. Many
 * checks read the host's store as well as the plugin's answer, so they cover both what a job
 * returns and what it leaves behind. Each task is awaited with Result or Wait.
 */
using System.Reflection;
using System.Text.Json;
using Torritix.Client.Framework.Common.Annotations;
using Torritix.SupportAssist.Client.DomainModel;

namespace MyAccount.Tests
{
    /// <summary>
    /// One test a job, through the plugin as the host loads it, against the stand-in services.
    /// </summary>
    public class PluginJobTests
    {
        [Fact]
        public void PluginInfoAndServiceType()
        {
            var host = new PluginHost(EProjectType.Consumer);
            AgentPluginInfo info = host.Plugin.GetAgentPluginInfo();
            PluginAttribute plugin = host.Plugin.GetType().GetCustomAttribute<PluginAttribute>();

            // The info must match the class's Plugin attribute: the Id string parsed as a Guid,
            // and the Name.
            Assert.Equal(new Guid(plugin.Id), info.PluginGuid);
            Assert.Equal(plugin.Name, info.PluginName);
            Assert.True(info.PluginEnabled);
            Assert.Equal(EServiceType.MyAccount, host.Plugin.GetServiceTypeAsync().Result);
        }

        [Fact]
        public void TokensFromACodeAreSaved()
        {
            var host = new PluginHost(EProjectType.Consumer);

            MyAccountDetails tokens = host.Plugin.GetTokensAsync("code-123", "verifier-456").Result;

            MyAccountDetails saved = host.Store.GetMyAccountDetailsAsync().Result;
            // All three tokens must be non-empty and equal to the ones the store holds after the
            // exchange.
            Assert.False(string.IsNullOrEmpty(tokens.AccessToken) || string.IsNullOrEmpty(tokens.RefereshToken) || string.IsNullOrEmpty(tokens.IdToken));
            Assert.Equal((tokens.AccessToken, tokens.RefereshToken, tokens.IdToken), (saved.AccessToken, saved.RefereshToken, saved.IdToken));
        }

        [Fact]
        public void ConsumerAccessTokenIsTheStoredOne()
        {
            var host = new PluginHost(EProjectType.Consumer);
            MyAccountDetails tokens = host.Plugin.GetTokensAsync("code-123", "verifier-456").Result;

            Assert.Equal(tokens.AccessToken, host.Plugin.GetAccessTokenAsync().Result);
        }

        [Fact]
        public void UserDetailsComeFromTheIdToken()
        {
            var host = new PluginHost(EProjectType.Consumer);
            MyAccountDetails tokens = host.Plugin.GetTokensAsync("code-123", "verifier-456").Result;

            CustomerContact user = host.Plugin.GetUserDetailsAsync(tokens.IdToken).Result;

            // The four fields come from the id token's claims. ReplyParsingTests shows that a
            // token lacking one of them gives a null user.
            Assert.Equal(("1000123", "Pat", "Doe", "pat.doe@example.com"), (user.Id, user.FirstName, user.LastName, user.Email));
        }

        [Fact]
        public void LogoutRevokesTheRefreshToken()
        {
            var host = new PluginHost(EProjectType.Consumer);
            host.Plugin.GetTokensAsync("code-123", "verifier-456").Wait();

            Assert.True(host.Plugin.LogoutAsync().Result);
        }

        [Fact]
        public void DeletingTheTokenClearsTheStore()
        {
            var host = new PluginHost(EProjectType.Consumer);
            host.Plugin.GetTokensAsync("code-123", "verifier-456").Wait();

            Assert.True(host.Plugin.DeleteAccessTokenAsync().Result);
            // After deletion the store returns null account details, not an empty object.
            Assert.Null(host.Store.GetMyAccountDetailsAsync().Result);
        }

        [Fact]
        public void ServerTimeAndItsReset()
        {
            var host = new PluginHost(EProjectType.Commercial);
            // now is read before any call, so the first server time must lie within 5 seconds
            // either side of it.
            long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

            long time = host.Plugin.GetServerTimeAsync().Result;
            long resetTime = host.Plugin.GetServerTimeAsync(resetCache: true).Result;
            host.Plugin.ClearServerTimeAsync().Wait();

            Assert.InRange(time, now - 5000, now + 5000);
            // Each read must be no earlier than the one before it and at most 5 seconds later,
            // through a reset read and then a clear. For example, if time is 1000, resetTime may
            // be anything from 1000 to 6000.
            Assert.InRange(resetTime, time, time + 5000);
            Assert.InRange(host.Plugin.GetServerTimeAsync().Result, resetTime, resetTime + 5000);
        }

        [Fact]
        public void CommercialAccessTokenIsADeviceJwtFetchedAfterACertificateExchange()
        {
            var host = new PluginHost(EProjectType.Commercial);

            string token = host.Plugin.GetAccessTokenAsync().Result;

            // Three dot-separated parts is the JWT compact form: header, payload and signature.
            Assert.Equal(3, token.Split('.').Length);
            // The exchange stores a PEM certificate and the token itself in app settings. A second
            // call returns the same token, and deletion sets the certificate setting to the empty
            // string.
            Assert.StartsWith("-----BEGIN CERTIFICATE-----", host.Store.GetAppSettingsValueAsync(EAppSetting.PublicCertificate).Result);
            Assert.Equal(token, host.Store.GetAppSettingsValueAsync(EAppSetting.JsonWebToken).Result);
            Assert.Equal(token, host.Plugin.GetAccessTokenAsync().Result);
            Assert.True(host.Plugin.DeleteAccessTokenAsync().Result);
            Assert.Equal(string.Empty, host.Store.GetAppSettingsValueAsync(EAppSetting.PublicCertificate).Result);
        }

        [Fact]
        public void TechDirectUserCheck()
        {
            var host = new PluginHost(EProjectType.Consumer);
            string accessToken = host.Plugin.GetTokensAsync("code-123", "verifier-456").Result.AccessToken;

            TechDirectUserResponse user = host.Plugin.GetTechDirectUserResponseAsync(accessToken).Result;
            // Appending "x" gives a token that must yield a non-user with status "Unauthorized".
            TechDirectUserResponse stranger = host.Plugin.GetTechDirectUserResponseAsync(accessToken + "x").Result;

            Assert.Equal((true, "Success", "pat.doe@example.com"), (user.IsTechDirectUser, user.ResponseStatus, user.ResponseField));
            Assert.Equal((false, "Unauthorized"), (stranger.IsTechDirectUser, stranger.ResponseStatus));
        }

        /// <summary>
        /// Each row expects count states, and the last one, at index count - 1, must have lastState
        /// as its description; US, for example, needs 51 entries ending in Wyoming.
        /// </summary>
        [Theory]
        [InlineData("US", 51, "Wyoming")]
        [InlineData("CA", 13, "Yukon")]
        public void StatesFromTheServerOrTheFallbackFile(string country, int count, string lastState)
        {
            var host = new PluginHost(EProjectType.Consumer);

            JsonElement states = JsonDocument.Parse(host.Plugin.GetStatesDetailsAsync(country, null).Result).RootElement.GetProperty("states");

            Assert.Equal(count, states.GetArrayLength());
            Assert.Equal(lastState, states[count - 1].GetProperty("description").GetString());
        }

        [Fact]
        public void AddressValidation()
        {
            var host = new PluginHost(EProjectType.Consumer);
            string accessToken = host.Plugin.GetTokensAsync("code-123", "verifier-456").Result.AccessToken;
            var good = new Address { Country = "US", StateCode = "TX", ZipOrPostalCode = "78701", City = "Austin", AddressLine1 = "1 Main St" };
            // The two addresses differ only in StateCode, so the "Invalid" answer is tied to the
            // state "ZZ".
            var bad = new Address { Country = "US", StateCode = "ZZ", ZipOrPostalCode = "78701", City = "Austin", AddressLine1 = "1 Main St" };

            // Walks ValidateAddressResponse, then ValidateAddressResult, then responseStatus.
            // GetProperty throws KeyNotFoundException if any level is missing, which fails the
            // test.
            string Status(Address address) => JsonDocument.Parse(host.Plugin.ValidateAddressAsync(address, accessToken).Result)
                .RootElement.GetProperty("ValidateAddressResponse").GetProperty("ValidateAddressResult").GetProperty("responseStatus").GetString();

            Assert.Equal("Valid", Status(good));
            Assert.Equal("Invalid", Status(bad));
        }
    }
}
