/*
 * Each test builds a consumer PluginHost, seeds its Store with tokens directly or through
 * GetTokensAsync, calls GetAccessTokenAsync and checks the token returned and what the store then
 * holds; tests that need an older token wrap the store with AgedTokenStore.Wrap.
 */
using Torritix.SupportAssist.Client.DomainModel;

namespace MyAccount.Tests
{
    /// <summary>
    /// The consumer access token: reused within 15 minutes of saving, validated against the OpenID keys after,
    /// renewed when invalid, and the registration reset when the refresh token is refused.
    /// </summary>
    public class ConsumerAccessTokenTests
    {
        [Fact]
        public void TokenSavedUnder15MinutesAgoIsReturnedUnchecked()
        {
            var host = new PluginHost(EProjectType.Consumer);
            // "not-checked" is not a JWT, so getting it back shows no validation ran.
            host.Store.SaveMyAccountTokenAsync(new MyAccountDetails { AccessToken = "not-checked", RefereshToken = "r", IdToken = "i" }).Wait();

            Assert.Equal("not-checked", host.Plugin.GetAccessTokenAsync().Result);
        }

        [Fact]
        public void OlderTokenValidAgainstTheOpenIdKeysIsReturned()
        {
            var host = new PluginHost(EProjectType.Consumer, wrapStore: AgedTokenStore.Wrap);
            string accessToken = host.Plugin.GetTokensAsync("code-123", "verifier-456").Result.AccessToken;

            Assert.Equal(accessToken, host.Plugin.GetAccessTokenAsync().Result);
            // The validation path is expected to record LastDnsResponseChecked in the store.
            Assert.NotEmpty(host.Store.GetAppSettingsValueAsync(EAppSetting.LastDnsResponseChecked).Result);
        }

        [Fact]
        public void OlderInvalidTokenIsRenewedAndSaved()
        {
            var host = new PluginHost(EProjectType.Consumer, wrapStore: AgedTokenStore.Wrap);
            MyAccountDetails tokens = host.Plugin.GetTokensAsync("code-123", "verifier-456").Result;
            // The extra "x" spoils the token's signature while the refresh token stays one the
            // service issued.
            host.Store.SaveMyAccountTokenAsync(new MyAccountDetails { AccessToken = tokens.AccessToken + "x", RefereshToken = tokens.RefereshToken, IdToken = tokens.IdToken }).Wait();

            string renewed = host.Plugin.GetAccessTokenAsync().Result;

            MyAccountDetails saved = host.Store.GetMyAccountDetailsAsync().Result;
            // Three dot-separated parts is the header.payload.signature form; a new refresh token
            // shows renewal saved both.
            Assert.Equal(3, renewed.Split('.').Length);
            Assert.Equal(renewed, saved.AccessToken);
            Assert.NotEqual(tokens.RefereshToken, saved.RefereshToken);
        }

        [Fact]
        public void RefusedRefreshTokenResetsTheRegistration()
        {
            var host = new PluginHost(EProjectType.Consumer, wrapStore: AgedTokenStore.Wrap);
            host.Store.SaveMyAccountTokenAsync(new MyAccountDetails { AccessToken = "expired", RefereshToken = "never-issued", IdToken = "i" }).Wait();

            // The refused refresh token gives an empty string and clears the registration details.
            Assert.Equal(string.Empty, host.Plugin.GetAccessTokenAsync().Result);
            Assert.Null(host.Store.GetRegistrationDetailsAsync().Result);
        }
    }
}
