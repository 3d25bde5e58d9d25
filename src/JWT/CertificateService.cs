/*
 * Obtains a public certificate from a REST endpoint and reads X.509 certificates into
 * CertificateAttributes. FetchPublicCertificate validates its inputs, takes the NTP epoch time and
 * checks the URL domain. It then POSTs the service tag and registration id with headers for the
 * signed token, the time, a message and an API key. An error code of "4010" triggers one retry
 * with a freshly fetched time. Failure paths record a registration status in the system state log
 * and return an empty string. The read methods load a certificate from a path or from bytes and
 * return null on failure.
 */
using Torritix.SupportAssist.Client.AgentContracts;
using Torritix.SupportAssist.Client.ServiceRegistry;
using Torritix.SupportAssist.Client.Plugin.MyAccount.Configuration;
using Torritix.SupportAssist.Client.DomainModel;
using Torritix.SupportAssist.Client.DomainModel.AddLogger;
using Torritix.SupportAssist.Client.Logger;
using Torritix.SupportAssist.Client.RestFramework;
using Torritix.SupportAssist.Client.SecurityHelper;
using Torritix.SupportAssist.Client.Utilities;
using Torritix.SupportAssist.Client.Utilities.StateLogger;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Runtime.Versioning;
using System.Security.Cryptography.X509Certificates;

namespace Torritix.SupportAssist.Client.Plugin.MyAccount.JWT
{
    [SupportedOSPlatform("windows")]
    public class CertificateService : ICertificateService
    {
        #region Private Members

        private readonly IPluginResolver _pluginResolver;
        private readonly IMyAccountUrlRegistry _urlRegistry;
        private readonly IRestClient _restClient;
        private readonly INtpEpochTimeService _ntpEpochTimeService;
        private readonly ICertificateUtility _certificateUtility;
        private readonly IMyAccountKeyProvider _myaccountKeyProvider;
        private readonly ISystemStateLogger _systemStateLogger;
        private readonly ILogger _logger = LogManager.GetLogger(typeof(CertificateService));

        /// <summary>
        /// Resolved through the plugin resolver on every access rather than stored. The as cast
        /// yields null if the resolved plugin is not an ICentralDataStore.
        /// </summary>
        private ICentralDataStore CentralDataStore
            => _pluginResolver.GetInternalPlugin(MyAccount.Agent, typeof(ICentralDataStore)) as ICentralDataStore;

        #endregion

        #region Constructors

        public CertificateService(IPluginResolver pluginResolver,
                                  IRestClient restClient,
                                  INtpEpochTimeService ntpEpochTimeService,
                                  IMyAccountUrlRegistry urlRegistry,
                                  ICertificateUtility certificateUtility,
                                  IMyAccountKeyProvider myAccountKeyProvider,
                                  ISystemStateLogger systemStateLogger)
        {
            _pluginResolver = pluginResolver;
            _urlRegistry = urlRegistry;
            _restClient = restClient;
            _ntpEpochTimeService = ntpEpochTimeService;
            _certificateUtility = certificateUtility;
            _myaccountKeyProvider = myAccountKeyProvider;
            _systemStateLogger = systemStateLogger;
        }
        #endregion

        #region Public Methods

        /// <summary>
        /// Returns the response body, or an empty string on any validation failure, error code or
        /// exception. The finally block logs the exit on every path.
        /// </summary>
        public string FetchPublicCertificate(string serviceTag, string registrationId, string signedAuthToken)
        {
            _logger.Info(">> GetPublicCertificate | REST.");

            try
            {
                // Argument checks come first, then the time and the domain, and only then the data
                // store and network calls. An empty registration id is logged with the certificate
                // API failure status, not a separate one.
                if (string.IsNullOrEmpty(serviceTag))
                {
                    _logger.Error("Invalid Service Tag. FetchPublicCertificate failed.");
                    LogRegistryInfo(RegistrationConstants.InvalidServiceTag);
                    return string.Empty;
                }

                if (string.IsNullOrEmpty(registrationId))
                {
                    _logger.Error("Invalid Registration Id. FetchPublicCertificate failed.");
                    LogRegistryInfo(RegistrationConstants.CertificateApiFailure);
                    return string.Empty;
                }

                // In NtpEpochTimeService, reading this property fetches from the server when
                // nothing is cached. Zero or a negative value means no usable time, so no request
                // is sent without one.
                long ntpValue = _ntpEpochTimeService.EpochTimeStamp;

                if (ntpValue <= 0)
                {
                    LogRegistryInfo(RegistrationConstants.ServerTimeNotExists);
                    return string.Empty;
                }

                string publicCertificateUrl = _urlRegistry.PublicCertificateUrl;

                if (!_certificateUtility.ValidateDomain(publicCertificateUrl))
                {
                    _logger.Error("Invalid Domain. FetchPublicCertificate failed.");
                    LogRegistryInfo(RegistrationConstants.InvalidDomain);
                    return string.Empty;
                }

                // The install details supply both the Build that selects the API key and the
                // Version sent as the ClientVersion header.
                var installDetail = CentralDataStore.GetInstallDetailsAsync().GetAsyncResult();

                //Fetch apikey
                string apiKey = _myaccountKeyProvider.GetSatdGatewayApiKey(installDetail.Build);

                //Fetch authMsg
                string authMsg = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(serviceTag + "," + registrationId));

                if (string.IsNullOrEmpty(authMsg))
                {
                    return string.Empty;
                }

                // The retry lambdas below capture this dictionary, so replacing ntpValue in
                // OnBeginRetry changes what the retried request sends. authMsg is the base64 of
                // "serviceTag,registrationId"; for tag ABC and id 42 it is QUJDLDQy.
                var requestHeaders = new Dictionary<string, string>
                {
                    { "ntpValue" , $"{ntpValue}" },
                    { "authToken" , "SGN " + signedAuthToken },
                    { "authMsg" , authMsg },
                    { "apikey" , $"{apiKey}" }
                };

                // The body repeats the service tag and registration id that authMsg also carries,
                // serialized under the names set on DeviceAuthRequestDto.
                var deviceAuthRequestDto = new DeviceAuthRequestDto
                {
                    ServiceTag = serviceTag,
                    TenantId = registrationId
                };

                // The REST client fills this through ref inside the lambda. Because the lambda
                // captures the local, RetryWhen, OnEndRetry and the check after the retry all read
                // the last value written.
                var errorCode = String.Empty;

                var subClientType = CentralDataStore.GetSubClientTypeAsync().GetAsyncResult();
                var CommonReqHeaders = new Dictionary<string, string>
                {
                    { "ClientVersion", installDetail.Version },
                    { "SubClientType", subClientType.ToString() },
                    { "DeviceID", serviceTag }
                };

                // The action runs at most twice: RetryAttempts(1) allows one retry, and RetryWhen
                // requests it only when the error code equals "4010", ignoring case. OnEndRetry
                // repeats the deactivation check and passes its input through unchanged.
                string returnValue = RetryPolicyManager.ExecuteAsync(() =>
                {
                    _logger.Info(">>Public Certificate Exchange | REST.");
                    var response = _restClient.PerformActionAndGetResponseString(EHttpRestVerb.POST, publicCertificateUrl, requestHeaders, deviceAuthRequestDto, CommonReqHeaders, ref errorCode);

                    //Check for device deactivated scenario
                    if (!string.IsNullOrEmpty(errorCode))
                    {
                        HandleDeviceDeactivatedError(errorCode);
                    }

                    return response;
                },
                 retryOptions =>
                   retryOptions
                       .OnBeginRetry((x, retryCount) =>
                       {
                           _logger.Debug("Attempting to reset and fetch latest NTP Epoch Time.");

                           // Reset clears the cached time so the following read goes to the
                           // server. The new value overwrites the ntpValue header before the
                           // retried request, and the lambda reports whether a positive time was
                           // obtained.
                           _ntpEpochTimeService.Reset();

                           long ntpValue = _ntpEpochTimeService.GetEpochTimeStamp();
                           requestHeaders["ntpValue"] = ntpValue.ToString();

                           return ntpValue > 0;
                       })
                       .RetryAttempts(1)
                       .RetryWhen((x, retryCount) => errorCode.EqualsIgnoreCase("4010"))
                       .OnEndRetry((x, retryCount) =>
                       {
                           //Check for device deactivated scenario
                           HandleDeviceDeactivatedError(errorCode);

                           _logger.Info("<<Public Certificate Exchange | REST.");
                           return x;
                       })).GetAsyncResult();

                //log registration state info
                if (!string.IsNullOrEmpty(errorCode))
                {
                    // A non-empty error code wins over any response body, so a body that comes
                    // back with an error code is discarded.
                    LogRegistryInfo(RegistrationConstants.CertificateApiFailure);
                    _logger.Error("Some error occurred while getting public certificate : " + errorCode);
                    return string.Empty;
                }

                // A null response becomes an empty string, so callers only need to test for empty.
                return returnValue ?? string.Empty;
            }
            catch (Exception ex)
            {
                // Exceptions from the data store, key provider, REST client or retry policy all
                // end here with the same status that an error code produces.
                LogRegistryInfo(RegistrationConstants.CertificateApiFailure);
                _logger.Error("Exception occurred while getting public certificate : " + ex.Message);
                return string.Empty;
            }
            finally
            {
                _logger.Info("<< GetPublicCertificate| REST.");
            }
        }

        public CertificateAttributes? ReadCertificateAttributes(string certificatePath)
        {
            using X509Certificate2? certificate = ReadCertificate(certificatePath);

            // The using declaration disposes the certificate when the method returns, so every
            // field is read into the result before then.
            if (certificate == null)
            {
                return null;
            }

            // ToXmlString(false) exports only the public parameters. This mapping has no try
            // block, so an exception while reading the key reaches the caller, unlike a failure in
            // the load step.
            return new CertificateAttributes
            {
                Subject = certificate.Subject,
                Issuer = certificate.Issuer,
                ExpiryDate = certificate.GetExpirationDateString(),
                SHA1Thumbprint = certificate.Thumbprint,
                RSAKeyValueXMLString = certificate.PublicKey.Key.ToXmlString(false),
                RSAPublicKey = certificate.GetRSAPublicKey(),
                RawData = certificate.RawData
            };
        }

        public X509Certificate2? ReadCertificate(string certificatePath)
        {
            try
            {
                // A missing file returns null without attempting a load. Load errors are caught,
                // logged and also give null.
                if (!File.Exists(certificatePath))
                {
                    _logger.Error("Certificate is not found on specified path.");
                    return null;
                }

                return new X509Certificate2(certificatePath);
            }
            catch (Exception ex)
            {
                _logger.Error($"Failed to read certificate : {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// To Read X509Certificate2 From Base64EncodedContent
        /// </summary>
        /// <param name="base64EncodedContent">The certificate content.</param>
        /// <returns>The <see cref="X509Certificate2"/></returns>
        public X509Certificate2? ReadCertificateContent(byte[] base64EncodedContent)
        {
            _logger.Info($"Reading Certificate from Base64EncodedContent");
            try
            {
                // Null or empty input returns null before the constructor runs. Any other bytes go
                // straight to the X509Certificate2 constructor, whose failures are logged and
                // return null.
                if (base64EncodedContent == null || base64EncodedContent.Length == 0)
                {
                    _logger.Error("Content not found.");
                    return null;
                }

                return new X509Certificate2(base64EncodedContent);
            }
            catch (Exception ex)
            {
                _logger.Error($"Failed to read certificate content: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// To Get Certificate Attributes From Base64EncodedContent
        /// </summary>
        /// <param name="base64EncodedContent">The certificate content.</param>
        /// <returns>The <see cref="CertificateAttributes"/></returns>
        public CertificateAttributes? GetCertificateAttributes(byte[] base64EncodedContent)
        {
            _logger.Info("Getting Certificate Attributes from base64EncodedContent.");

            using X509Certificate2? certificate = ReadCertificateContent(base64EncodedContent);

            if (certificate == null)
            {
                _logger.Error("Failed to read certificate attributes.");
                return null;
            }

            // This is the same mapping as ReadCertificateAttributes, fed from bytes instead of a
            // file path.
            return new CertificateAttributes
            {
                Subject = certificate.Subject,
                Issuer = certificate.Issuer,
                ExpiryDate = certificate.GetExpirationDateString(),
                SHA1Thumbprint = certificate.Thumbprint,
                RSAKeyValueXMLString = certificate.PublicKey.Key.ToXmlString(false),
                RSAPublicKey = certificate.GetRSAPublicKey(),
                RawData = certificate.RawData
            };
        }
        #endregion

        #region Private Methods

        /// <summary>
        /// When the code matches JwtConstants.DeviceDeactivatedErrorCode, ignoring case, this
        /// raises the agent's DeviceIsDeactivated event tagged DeviceDeactivated. Any other code
        /// does nothing.
        /// </summary>
        [ExcludeFromCodeCoverage(Justification = "Part of Retry mechanism")]
        private void HandleDeviceDeactivatedError(string errorCode)
        {
            //Check for device deactivated scenario
            if (errorCode.EqualsIgnoreCase(JwtConstants.DeviceDeactivatedErrorCode))
            {
                _logger.Warning($"Error Code 4020 got while trying to fetch public certificate. Device has been deactivated. Raising {ECentralDataStoreEvents.DeviceIsDeactivated} event.");
                MyAccount.Agent.RaiseEvent(ECentralDataStoreEvents.DeviceIsDeactivated.ToString(), this, new Torritix.Client.Framework.Common.EventManagerArgs(null) { Tag = "DeviceDeactivated" });
            }
        }

        /// <summary>
        /// Writes the status as JSON to the system state log at debug level under the MyAccountEIQS
        /// owner. The status is formatted as "code : description", the time is local, and
        /// InstanceID is null when no device details are returned.
        /// </summary>
        private void LogRegistryInfo(RegistrationStatus registrationStatus)
        {
            var deviceDetails = CentralDataStore.GetDeviceDetailsAsync().GetAsyncResult();

            var registryStateInfo = new RegistryStateInfo
            {
                StatusCode = $"{registrationStatus.Code} : {registrationStatus.Description}",
                Time = DateTime.Now,
                InstanceID = deviceDetails?.DeviceName
            };

            _systemStateLogger.LogRegistryState(JsonSerializer.Serialize(registryStateInfo), LogOwners.MyAccountEIQS, SystemStateLogLevel.Debug);
        }
        #endregion
    }
}
