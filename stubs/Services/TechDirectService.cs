// Small working replacement for the TechDirect SOAP service: IsTechDirectUser checks the Authorization token that
// the identity stand-in signed and answers for the user of appsettings.json; ValidateAddress checks the address it
// is sent (required fields, postal code form, state known for the country in StateTable) and names what fails.

namespace StandInServices
{
    using System.Text.Json;
    using System.Text.RegularExpressions;
    using System.Xml.Linq;

    /// <summary>
    /// The TechDirect service.
    /// </summary>
    public class TechDirectService
    {
        private static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";

        private static readonly XNamespace Service = "http://www.dosd.torritix.com/";

        private static readonly Dictionary<string, Regex> PostalCodes = new Dictionary<string, Regex>(StringComparer.OrdinalIgnoreCase)
        {
            ["US"] = new Regex(@"^\d{5}(-\d{4})?$"),
            ["AU"] = new Regex(@"^\d{4}$")
        };

        private readonly IdentityService _identity;

        private readonly IConfiguration _configuration;

        public TechDirectService(IdentityService identity, IConfiguration configuration)
        {
            _identity = identity;
            _configuration = configuration;
        }

        /// <summary>
        /// POST (text/xml): runs the action the SOAPAction header names.
        /// </summary>
        public async Task<IResult> Handle(HttpRequest request)
        {
            XElement body;
            try
            {
                body = (await XDocument.LoadAsync(request.Body, LoadOptions.None, request.HttpContext.RequestAborted)).Root?.Element(Soap + "Body");
            }
            catch (System.Xml.XmlException)
            {
                body = null;
            }

            string action = request.Headers["SOAPAction"].ToString().Trim('"');
            if (body != null && action == Service.NamespaceName + "IsTechDirectUser")
            {
                return Envelope(IsTechDirectUser(request));
            }

            XElement address = body?.Element(Service + "ValidateAddress");
            if (address != null && action == Service.NamespaceName + "ValidateAddress")
            {
                return Envelope(ValidateAddress(address));
            }

            return Results.Text(
                new XDocument(new XElement(Soap + "Envelope", new XElement(Soap + "Body", new XElement(Soap + "Fault",
                    new XElement("faultcode", "s:Client"),
                    new XElement("faultstring", $"Unknown action '{action}' or malformed envelope"))))).ToString(),
                "text/xml; charset=utf-8", statusCode: StatusCodes.Status500InternalServerError);
        }

        private XElement IsTechDirectUser(HttpRequest request)
        {
            IConfigurationSection user = _configuration.GetSection("User");
            JsonElement? claims = _identity.ReadAccessToken(request.Headers.Authorization.ToString(), IdentityService.Issuer(request));
            bool signedIn = claims.HasValue;
            bool isTechDirectUser = signedIn && user.GetValue<bool>("IsTechDirectUser");

            return new XElement(Service + "IsTechDirectUserResponse",
                new XElement(Service + "IsTechDirectUserResult",
                    new XElement(Service + "responseStatus", signedIn ? "Success" : "Unauthorized"),
                    new XElement(Service + "response",
                        new XElement(Service + "responseField", signedIn ? user["Email"] : "The access token is not valid"),
                        new XElement(Service + "TechDirectUser", isTechDirectUser ? "true" : "false"))));
        }

        private static XElement ValidateAddress(XElement address)
        {
            string Field(string name) => address.Element(Service + name)?.Value.Trim() ?? string.Empty;

            List<string> errors = new List<string>();
            foreach (string required in new[] { "sCountryCode", "sState", "sZipPostalCode", "sCity", "sAddressLine1" })
            {
                if (Field(required).Length == 0)
                {
                    errors.Add($"{required}: required");
                }
            }

            string country = Field("sCountryCode");
            if (country.Length > 0 && !StateTable.Countries.ContainsKey(country))
            {
                errors.Add($"sCountryCode: unknown country '{country}'");
            }
            else if (country.Length > 0)
            {
                string state = Field("sState");
                if (state.Length > 0 && !StateTable.Countries[country].Any(s => s.Code.Equals(state, StringComparison.OrdinalIgnoreCase)))
                {
                    errors.Add($"sState: '{state}' is not a state of {country}");
                }

                string postalCode = Field("sZipPostalCode");
                if (postalCode.Length > 0 && !PostalCodes[country].IsMatch(postalCode))
                {
                    errors.Add($"sZipPostalCode: '{postalCode}' is not a postal code of {country}");
                }
            }

            return new XElement(Service + "ValidateAddressResponse",
                new XElement(Service + "ValidateAddressResult",
                    new XElement(Service + "responseStatus", errors.Count == 0 ? "Valid" : "Invalid"),
                    new XElement(Service + "errors", errors.Select(error => new XElement(Service + "error", error)))));
        }

        private static IResult Envelope(XElement content)
        {
            XDocument envelope = new XDocument(new XElement(Soap + "Envelope", new XAttribute(XNamespace.Xmlns + "s", Soap), new XElement(Soap + "Body", content)));
            return Results.Text(envelope.ToString(SaveOptions.DisableFormatting), "text/xml; charset=utf-8");
        }
    }
}
