/*
 * Talks to a TechDirect web service for the MyAccount plugin in three ways: it checks whether an
 * access token belongs to a TechDirect user, validates a shipping address, and fetches the states
 * of a country. SOAP calls take one of two paths. PerformTechDirectSoapAction goes through the
 * injected REST client to the registry URL, while TechDirect builds its own HttpClient against the
 * URL decrypted in the constructor and checks that server's certificate. States come from a
 * GraphQL POST through the REST client, with an embedded JSON resource as the fallback.
 * ValidateAddress and GetStatesDetails catch and log exceptions, and return an empty string or the
 * fallback data instead.
 */
namespace Torritix.SupportAssist.Client.Plugin.MyAccount
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.IO;
    using System.Linq;
    using System.Net.Http;
    using System.Net.Http.Headers;
    using System.Runtime.Versioning;
    using System.Security;
    using System.Text;
    using System.Threading.Tasks;
    using System.Xml;
    using System.Xml.Linq;
    using Torritix.Client.Framework.Interfaces;
    using Torritix.SupportAssist.Client.AgentContracts;
    using Torritix.SupportAssist.Client.DomainModel;
    using Torritix.SupportAssist.Client.Logger;
    using Torritix.SupportAssist.Client.Plugin.MyAccount;
    using Torritix.SupportAssist.Client.Plugin.MyAccount.Configuration;
    using Torritix.SupportAssist.Client.RestFramework;
    using Torritix.SupportAssist.Client.SecurityHelper;
    using Torritix.SupportAssist.Client.ServiceRegistry;
    using Torritix.SupportAssist.Client.Utilities;
    using Torritix.SupportAssist.Client.Utilities.KeyCodeConverters;
    using Microsoft.Extensions.Configuration;
    using Microsoft.Extensions.DependencyInjection;
    using Newtonsoft.Json;

    /// <summary>
    /// This class deals with the operation related to the TechDirect Web Server.
    /// </summary>
    [ExcludeFromCodeCoverage]
    [SupportedOSPlatform("windows")]
    public class TechDirectServer : ITechDirectServer
    {
        /// <summary>
        /// Carries the SOAP call in PerformTechDirectSoapAction and the GraphQL call in
        /// GetStatesDetails; TechDirect bypasses it and uses its own HttpClient.
        /// </summary>
        private readonly IRestClient _restClient;

        /// <summary>
        /// Supplies the TechDirect URL used by PerformTechDirectSoapAction and the GraphQL URL used
        /// by GetStatesDetails.
        /// </summary>
        private readonly IMyAccountUrlRegistry _urlRegistry;

        /// <summary>
        /// Checks a URL's domain before each SOAP call, and the server certificate inside
        /// TechDirect's HTTPS handler.
        /// </summary>
        private readonly ICertificateUtility _certificateUtility;

        private readonly IPluginResolver _pluginResolver;

        #region Private Members

        /// <summary>
        /// Logger object of <see cref="TechDirectServer"/>
        /// </summary>
        private readonly ILogger _logger = LogManager.GetLogger(typeof(TechDirectServer));

        /// <summary>
        /// Set once in the constructor by decrypting the configured "TechDirectServerUrl" value,
        /// and read only by TechDirect.
        /// </summary>
        private readonly string _url;
        #endregion Private Members

        #region Private Constants

        /// <summary>
        /// SOAP Action
        /// </summary>
        private const string SoapAction = "http://www.dosd.torritix.com/";

        /// <summary>
        /// SOAP content for TechDirect user request.
        /// </summary>
        private const string TdsUserContext = "<s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\"><s:Body>" +
                                              "<IsTechDirectUser xmlns=\"http://www.dosd.torritix.com/\" xmlns:a=\"http://schemas.datacontract.org/2004/07/Torritix.Services.SupportAssist.TechDirectServer.TechDirectServiceReference\" xmlns:i=\"http://www.w3.org/2001/XMLSchema-instance\"/>" +
                                              "</s:Body></s:Envelope>";
        /// <summary>
        /// Joined with a dot to StateDetailsJsonFileName to form the manifest resource name read by
        /// GetResourceJsonFile.
        /// </summary>
        private const string AssemblyName = "Torritix.SupportAssist.Client.Plugin.MyAccount";
        private const string StateDetailsJsonFileName = "StateDetails.json";
        #endregion Private Constants

        /// <summary>
        /// Instantiate the <see cref="TechDirectServer"/> class
        /// </summary>
        /// <param name="agent">The Agent object</param>
        /// <param name="myAccountUrlRegistry"> My account url registry</param>
        /// <param name="certificateUtility"> To validate the certificate</param>
        /// <param name="restClient"> To perform rest action</param>
        /// <param name="pluginResolver">Plugin resolver</param>
        public TechDirectServer(IAgent agent, IMyAccountUrlRegistry myAccountUrlRegistry, ICertificateUtility certificateUtility, IRestClient restClient, IPluginResolver pluginResolver)
        {
            _certificateUtility = certificateUtility;
            _urlRegistry = myAccountUrlRegistry;
            _restClient = restClient;
            _pluginResolver = pluginResolver;

            // The MyAccount dependency resolver registers services for this agent, and the key
            // provider, the decryptor and the configuration root are then taken from it.
            ServiceProvider serviceProvider = MyAccountDependencyResolver.GetInstance().Register(agent);
            _ = serviceProvider.GetService<IKeyCodeConverter>();

            IMyAccountKeyProvider myAccountKeyProvider = serviceProvider.GetService<IMyAccountKeyProvider>();
            IEncryptionDecryption encryptionDecryption = serviceProvider.GetService<IEncryptionDecryption>();

            // Only the first registered configuration root is used; if none is registered, the
            // lookup below passes null as the value to decrypt.
            var resultConfiguration = serviceProvider.GetServices<IConfigurationRoot>().FirstOrDefault();

            // The configured server URL is stored encrypted and is decrypted with the key returned
            // by the access-provider key method.
            _url = encryptionDecryption.DecryptString(resultConfiguration?["TechDirectServerUrl"], myAccountKeyProvider.GetAccessProviderKey());
        }

        /// <summary>
        /// The property resolves the data store through the plugin resolver on every access, so
        /// each use below performs a new lookup; the as-cast yields null if the plugin is not an
        /// ICentralDataStore.
        /// </summary>
        private ICentralDataStore CentralDataStore => _pluginResolver.GetInternalPlugin(MyAccount.Agent, (typeof(ICentralDataStore))) as ICentralDataStore;

        #region Public Methods

        /// <summary>
        /// Gets the TechDirect user response.
        /// </summary>
        /// <param name="accessToken">Access token of the user</param>
        /// <returns>Returns the user access response.</returns>
        public TechDirectUserResponse GetTechDirectUserResponse(string accessToken)
        {
            // Defaults to "not a TechDirect user" with empty strings, and callers get this
            // unchanged when the token is empty or the SOAP reply does not parse.
            TechDirectUserResponse userResponse = new TechDirectUserResponse
            {
                IsTechDirectUser = false,
                ResponseField = string.Empty,
                ResponseStatus = string.Empty
            };

            if (string.IsNullOrEmpty(accessToken))
            {
                return userResponse;
            }

            string responseString = PerformTechDirectSoapAction(accessToken, "IsTechDirectUser", TdsUserContext);
            // The three result fields are copied only when the reply parses as an
            // IsTechDirectUserResponse envelope.
            if (responseString.TryParseSoapEnvelope(out IsTechDirectUserResponse response))
            {
                userResponse.IsTechDirectUser = response.IsTechDirectUserResult.Response.TechDirectUser;
                userResponse.ResponseField = response.IsTechDirectUserResult.Response.ResponseField;
                userResponse.ResponseStatus = response.IsTechDirectUserResult.ResponseStatus;
            }

            return userResponse;
        }

        /// <summary>
        /// Validates the shipping address.
        /// </summary>
        /// <param name="shippingAddress"> The address to validate</param>
        /// <param name="accessToken"> Access token of the user</param>
        /// <returns>Returns the validation response as JSON</returns>
        public string ValidateAddress(Address shippingAddress, string accessToken)
        {
            // Any failure yields an empty string: a rejected domain makes TechDirect return null,
            // and an empty token makes it return an empty string, so XElement.Parse throws in both
            // cases; a non-success HTTP status throws from EnsureSuccessStatusCode.
            try
            {
                _logger.Debug("Executing ValidateAddress");
                var response = TechDirect(accessToken, "ValidateAddress", ValidateAddressContent(shippingAddress));
                XmlDocument doc = new XmlDocument();
                // Namespaces are stripped first so that the reply element can be found by its
                // plain local name, and it is then turned into JSON.
                doc.LoadXml(RemoveAllNamespaces(response));

                return JsonConvert.SerializeXmlNode(doc.GetElementsByTagName("ValidateAddressResponse")[0]);
            }
            catch (Exception ex)
            {
                _logger.Error("Error occured during validating address : " + ex.Message);
            }
            return string.Empty;
        }

        public string GetStatesDetails(string countryCode, string accessToken)
        {
            _logger.Debug("Executing GetStatesDetails");

            try
            {
                // Builds a GraphQL request body that filters countries by two-letter ISO code and
                // asks for each state's code and name; the country code is inserted directly into
                // the JSON text.
                string query = @"{
  ""query"": ""query Countries($filter: CountryFilter) { countries(filter: $filter) { states { code name } }}"",
  ""variables"": {
    ""filter"": {
      ""twoCharIsoCode"": """+ countryCode + @"""
    }
  }
}";
                // The GraphQL call sends no extra headers, only the same version, sub-client and
                // device parameters as the SOAP path.
                Dictionary<string, string> headers = new Dictionary<string, string>();
                var installDetails = CentralDataStore.GetInstallDetailsAsync().ConfigureAwait(false).GetAwaiter().GetResult();
                var deviceDetails = CentralDataStore.GetDeviceDetailsAsync().ConfigureAwait(false).GetAwaiter().GetResult();
                // A null device-details result leaves DeviceID null here instead of throwing,
                // whereas a null install-details result throws on Version and falls through to the
                // embedded file.
                string serviceTag = deviceDetails?.ServiceTag;
                EProjectType projectType = CentralDataStore.GetSubClientTypeAsync().GetAsyncResult();
                Dictionary<string, string> parameterList = new Dictionary<string, string>
                {
                    { "ClientVersion", installDetails.Version },
                    { "SubClientType", projectType.ToString() },
                    { "DeviceID", serviceTag }
                };
                dynamic respBody = JsonConvert.DeserializeObject(_restClient.PerformAction(EHttpRestVerb.POST, _urlRegistry.GraphApiUrl, headers, query, parameterList, out _));

                // Only the first country in the reply is used. An empty countries array or a
                // missing states list throws inside the loop, and that exception sends the method
                // to the fallback below.
                if (respBody?.data?.countries != null)
                {
                    _logger.Info($"Received TD response for {countryCode} - {respBody.data.countries[0]?.states?.Count}");
                    List<State> stateList = new List<State>();

                    foreach (var stateResp in respBody.data.countries[0]?.states)
                    {
                        stateList.Add(new State()
                        {
                            Code = stateResp.code,
                            Description = stateResp.name
                        });
                    }

                    // Each reply state's code and name map to State.Code and State.Description,
                    // and the list is serialized with System.Text.Json, the same serializer the
                    // fallback uses.
                    return System.Text.Json.JsonSerializer.Serialize(new GetStateDetails { States = stateList.ToArray() });
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Errors during getting states from TD : " + ex.Message);
            }

            // Reached on an exception and also when the reply has no data.countries, so callers
            // receive the embedded list in both cases.
            return GetResourceJsonFile(AssemblyName, StateDetailsJsonFileName, countryCode);
        }

        /// <summary>
        /// Reads the embedded file, which is a JSON array of objects mapping a country code to its
        /// states. For example, given [{"US":[...]},{"CA":[...]}] and "CA", the second object
        /// matches and its array is returned. With no exact key match, States is serialized as
        /// null.
        /// </summary>
        private string GetResourceJsonFile(string assemblyName, string jsonFileName, string countryCode)
        {
            _logger.Debug("Get state file response from the backup file");
            string jsonStr = string.Empty;
            string responseString = string.Empty;

            Stream fileStream = null;
            try
            {
                // The resource name is the assembly name, a dot and the file name, giving
                // "Torritix.SupportAssist.Client.Plugin.MyAccount.StateDetails.json". If the
                // resource is missing, the stream is null, StreamReader throws, and the method
                // returns an empty string.
                fileStream = GetType().Assembly.GetManifestResourceStream(assemblyName + "." + jsonFileName);
                using (StreamReader streamReader = new StreamReader(fileStream))
                {
                    jsonStr = streamReader.ReadToEnd();
                }

                List<Dictionary<string, State[]>> data = JsonConvert.DeserializeObject<List<Dictionary<string, State[]>>>(jsonStr);
                // ContainsKey needs an exact key match, and the first matching object's first
                // value is taken as the state array.
                State[] states = data.FirstOrDefault(x => x.ContainsKey(countryCode))?.Values.FirstOrDefault();
                responseString = System.Text.Json.JsonSerializer.Serialize(new GetStateDetails { States = states });

                // Disposing the StreamReader already closed this stream; nulling it stops the
                // finally block from disposing it again after success, and the finally block still
                // covers the failure paths.
                fileStream.Dispose();
                fileStream = null;
            }
            catch (Exception ex)
            {
                _logger.Error("Error occurred while reading Json file. " + ex.Message);
            }
            finally
            {
                fileStream?.Dispose();
            }

            return responseString;
        }

        /// <summary>
        /// Performs the Tech Direct soap action with the access token, soap action, and content provided.
        /// </summary>
        /// <param name="accessToken">Access token of the user</param>
        /// <param name="soapAction">SOAP action of the tech direct web server.</param>
        /// <param name="content">Content send by the API.</param>
        /// <returns>Returns the Tech direct response.</returns>
        private string PerformTechDirectSoapAction(string accessToken, string soapAction, string content)
        {
            // An empty token skips the call entirely and returns an empty string, which
            // GetTechDirectUserResponse then fails to parse.
            if (string.IsNullOrEmpty(accessToken))
            {
                return string.Empty;
            }

            // The domain check uses the registry URL, the same URL the request is sent to below.
            if (!_certificateUtility.ValidateDomain(_urlRegistry.TechDirectServerUrl))
            {
                _logger.Error("Invalid Domain");
                return string.Empty;
            }

            // The SOAPAction header is the service prefix followed by the operation name, and the
            // token is sent as the raw Authorization value.
            Dictionary<string, string> headers = new Dictionary<string, string>
            {
                { "SOAPAction", SoapAction + soapAction },
                { "Authorization", accessToken },
            };
            var installDetails = CentralDataStore.GetInstallDetailsAsync().ConfigureAwait(false).GetAwaiter().GetResult();
            var deviceDetails = CentralDataStore.GetDeviceDetailsAsync().ConfigureAwait(false).GetAwaiter().GetResult();
            // Unlike GetStatesDetails, this dereferences the device details directly, and nothing
            // in this method catches exceptions, so a failure here reaches the caller.
            string serviceTag = deviceDetails.ServiceTag;
            EProjectType projectType = CentralDataStore.GetSubClientTypeAsync().GetAsyncResult();
            Dictionary<string, string> parameterList = new Dictionary<string, string>
            {
                { "ClientVersion", installDetails.Version },
                { "SubClientType", projectType.ToString() },
                { "DeviceID", serviceTag }
            };

            _logger.Info(">>TechDirect Action " + soapAction + " | SOAP.");
            var responseString = _restClient.PerformSoapAction(EHttpRestVerb.POST, _urlRegistry.TechDirectServerUrl, headers, content, parameterList, out var errorCode);
            _logger.Info("<<TechDirect Action " + soapAction + "| SOAP.");
            // Errors are only logged; the response, which may be null, is still returned for the
            // caller to handle.
            if (responseString == null || !string.IsNullOrEmpty(errorCode))
            {
                _logger.Error("Error occurred while executing PerformTechDirectSoapAction. ErrorCode : " + errorCode);
            }
            return responseString;
        }

        /// <summary>
        /// Unlike PerformTechDirectSoapAction, this checks and calls the decrypted _url, returns
        /// null when the domain is rejected, returns an empty string when the token is empty, and
        /// lets HTTP failures propagate.
        /// </summary>
        private string TechDirect(string accessToken, string soapAction, string content)
        {
            if (!_certificateUtility.ValidateDomain(_url))
            {
                _logger.Error("Invalid Domain");
                return null;
            }

            if (!string.IsNullOrEmpty(accessToken))
            {
                var handler = new HttpClientHandler();
                // Server certificate validation for this request is delegated entirely to the
                // certificate utility, which receives the certificate and the TLS policy errors.
                handler.ServerCertificateCustomValidationCallback +=
                    (sender, certificate, chain, sslPolicyErrors) =>
                        _certificateUtility.ValidateUrlCertificate(certificate, sslPolicyErrors);
                using var client = new HttpClient(handler);
                var uri = new Uri(_url);
                client.BaseAddress = uri;
                client.DefaultRequestHeaders.Clear();
                // TryAddWithoutValidation lets the token be sent exactly as given, without
                // header-format parsing; a new HttpClient is created and disposed on each call.
                client.DefaultRequestHeaders.TryAddWithoutValidation("Authorization", accessToken);
                // Generating A New Http Request Message
                var message = new HttpRequestMessage(HttpMethod.Post, uri);
                message.Headers.Add("SOAPAction", (SoapAction + soapAction));
                message.Method = HttpMethod.Post;
                message.Content = new StringContent(content, Encoding.UTF8, "text/xml");
                // The content type is replaced so the header reads exactly "text/xml;
                // charset=utf-8".
                message.Content.Headers.ContentType = MediaTypeHeaderValue.Parse("text/xml; charset=utf-8");
                using var response = client.SendAsync(message).ConfigureAwait(false).GetAwaiter().GetResult();
                // Throws HttpRequestException for a non-success status; the caller catches it.
                response.EnsureSuccessStatusCode();
                return response.Content.ReadAsStringAsync().ConfigureAwait(false).GetAwaiter().GetResult();
            }

            return string.Empty;
        }

        #endregion Public Methods

        #region Private

        /// <summary>
        /// Parses the XML, rebuilds it without namespaces and returns the indented text; invalid or
        /// null input throws.
        /// </summary>
        public static string RemoveAllNamespaces(string xmlDocument)
        {
            return RemoveAllNamespaces(XElement.Parse(xmlDocument)).ToString();
        }

        /// <summary>
        /// Rebuilds elements recursively, keeping only local names. Leaf elements keep their value
        /// and attributes, while elements that have children keep only their child elements, losing
        /// their attributes and any mixed text. For example, a namespaced Envelope/Body/R holding
        /// "1" becomes a plain Envelope, then Body, then R with the value "1".
        /// </summary>
        private static XElement RemoveAllNamespaces(XElement xmlDocument)
        {
            if (!xmlDocument.HasElements)
            {
                XElement xElement = new XElement(xmlDocument.Name.LocalName);
                xElement.Value = xmlDocument.Value;

                foreach (XAttribute xAttribute in xmlDocument.Attributes())
                {
                    xElement.Add(xAttribute);
                }

                return xElement;
            }

            return new XElement(xmlDocument.Name.LocalName, xmlDocument.Elements().Select(el => RemoveAllNamespaces(el)));
        }

        /// <summary>
        /// Builds the ValidateAddress SOAP envelope that TechDirect sends. A null address field
        /// becomes an empty element, because Escape returns null for null input and interpolation
        /// renders null as nothing.
        /// </summary>
        private static string ValidateAddressContent(Address shippingAddress)
        {
            // Each address field goes through SecurityElement.Escape, so characters such as &, <,
            // >, quotes and apostrophes become entities and cannot break the envelope. For
            // example, "A&B" is sent as "A&amp;B".
            return ($"<soap:Envelope xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:dosd =\"http://www.dosd.torritix.com/\"><soap:Body><dosd:ValidateAddress><dosd:sCountryCode>{SecurityElement.Escape(shippingAddress.Country)}</dosd:sCountryCode><dosd:sState>{SecurityElement.Escape(shippingAddress.StateCode)}</dosd:sState><dosd:sZipPostalCode>{SecurityElement.Escape(shippingAddress.ZipOrPostalCode)}</dosd:sZipPostalCode><dosd:sCity>{SecurityElement.Escape(shippingAddress.City)}</dosd:sCity><dosd:sAddressLine1>{SecurityElement.Escape(shippingAddress.AddressLine1)}</dosd:sAddressLine1><dosd:sAddressLine2>{SecurityElement.Escape(shippingAddress.AddressLine2)}</dosd:sAddressLine2><dosd:sAddressLine3>{SecurityElement.Escape(shippingAddress.AddressLine3)}</dosd:sAddressLine3></dosd:ValidateAddress></soap:Body></soap:Envelope>");
        }
        #endregion
    }
}
