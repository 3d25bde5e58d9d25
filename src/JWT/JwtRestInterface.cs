/*
 * Fetches a JSON Web Token from the gateway URL in the URL registry by POSTing the service tag and
 * tenant id with signed headers, returning what the REST client reads back for the "Jwt" name.
 * GetJwtRequestHeaders builds the auth headers from the API key, a base64 copy of
 * "serviceTag,tenantId", a signature over that same text made with the stored private key, and the
 * NTP epoch time. FetchJsonWebToken adds client version, sub-client type and device id headers,
 * and retries once on error code 4010 after refreshing the NTP time in the shared header
 * dictionary. Error code 4020 raises the DeviceDeregistered event, a "JWT-3" code is handed back
 * as the literal string "JWT-3", and other failures give an empty string.
 */
using Torritix.Client.Framework.Common;
using Torritix.SupportAssist.Client.AgentContracts;
using Torritix.SupportAssist.Client.DomainModel;
using Torritix.SupportAssist.Client.Logger;
using Torritix.SupportAssist.Client.Plugin.MyAccount.Configuration;
using Torritix.SupportAssist.Client.RestFramework;
using Torritix.SupportAssist.Client.SecurityHelper;
using Torritix.SupportAssist.Client.ServiceRegistry;
using Torritix.SupportAssist.Client.Utilities;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Versioning;
using System.Text;

namespace Torritix.SupportAssist.Client.Plugin.MyAccount.JWT
{
    [SupportedOSPlatform("windows")]
    public class JwtRestInterface : IJwtRestInterface
    {
        private readonly ILogger _logger = LogManager.GetLogger(typeof(JwtRestInterface));
        private readonly IPluginResolver _pluginResolver;
        private readonly INtpEpochTimeService _ntpEpochTimeService;
        private readonly IRestClient _restClient;
        private readonly IMyAccountUrlRegistry _urlRegistry;
        private readonly IMyAccountKeyProvider _keyProvider;
        private readonly ICertificateUtility _certificateUtility;
        /// <summary>
        /// Resolved through the plugin resolver on every access instead of being stored by the
        /// constructor.
        /// </summary>
        private ICentralDataStore CentralDataStore => _pluginResolver.GetInternalPlugin(MyAccount.Agent, typeof(ICentralDataStore)) as ICentralDataStore;

        /// <summary>
        /// Constructor 
        /// </summary>
        /// <param name="pluginResolver">A resolver object to resolve external dependencies for plugins</param>
        /// <param name="ntpEpochTimeService">Service to get NTP Timestamp</param>
        /// <param name="restClient">Client to get Http requests</param>
        /// <param name="urlRegistry">URL data registry</param>
        /// <param name="myAccountKeyProvider">Key authorization provider</param>
        /// <param name="certificateUtility">Certificate utility.</param>
        public JwtRestInterface(IPluginResolver pluginResolver, INtpEpochTimeService ntpEpochTimeService, IRestClient restClient,
            IMyAccountUrlRegistry urlRegistry, IMyAccountKeyProvider myAccountKeyProvider, ICertificateUtility certificateUtility)
        {
            _pluginResolver = pluginResolver;
            _ntpEpochTimeService = ntpEpochTimeService;
            _restClient = restClient;
            _urlRegistry = urlRegistry;
            _keyProvider = myAccountKeyProvider;
            _certificateUtility = certificateUtility;
        }

        /// <summary>
        /// Gets the Json Web Token using serviceTag, registration Id and apikey.
        /// </summary>
        /// <returns></returns>
        public string FetchJsonWebToken(string serviceTag, string tenantId)
        {
            // Stays empty and serves only as the fallback when the retried call yields null, so
            // callers get an empty string rather than null.
            var responseToken = string.Empty;

            try
            {
                _logger.Info(">> FetchJsonWebToken");

                if (string.IsNullOrEmpty(serviceTag))
                {
                    _logger.Error("Invalid Service Tag. FetchJsonWebToken failed.");
                    return string.Empty;
                }

                if (string.IsNullOrEmpty(tenantId))
                {
                    _logger.Error("Invalid Registration Id. FetchJsonWebToken failed");
                    return string.Empty;
                }

                //Get the URL
                string jsonwebTokenServiceUrl = _urlRegistry.JsonwebTokenServiceUrl;

                // The registry URL is checked before any signing or network work; a URL that fails
                // gives an empty result.
                if (!_certificateUtility.ValidateDomain(jsonwebTokenServiceUrl))
                {
                    _logger.Error("Invalid Domain. FetchJsonWebToken failed");
                    return string.Empty;
                }

                var requestHeaders = GetJwtRequestHeaders(serviceTag, tenantId);

                // GetJwtRequestHeaders returns an empty dictionary when the signature or the epoch
                // time is unavailable, so a count of zero is its failure signal.
                if (requestHeaders.Count == 0)
                {
                    return string.Empty;
                }

                var deviceAuthRequestDto = new DeviceAuthRequestDto()
                {
                    ServiceTag = serviceTag,
                    TenantId = tenantId,
                };
                // Passed by ref into each POST and then read by the retry predicate, the
                // end-of-retry handler and the JWT-3 check below, so all of them see the code left
                // by the most recent attempt.
                string errorCode = string.Empty;

                //Headers required for server to redirect APIs to affinity server.
                var installDetails = CentralDataStore.GetInstallDetailsAsync().ConfigureAwait(false).GetAwaiter().GetResult();
                var subClientType = CentralDataStore.GetSubClientTypeAsync().GetAsyncResult();
                var commonReqHeaders = new Dictionary<string, string>
                {
                    { "ClientVersion", installDetails.Version },
                    { "SubClientType", subClientType.ToString() },
                    { "DeviceID", serviceTag}
                };

                // Make HTTP POST request to fetch JWT from TechDirect SATD Gateway API, using Retry attempt of 1.
                var responseHeader = RetryPolicyManager.ExecuteAsync(() =>
                {
                    _logger.Info(">>Fetch JWT | REST.");
                    var jwtToken = _restClient.PerformActionAndGetResponseHeader(
                        EHttpRestVerb.POST,
                        jsonwebTokenServiceUrl,
                        requestHeaders,
                        deviceAuthRequestDto,
                        "Jwt",
                        commonReqHeaders, ref errorCode);

                    // Each attempt checks its own error code right away;
                    // HandleDeviceDeregisteredError acts only on the deactivation code and ignores
                    // the rest.
                    if (!string.IsNullOrEmpty(errorCode))
                    {
                        HandleDeviceDeregisteredError(errorCode);
                    }

                    return jwtToken;
                }, retryOptions => retryOptions
                                  .OnBeginRetry((x, retryCount) =>
                                  {
                                      _logger.Debug("Attempting to reset and fetch latest NTP Epoch Time.");
                                      // A 4010 code leads here; the cached NTP time is dropped so
                                      // the next read asks for a fresh value.
                                      _ntpEpochTimeService.Reset();

                                      // Update NTP Epoch Time considered in the existing headers.
                                      var epochTime = _ntpEpochTimeService.GetEpochTimeStamp();
                                      // requestHeaders is the same dictionary the POST lambda
                                      // captured, so overwriting ntpValue here changes the header
                                      // the retry sends; the boolean reports whether a positive
                                      // time was obtained.
                                      requestHeaders["ntpValue"] = epochTime.ToString();
                                      return epochTime > 0;
                                  })
                                  .RetryAttempts(1)
                                  .RetryWhen((x, retryCount) => errorCode.EqualsIgnoreCase("4010"))
                                  .OnEndRetry((x, retryCount) =>
                                  {
                                      HandleDeviceDeregisteredError(errorCode);
                                      _logger.Info("<<Fetch JWT | REST.");
                                      return x;
                                  })
                                  ).GetAsyncResult();

                // GetJsonWebToken in JsonWebTokenManager compares against this marker and responds
                // with a certificate exchange followed by a second fetch.
                if (string.Equals(errorCode, "JWT-3", System.StringComparison.OrdinalIgnoreCase))
                {
                    _logger.Error("Received JWT-3 error code from SATD.");
                    return "JWT-3";
                }

                return responseHeader ?? responseToken;
            }
            catch (System.Exception e)
            {
                // Exceptions from the data store, signing or the REST call all end here and become
                // an empty string; the finally block logs the exit on every path, including the
                // early returns.
                _logger.Error("Exception occurred while getting JSON Web Token : " + e.Message);
                return string.Empty;
            }
            finally
            {
                _logger.Info("<< FetchJsonWebToken ");
            }
        }

        /// <summary>
        /// Gets the Http Request headers for Fetching JSON Web token.
        /// </summary>
        /// <param name="serviceTag"></param>
        /// <param name="tenantId"></param>
        /// <returns></returns>
        private Dictionary<string, string> GetJwtRequestHeaders(string serviceTag, string tenantId)
        {
            _logger.Debug("Creating Fetch JWT API Request Headers.");

            //Get Install Details
            InstallDetails installDetails = CentralDataStore.GetInstallDetailsAsync().GetAsyncResult();

            //Retrieve Api Key
            var apiKey = _keyProvider.GetSatdGatewayApiKey(installDetails.Build);

            //Get Message to be encoded after signing
            var message = $"{serviceTag},{tenantId}";
            // The unsigned message travels base64-encoded as authMsg alongside the signature over
            // the same "serviceTag,tenantId" text, so both headers must be built from identical
            // inputs.
            var msgByteStr = Convert.ToBase64String(Encoding.UTF8.GetBytes(message));

            //Use a SHA256 hashed string as Auth-Token when sending request.
            var signedAuthToken = GetSignedAuthToken(serviceTag, tenantId);
            // An empty signature, for example when no private key is stored, yields an empty
            // dictionary, which FetchJsonWebToken treats as failure.
            if (string.IsNullOrEmpty(signedAuthToken))
            {
                _logger.Error("Invalid signed Authorization token.");
                return new Dictionary<string, string>();
            }

            //Get the Epoch Timestamp value in seconds
            var epochTime = _ntpEpochTimeService.EpochTimeStamp;
            // Zero or negative means no usable NTP time; this reads the EpochTimeStamp property,
            // while the retry path calls GetEpochTimeStamp after a reset.
            if (epochTime <= 0)
            {
                _logger.Error("Invalid epoch time.");
                return new Dictionary<string, string>();
            }

            // The API key depends on the install build passed to the key provider, and the
            // signature is prefixed with "SGN " in the authToken header.
            return new Dictionary<string, string>
            {
                { "ntpValue",  $"{epochTime}" },
                { "authToken", "SGN " + signedAuthToken },
                { "authMsg",   msgByteStr },
                { "apikey",    apiKey }
            };
        }

        /// <summary>
        /// Fetches the signed authorization token using service tag, registrationId and device private key.
        /// </summary>
        /// <param name="serviceTag">Service tag of the device</param>
        /// <param name="tenantId">RegistrationId of the Device</param>
        /// <returns>SHA256 hash signed token</returns>
        private string GetSignedAuthToken(string serviceTag, string tenantId)
        {
            //Get Decrypted Private Key
            var httpMsgToBeSigned = $"{serviceTag},{tenantId}";
            // Signs "serviceTag,tenantId" with the device private key taken from app settings,
            // matching the message encoded into authMsg.
            var deviceKey = CentralDataStore.GetAppSettingsValueAsync(EAppSetting.PrivateKey).GetAsyncResult();
            return AsymmetricValidation.HashAndSignData(httpMsgToBeSigned, deviceKey);
        }

        /// <summary>
        /// Method to cleanup all device stored info and last options.
        /// </summary>
        /// <param name="errorCode"></param>
        [ExcludeFromCodeCoverage(Justification = "Part of Retry mechanism")]
        private void HandleDeviceDeregisteredError(string errorCode)
        {
            // Compared ignoring case against 4020; any other code, including an empty one, leaves
            // this method without effect.
            if (errorCode.EqualsIgnoreCase(JwtConstants.DeviceDeactivatedErrorCode))
            {
                _logger.Warning($"Error Code 4020 got while trying to fetch public certificate. Device has been deactivated. Raising {ECentralDataStoreEvents.DeviceDeregistered} event.");

                // The event carries no payload object, only the Tag "DeviceDeactivated", and is
                // raised through the plugin's agent.
                MyAccount.Agent.RaiseEvent(
                    ECentralDataStoreEvents.DeviceDeregistered.ToString(), this,
                    new EventManagerArgs(null) { Tag = "DeviceDeactivated" }, false);
            }
        }
    }
}
