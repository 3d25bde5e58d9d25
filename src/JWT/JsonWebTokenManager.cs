using Torritix.SupportAssist.Client.AgentContracts;
using Torritix.SupportAssist.Client.DomainModel;
using Torritix.SupportAssist.Client.Logger;
using Torritix.SupportAssist.Client.ServiceRegistry;
using Torritix.SupportAssist.Client.Utilities;
using System.Runtime.Versioning;
using System.Text;

namespace Torritix.SupportAssist.Client.Plugin.MyAccount.JWT
{
    /// <summary>
    /// Manages the device access token kept in the central data store. A cached token is returned
    /// only after it passes validation against the stored certificate and network time. Otherwise
    /// the certificate and token are renewed, and only a token that revalidates is saved.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public class JsonWebTokenManager : IJsonWebTokenManager
    {
        private readonly ILogger _logger = LogManager.GetLogger(typeof(JsonWebTokenManager));
        private readonly IPluginResolver _pluginResolver;
        private readonly IJwtValidator _jwtValidator;
        private readonly IJwtRestInterface _jwtRestInterface;
        private readonly INtpEpochTimeService _ntpEpochTimeService;
        private readonly ICertificateService _certificateService;
        /// <summary>
        /// This is resolved from the plugin resolver on every access, so each call can return a
        /// different store instance.
        /// </summary>
        private ICentralDataStore CentralDataStore => _pluginResolver.GetInternalPlugin(MyAccount.Agent, typeof(ICentralDataStore)) as ICentralDataStore;

        /// <summary>
        /// Constructor 
        /// </summary>
        /// <param name="pluginResolver"></param>
        /// <param name="ntpEpochTimeService"></param>
        /// <param name="jwtValidator"></param>
        /// <param name="jwtRestInterface"></param>
        /// <param name="certificateService"></param>
        public JsonWebTokenManager(IPluginResolver pluginResolver, INtpEpochTimeService ntpEpochTimeService,
            IJwtValidator jwtValidator, IJwtRestInterface jwtRestInterface, ICertificateService certificateService)
        {
            _pluginResolver = pluginResolver;
            _jwtValidator = jwtValidator;
            _jwtRestInterface = jwtRestInterface;
            _ntpEpochTimeService = ntpEpochTimeService;
            _certificateService = certificateService;
        }

        /// <summary>
        /// Gets the JSON Web Token
        /// </summary>
        /// <returns></returns>
        public string GetJsonWebToken()
        {
            _logger.Info("Getting JWT");

            // Every failure path returns an empty string rather than throwing, so callers must
            // treat empty as "no token".
            string tenantId = CentralDataStore.GetRegistrationDetailsAsync().GetAsyncResult()?.RegistrationId;
            if (string.IsNullOrEmpty(tenantId))
            {
                _logger.Error("Tenant Id cannot be empty.");
                return string.Empty;
            }

            string serviceTag = CentralDataStore.GetDeviceDetailsAsync().GetAsyncResult()?.ServiceTag;
            if (string.IsNullOrEmpty(serviceTag))
            {
                _logger.Error("Service Tag cannot be empty.");
                return string.Empty;
            }

            // Either value may be empty on first run. IsValid reports an empty certificate as
            // CertificateNotFound, and an empty token as InvalidJwt.
            string publicCertificate = CentralDataStore.GetAppSettingsValueAsync(EAppSetting.PublicCertificate).GetAsyncResult();
            string jsonWebToken = CentralDataStore.GetAppSettingsValueAsync(EAppSetting.JsonWebToken).GetAsyncResult();

            //If JsonWebToken is valid return immediately
            if (IsValid(jsonWebToken, serviceTag, tenantId, publicCertificate, out JwtValidationStatusCode jwtValidationStatus))
            {
                _logger.Info("JWT is valid.");
                return jsonWebToken;
            }

            _logger.Warning($"JWT Validation Failed. Validation Status : {jwtValidationStatus}");

            //If the JWT is invalid due to certificate error then fetch new certificate and try to validate.
            if (jwtValidationStatus == JwtValidationStatusCode.CertificateNotFound || jwtValidationStatus == JwtValidationStatusCode.ThumbprintMismatch)
            {
                _logger.Warning("Public Certificate Error.");

                // Only certificate errors trigger an exchange here. The new certificate is also
                // saved to the store inside DoCertificateExchange.
                publicCertificate = DoCertificateExchange(tenantId, serviceTag);
                if (string.IsNullOrEmpty(publicCertificate))
                {
                    _logger.Error("Could not exchange public certificate.");
                    ClearJwtInDatabase();
                    return string.Empty;
                }

                _logger.Info("Certificate Exchanged. Revalidate JWT.");
                // The return value is ignored on purpose. Only the new status matters, because it
                // decides whether a fresh token is fetched below. A token that now passes falls
                // through to the revalidation and save at the end.
                IsValid(jsonWebToken, serviceTag, tenantId, publicCertificate, out jwtValidationStatus);
            }

            //If the JWT is still invalid then fetch new JWT and validate.
            if (string.IsNullOrEmpty(jsonWebToken) || jwtValidationStatus == JwtValidationStatusCode.InvalidJwt ||
                jwtValidationStatus == JwtValidationStatusCode.TokenExpired || jwtValidationStatus == JwtValidationStatusCode.ThumbprintMismatch)
            {
                _logger.Warning($"Invalid JWT. Validation Status : {jwtValidationStatus}");

                jsonWebToken = _jwtRestInterface.FetchJsonWebToken(serviceTag, tenantId);

                if (string.IsNullOrEmpty(jsonWebToken))
                {
                    _logger.Error("Failed to fetch JWT from server.");
                    ClearJwtInDatabase();
                    return string.Empty;
                }
            }

            // Handle JWT-3 error code and retrieve a new JWT if needed.
            if (string.Equals(jsonWebToken, "JWT-3", System.StringComparison.OrdinalIgnoreCase))
            {
                jsonWebToken = HandleJwt3Error(tenantId, serviceTag);
                if (string.IsNullOrEmpty(jsonWebToken))
                {
                    _logger.Error("Failed to handle JWT-3 error.");
                    ClearJwtInDatabase();
                    return string.Empty;
                }

                _logger.Info("JWT fetched successfully.");
            }

            // Re-validate the fetched JWT before returning it.
            _logger.Info("Re-Validate JWT.");
            // The certificate is reread from the store because DoCertificateExchange, directly or
            // through HandleJwt3Error, may have saved a new one that the local variable does not
            // hold.
            publicCertificate = CentralDataStore.GetAppSettingsValueAsync(EAppSetting.PublicCertificate).GetAsyncResult();
            if (IsValid(jsonWebToken, serviceTag, tenantId, publicCertificate, out jwtValidationStatus))
            {
                _logger.Info("JWT is valid. Storing JWT in Database.");
                // Only a token that passed validation is ever persisted. Every failure path clears
                // the stored token instead, so a bad token is never reused.
                CentralDataStore.SaveAppSettingValueAsync(EAppSetting.JsonWebToken, jsonWebToken, true).GetAsyncResult();
                return jsonWebToken;
            }

            _logger.Warning($"JWT is Invalid. Validation Status : {jwtValidationStatus}");
            ClearJwtInDatabase();
            return string.Empty;
        }

        /// <summary>
        /// Delete token from local store
        /// </summary>
        /// <returns></returns>
        public bool DeleteToken()
        {
            _logger.Debug("Attempting to delete JWT.");
            // Unlike ClearJwtInDatabase, this also clears the certificate, which forces a
            // certificate exchange on the next GetJsonWebToken call.
            CentralDataStore.SaveAppSettingValueAsync(EAppSetting.JsonWebToken, string.Empty, true).GetAsyncResult();
            CentralDataStore.SaveAppSettingValueAsync(EAppSetting.PublicCertificate, string.Empty, true).GetAsyncResult();
            return true;
        }

        /// <summary>
        /// Clear the JWT in the database.
        /// </summary>
        private void ClearJwtInDatabase()
        {
            _logger.Info("Clearing JWT.");
            CentralDataStore.SaveAppSettingValueAsync(EAppSetting.JsonWebToken, string.Empty, true).GetAsyncResult();
        }

        /// <summary>
        /// Handle the JWT-3 error code by initiating a certificate exchange and retrieving a new JWT.
        /// </summary>
        /// <param name="tenantId">Tenant Id.</param>
        /// <param name="serviceTag">Service Tag.</param>
        /// <returns>Returns the new JWT if successfully retrieved; otherwise, returns an empty string.</returns>
        private string HandleJwt3Error(string tenantId, string serviceTag)
        {
            // Here the certificate is renewed before the token is fetched again, because the
            // server reported JWT-3 rather than the local validation.
            _logger.Warning("JWT-3 Error. Needs Certificate Exchange.");

            string publicCertificate = DoCertificateExchange(tenantId, serviceTag);
            if (string.IsNullOrEmpty(publicCertificate))
            {
                _logger.Error("Failed to exchange certificate.");
                return string.Empty;
            }

            _logger.Info("Fetching JWT after certificate exchange.");
            string jsonWebToken = _jwtRestInterface.FetchJsonWebToken(serviceTag, tenantId);
            if (string.IsNullOrEmpty(jsonWebToken))
            {
                _logger.Error("Failed to fetch JWT after certificate exchange.");
                return string.Empty;
            }

            return jsonWebToken;
        }

        /// <summary>
        /// Validates the json web token.
        /// </summary>
        /// <param name="jsonWebToken">JSON token string</param>
        /// <param name="serviceTag">Service tag of the system</param>
        /// <param name="tenantId">RegistrationId of the system.</param>
        /// <param name="publicCertificate">Certificate value.</param>
        /// <param name="jwtValidationStatus">Jwt status.</param>
        /// <returns></returns>
        private bool IsValid(string jsonWebToken, string serviceTag, string tenantId, string publicCertificate, out JwtValidationStatusCode jwtValidationStatus)
        {
            //First of all check and validate certificate
            if (string.IsNullOrEmpty(publicCertificate))
            {
                // The certificate is checked first so that an empty certificate is reported as
                // CertificateNotFound, which is the status that triggers a certificate exchange,
                // even when the token is also empty.
                jwtValidationStatus = JwtValidationStatusCode.CertificateNotFound;
                return false;
            }

            //Check JWT is not null or empty
            jwtValidationStatus = JwtValidationStatusCode.InvalidJwt;
            if (string.IsNullOrEmpty(jsonWebToken))
            {
                return false;
            }

            var certificateBytes = Encoding.UTF8.GetBytes(publicCertificate);
            //Check and Validate certificate
            CertificateAttributes certificateAttributes = _certificateService.GetCertificateAttributes(certificateBytes);

            //Get the ntp epoch time now
            long now = _ntpEpochTimeService.EpochTimeStamp;
            // When no network time is available, the status stays InvalidJwt. The token is
            // therefore refetched even if it is otherwise good.
            if (now <= 0)
            {
                _logger.Warning("Invalid NTP server time.");
                return false;
            }
            // EpochTimeStamp is treated as Unix milliseconds here. For example, 1700000000000
            // becomes 2023-11-14 22:13:20 UTC.
            var ntpTime = DateTimeOffset.FromUnixTimeMilliseconds(now).UtcDateTime;

            //Start checking and validating JWT.
            //Validate JWT
            var jwtValidationDto = new JwtValidationDto()
            {
                JsonWebToken = jsonWebToken,
                TenantId = tenantId,
                CertificateAttributes = certificateAttributes,
                Subject = serviceTag,
                Time = ntpTime
            };

            return _jwtValidator.IsValid(jwtValidationDto, out jwtValidationStatus);
        }

        /// <summary>
        /// Exchanges the public certificate using the signed authorization token and stores it.
        /// </summary>
        /// <param name="tenantId">RegistrationId of the Device</param>
        /// <param name="serviceTag">Service tag of the device</param>
        /// <returns>Public certificate, or an empty string on failure</returns>
        private string DoCertificateExchange(string tenantId, string serviceTag)
        {
            _logger.Info("Attempting Certificate Exchange.");
            // This only rejects zero. A negative timestamp passes this check but is rejected later
            // when the request headers are built.
            if (_ntpEpochTimeService.EpochTimeStamp == 0)
            {
                _logger.Warning("Invalid Epoch Time.");
                return string.Empty;
            }

            //Get the SignedAuthToken
            string signedToken = GetSignedAuthToken(serviceTag, tenantId);

            // The signed token proves possession of the device private key for the
            // "serviceTag,tenantId" message.
            string publicCertificate = _certificateService.FetchPublicCertificate(serviceTag, tenantId, signedToken);

            if (string.IsNullOrEmpty(publicCertificate))
            {
                _logger.Error("Public Certificate could not be downloaded.");
                return string.Empty;
            }
            _logger.Info("Public Certificate exchanged successfully.");

            //Save Public Certificate in db.
            _logger.Info("Saving Public Certificate to Database.");
            CentralDataStore.SaveAppSettingValueAsync(EAppSetting.PublicCertificate, publicCertificate, true).GetAsyncResult();
            return publicCertificate;
        }

        /// <summary>
        /// Gets Signed Auth Token
        /// </summary>
        /// <param name="serviceTag">Service Tag.</param>
        /// <param name="tenantId">Tenant Id.</param>
        /// <returns>Signed Auth Token.</returns>
        private string GetSignedAuthToken(string serviceTag, string tenantId)
        {
            //Get Decrypted Private Key
            var httpMsgToBeSigned = $"{serviceTag},{tenantId}";
            var deviceKey = CentralDataStore.GetAppSettingsValueAsync(EAppSetting.PrivateKey).GetAsyncResult();
            return SecurityHelper.AsymmetricValidation.HashAndSignData(httpMsgToBeSigned, deviceKey);
        }
    }
}
