/*
 * Supplies a MyAccount access token to callers, renews it when it has gone stale, and revokes or
 * deletes it on request. GetAccessToken reads the stored token set from the central data store and
 * checks it with IsAccessTokenValid. That check skips full validation for tokens saved within the
 * last 15 minutes and otherwise runs ValidateToken. ValidateToken verifies the JWT against an
 * OpenID Connect discovery document that is cached per instance and refetched at most daily. An
 * invalid token is renewed through RenewAccessToken and, if all three tokens come back, stored
 * again by SaveTokenResponse.
 */
using Torritix.SupportAssist.Client.AgentContracts;
using Torritix.SupportAssist.Client.DomainModel;
using Torritix.SupportAssist.Client.Logger;
using Torritix.SupportAssist.Client.Plugin.MyAccount;
using Torritix.SupportAssist.Client.Plugin.MyAccount.Configuration;
using Torritix.SupportAssist.Client.RestFramework;
using Torritix.SupportAssist.Client.SecurityHelper;
using Torritix.SupportAssist.Client.ServiceRegistry;
using Torritix.SupportAssist.Client.Utilities;
using Microsoft.IdentityModel.Protocols;
using Microsoft.IdentityModel.Protocols.OpenIdConnect;
using Microsoft.IdentityModel.Tokens;
using System;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Torritix.SupportAssist.Client.Plugin.MyAccount
{
    /// <summary>
    /// Windows-only; the platform analyzer flags calls to this class from code not guarded for
    /// Windows.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public class MyAccountAccessTokenHelper : IAccessTokenHelper
    {
        private readonly IPluginResolver _pluginResolver;
        private readonly IRestClient _restClient;
        private readonly ICertificateUtility _certificateUtility;
        private readonly IMyAccountUrlRegistry _urlRegistry;
        private readonly ILogger _logger = LogManager.GetLogger(typeof(MyAccountAccessTokenHelper));
        /// <summary>
        /// Cached discovery document (issuer and signing keys); null until ValidateToken first
        /// fetches it, and refreshed there when the shared last-checked timestamp is older than 24
        /// hours.
        /// </summary>
        private OpenIdConnectConfiguration discoveryDocument;

        /// <summary>
        /// Returns the central data store handle
        /// </summary>
        public ICentralDataStore CentralDataStore => _pluginResolver.GetInternalPlugin(MyAccount.Agent, typeof(ICentralDataStore)) as ICentralDataStore;

        /// <summary>
        /// Gets the registration management object
        /// </summary>
        public IRegistrationManager Registration => _pluginResolver.GetInternalPlugin(MyAccount.Agent, typeof(IRegistrationManager)) as IRegistrationManager;

        /// <summary>
        /// Constructor to initialize Authentication Helper
        /// </summary>
        /// <param name="pluginResolver"></param>
        /// <param name="restClient"></param>
        /// <param name="certificateUtility"></param>
        /// <param name="urlRegistry"></param>
        public MyAccountAccessTokenHelper(IPluginResolver pluginResolver,
                                               IRestClient restClient,
                                               ICertificateUtility certificateUtility,
                                               IMyAccountUrlRegistry urlRegistry)
        {
            _pluginResolver = pluginResolver;
            _restClient = restClient;
            _certificateUtility = certificateUtility;
            _urlRegistry = urlRegistry;
        }

        /// <summary>
        /// Gets the MyAccount access token
        /// </summary>
        /// <returns>AccessToken for MyAccount</returns>
        public string GetAccessToken()
        {
            try
            {
                _logger.Info("Get Access Token : MyAccount.");

                // The stored record supplies the access token, the refresh token used for renewal
                // and ModifiedTime, which drives the 15-minute shortcut in IsAccessTokenValid.
                MyAccountDetails tokenDetails = CentralDataStore.GetMyAccountDetailsAsync().GetAsyncResult();
                if (tokenDetails != null && !string.IsNullOrEmpty(tokenDetails.AccessToken))
                {
                    if (IsAccessTokenValid(tokenDetails.AccessToken, tokenDetails.ModifiedTime))
                    {
                        _logger.Debug("Token is valid");
                        return tokenDetails.AccessToken;
                    }
                    else
                    {
                        _logger.Debug("Token is not valid, going for renew tokens");
                        // RenewAccessToken never returns null, since on failure it returns an
                        // empty response, so the property checks below are enough to detect a
                        // failed renewal.
                        MyAccountResponse renewedTokens = RenewAccessToken(tokenDetails.RefereshToken);
                        // Only a complete set of access, id and refresh tokens is persisted; a
                        // partial response falls through to the empty-string result.
                        if (renewedTokens.AccessToken != null && renewedTokens.IdToken != null && renewedTokens.RefreshToken != null)
                        {
                            _logger.Debug("Saving the renewed tokens");
                            // Save the refreshed token in central data store.
                            return SaveTokenResponse(renewedTokens);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Error occurred during Get Access token : " + ex.Message);
            }
            // Empty string is the single failure signal: no stored record, an empty stored token,
            // an incomplete renewal, or any exception.
            return string.Empty;
        }

        /// <summary>
        /// Performs logout action
        /// </summary>
        /// <returns>is logout is success</returns>
        public bool Logout()
        {
            try
            {
                _logger.Debug("Performing Logout");
                // Server certificate acceptance for the revoke call is decided entirely by the
                // certificate utility, not by default TLS validation.
                HttpClientHandler handler = new HttpClientHandler
                {
                    ServerCertificateCustomValidationCallback = (sender, certificate, chain, sslPolicyErrors) =>
                    {
                        return _certificateUtility.ValidateUrlCertificate(certificate, sslPolicyErrors);
                    }
                };

                using HttpClient httpClient = new HttpClient(handler);

                // Fetching the refresh token.
                MyAccountDetails myAccountDetails = CentralDataStore.GetMyAccountDetailsAsync().GetAsyncResult();

                // Revocation endpoint built from the same base URL as the token endpoint used in
                // RenewAccessToken.
                string myAccountTokenUrl = this._urlRegistry.MyAccountUrl + "/di/v3/fp/oidc/revoke";
                string clientId = this._urlRegistry.MyAccountClientId;
                // A fresh random value is sent as code_verifier on every logout call; nothing else
                // in this class stores or reuses it.
                string nonce = GenerateNonce();

                // The stored refresh token is the token being revoked; the stored record itself is
                // left in place, and DeleteToken removes it separately.
                FormUrlEncodedContent content = new FormUrlEncodedContent(new List<KeyValuePair<string, string>>
                {
                    new KeyValuePair<string, string>("client_id", clientId),
                    new KeyValuePair<string, string>("code_verifier", nonce),
                    new KeyValuePair<string, string>("token", myAccountDetails.RefereshToken)
                });
                using HttpResponseMessage result = httpClient.PostAsync(myAccountTokenUrl, content).GetAsyncResult();
                // Only HTTP 200 counts as success; any other status, including other 2xx codes,
                // yields false.
                if (result != null && result.StatusCode == HttpStatusCode.OK)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Failed to perform logout : " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Performs delete token action
        /// </summary>
        /// <returns>Boolean</returns>
        public bool DeleteToken()
        {
            _logger.Info("Deleting MyAccount Token.");
            return CentralDataStore.DeleteMyAccountTokenAsync().GetAsyncResult();
        }

        /// <summary>
        /// Indicates whether Tech Direct user validation is required
        /// </summary>
        /// <returns>Boolean</returns>
        public bool IsTechDirectValidationRequired()
        {
            // Unconditional: this helper always requires Tech Direct validation.
            return true;
        }

        /// <summary>
        /// Method to validate the AccessToken
        /// </summary>
        /// <param name="accessToken">Access Token</param>
        /// <param name="modifiedTime">Time the token was last saved</param>
        private bool IsAccessTokenValid(string accessToken, DateTime modifiedTime)
        {
            try
            {
                _logger.Debug("Checking for Token Validity");
                bool isTokenValid = false;

                // An empty token yields false without touching the network.
                if (!string.IsNullOrEmpty(accessToken))
                {
                    // Check the access token expiry for every +15 minutes
                    if ((DateTime.Now - modifiedTime).TotalSeconds > 900)
                    {
                        isTokenValid = ValidateToken(accessToken);
                        return isTokenValid;
                    }
                    else
                    {
                        _logger.Debug("Token is valid");
                        isTokenValid = true;
                    }
                }
                return isTokenValid;
            }
            catch (Exception ex)
            {
                _logger.Error("Exception in validating the token : " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Method to Validate the Access Token
        /// </summary>
        /// <param name="token">Access Token</param>
        private bool ValidateToken(string token)
        {
            bool isTokenValid = false;
            try
            {
                _logger.Debug("Validating the token");

                // Unix timestamp of the last discovery fetch, kept in app settings and parsed
                // below with Convert.ToInt64.
                var lastPingTime = CentralDataStore.GetAppSettingsValueAsync(EAppSetting.LastDnsResponseChecked).GetAsyncResult();

                // Refetches when no timestamp exists, when this instance has no cached document (a
                // new instance refetches even if the stored timestamp is recent), or when the last
                // fetch plus 24 hours is before now.
                if (string.IsNullOrWhiteSpace(lastPingTime) || discoveryDocument == null || Convert.ToInt64(lastPingTime).ConvertToSystemDateTimeFromUnixTimeStamp().AddHours(24) < DateTime.Now)
                {
                    _logger.Debug("Fetching details from OpenId Configuration");
                    IConfigurationManager<OpenIdConnectConfiguration> configurationManager = new ConfigurationManager<OpenIdConnectConfiguration>(this._urlRegistry.MyAccountOpenIdConfigurationUrl, new OpenIdConnectConfigurationRetriever(), new HttpDocumentRetriever());
                    discoveryDocument = configurationManager.GetConfigurationAsync(CancellationToken.None).GetAsyncResult();
                    // The timestamp is written only after a successful fetch, so a failed
                    // retrieval throws before it and leaves the old time in place.
                    CentralDataStore.SaveAppSettingValueAsync(EAppSetting.LastDnsResponseChecked, DateTime.Now.ToUnixTimeStamp().ToString()).GetAsyncResult();
                }

                string issuer = discoveryDocument.Issuer;
                ICollection<SecurityKey> keys = discoveryDocument.SigningKeys;

                // Issuer, signature and expiry are checked by the handler; audience is skipped
                // here and checked through the client_id claim below instead.
                TokenValidationParameters validationParameters = new TokenValidationParameters
                {
                    ValidateIssuer = true,
                    ValidIssuer = issuer,
                    ValidateAudience = false,
                    ValidateIssuerSigningKey = true,
                    IssuerSigningKeys = keys,
                    ValidateLifetime = true,
                    // We are computing ClockSkew to 15 secs.
                    ClockSkew = TimeSpan.FromSeconds(15)
                };

                SecurityToken validatedToken;
                var tokenHandler = new JwtSecurityTokenHandler();
                // Throws on any failed check, so reaching the next line means issuer, signature
                // and lifetime all passed.
                tokenHandler.ValidateToken(token, validationParameters, out validatedToken);

                if (validatedToken != null)
                {
                    // There should be only a client id (aud) in the claim.
                    if (((JwtSecurityToken)validatedToken).Claims?.First(claim => claim.Type == "client_id").Value == this._urlRegistry.MyAccountClientId)
                    {
                        isTokenValid = true;
                    }
                    else
                    {
                        _logger.Error("Token is from invalid audience : " + ((JwtSecurityToken)validatedToken).Claims?.First(claim => claim.Type == "client_id").Value);
                    }
                }
            }
            catch (SecurityTokenExpiredException expiredEx)
            {
                _logger.Warning("Token is expired : " + expiredEx.Message);
            }
            catch (SecurityTokenInvalidSignatureException invalidSignatureEx)
            {
                _logger.Error("Token signature is invalid : " + invalidSignatureEx.Message);
            }
            catch (SecurityTokenInvalidLifetimeException invalidLifetimeEx)
            {
                _logger.Error("Token has invalid lifetime : " + invalidLifetimeEx.Message);
            }
            catch (Exception ex)
            {
                _logger.Error("Token is not valid : " + ex.Message);
            }
            // Every exception path leaves isTokenValid false, so callers go on to renewal.
            return isTokenValid;
        }

        /// <summary>
        /// Method to Get RefreshAccessToken
        /// </summary>
        /// <param name="refreshToken"></param>
        /// <returns>Json Response</returns>
        private MyAccountResponse RenewAccessToken(string refreshToken)
        {
            // Created up front so every early return and failure path hands back a non-null
            // response with null token properties.
            MyAccountResponse response = new MyAccountResponse();
            try
            {
                _logger.Debug("Inside GetRefresh Tokens");
                string myAccountTokenUrl = this._urlRegistry.MyAccountUrl + "/di/v3/fp/token";
                string redirectUrl = this._urlRegistry.MyAccountRedirectUrl;

                // The domain is checked before the refresh token is sent anywhere; a rejected
                // domain returns the empty response.
                if (!_certificateUtility.ValidateDomain(myAccountTokenUrl))
                {
                    _logger.Error("Invalid MyAccount URL domain");
                    return response;
                }

                // Left empty; the client-identifying values go through additionalHeaders instead.
                Dictionary<string, string> header = new Dictionary<string, string>();
                string clientId = this._urlRegistry.MyAccountClientId;

                // client id, grant type, refresh tokens are mandatory 
                List<KeyValuePair<string, string>> body = new List<KeyValuePair<string, string>>()
                {
                    new KeyValuePair<string, string>("client_id", clientId),
                    new KeyValuePair<string, string>("grant_type", "refresh_token"),
                    new KeyValuePair<string, string>("refresh_token",  refreshToken),
                    new KeyValuePair<string, string>("redirect_uri",  redirectUrl),
                    new KeyValuePair<string, string>("scope",  "openid profile" )
                };

                InstallDetails installDetails = CentralDataStore.GetInstallDetailsAsync().ConfigureAwait(false).GetAwaiter().GetResult();
                // ServiceTag may be null if device details are missing, and is then sent as a null
                // DeviceID header value.
                string deviceId = CentralDataStore.GetDeviceDetailsAsync().ConfigureAwait(false).GetAwaiter().GetResult()?.ServiceTag;

                EProjectType clientType = CentralDataStore.GetSubClientTypeAsync().GetAsyncResult();

                var additionalHeaders = new Dictionary<string, string>
                {
                    { "ClientVersion", installDetails.Version },
                    { "SubClientType", clientType.ToString() },
                    { "DeviceID", deviceId }
                };

                // The raw response body is also returned through result so known server error
                // messages can be matched below.
                response = _restClient.PerformActionForMyAccount<MyAccountResponse>(EHttpRestVerb.POST, myAccountTokenUrl, header, body, additionalHeaders, out string result);

                // These two messages mean the refresh token can no longer be used, so registration
                // details are reset instead of the response being treated as success.
                if (result.Contains("Invalid Refresh Token", StringComparison.OrdinalIgnoreCase) || result.Contains("Token issued time is past the sliding expiration", StringComparison.OrdinalIgnoreCase))
                {
                    _logger.Debug("The Refresh token is expired or invalid");
                    Registration.ResetRegistrationDetailsAsync().ConfigureAwait(false).GetAwaiter().GetResult();
                }
                else
                {
                    _logger.Debug("Successfully renewed the tokens");
                    return response;
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Exception in GetRefreshAccessToken : " + ex.Message);
            }
            // Reached after a registration reset or an exception; in the reset case the caller
            // still receives whatever was deserialized into response.
            return response;
        }

        /// <summary>
        /// Method to save the received token response
        /// </summary>
        /// <param name="tokenResponse"></param>
        /// <returns>Access Token</returns>
        private string SaveTokenResponse(MyAccountResponse tokenResponse)
        {
            // Save the refreshed token in central data store.
            MyAccountDetails myAccountDetails = new MyAccountDetails()
            {
                AccessToken = tokenResponse.AccessToken,
                RefereshToken = tokenResponse.RefreshToken,
                IdToken = tokenResponse.IdToken
            };
            // Only the three tokens are set on a new record before saving; no other fields of
            // MyAccountDetails are set here.
            CentralDataStore.SaveMyAccountTokenAsync(myAccountDetails).GetAsyncResult();

            return tokenResponse.AccessToken;
        }

        /// <summary>
        /// Produces a base64url value without padding: 32 random bytes encode to 44 base64
        /// characters ending in one '=', which trimming reduces to 43 characters.
        /// </summary>
        private static string GenerateNonce()
        {
            // generate a random `code_verifier`
            using var rng = RandomNumberGenerator.Create();
            var bytes = new byte[32];
            rng.GetBytes(bytes);
            // Replaces '+' and '/' with '-' and '_' so the value can be sent in URLs and form
            // fields without further escaping.
            return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }
    }
}
