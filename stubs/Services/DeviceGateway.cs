// Plain stand-in for the device gateway (a sign-in service): network time, the gateway's public certificate and
// device JSON web tokens. The signing certificate is made at start-up. A request missing a header gets "4000",
// an ntpValue far from this clock gets "4010".

namespace StandInServices
{
    using System.Buffers.Text;
    using System.Security.Cryptography;
    using System.Security.Cryptography.X509Certificates;
    using System.Text;
    using System.Text.Json;
    using System.Text.Json.Serialization;

    /// <summary>
    /// The device gateway.
    /// </summary>
    public class DeviceGateway
    {
        private const long AllowedClockDifferenceMilliseconds = 5 * 60 * 1000;

        private readonly RSA _signingKey = RSA.Create(2048);

        private readonly X509Certificate2 _certificate;

        public DeviceGateway()
        {
            CertificateRequest request = new CertificateRequest("CN=Stand-in Device Gateway", _signingKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            _certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
        }

        /// <summary>
        /// GET: the gateway's time in epoch milliseconds.
        /// </summary>
        public IResult Time(HttpRequest request)
        {
            if (string.IsNullOrEmpty(request.Headers["apikey"]))
            {
                return Results.Text("4000", statusCode: StatusCodes.Status400BadRequest);
            }

            return Results.Json(new { epochMiliSeconds = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() });
        }

        /// <summary>
        /// POST: the PEM of the gateway's signing certificate, for a signed device request.
        /// </summary>
        public async Task<IResult> Certificate(HttpRequest request)
        {
            (DeviceAuthRequest device, IResult error) = await CheckAsync(request);
            return error ?? Results.Text(_certificate.ExportCertificatePem(), "application/x-pem-file");
        }

        /// <summary>
        /// POST: a device JSON web token in the reply header "Jwt", for a signed device request.
        /// </summary>
        public async Task<IResult> JsonWebToken(HttpRequest request, HttpResponse response)
        {
            (DeviceAuthRequest device, IResult error) = await CheckAsync(request);
            if (error != null)
            {
                return error;
            }

            DateTimeOffset now = DateTimeOffset.UtcNow;
            Dictionary<string, object> header = new Dictionary<string, object>
            {
                ["x5t#S256"] = Base64Url.EncodeToString(SHA256.HashData(_certificate.RawData))
            };
            Dictionary<string, object> claims = new Dictionary<string, object>
            {
                ["iss"] = "satd-api.example",
                ["aud"] = "Device",
                ["sub"] = device.ServiceTag,
                ["tenant"] = device.TenantId,
                ["iat"] = now.ToUnixTimeSeconds(),
                ["exp"] = now.AddHours(1).ToUnixTimeSeconds()
            };
            response.Headers["Jwt"] = Tokens.Write(_signingKey, header, claims);
            return Results.Ok();
        }

        /// <summary>
        /// Checks the device request's body and headers: apikey, a signed authToken, an authMsg that is the body's
        /// "serviceTag,tennantId" in base64, and an ntpValue close to this clock.
        /// </summary>
        private static async Task<(DeviceAuthRequest, IResult)> CheckAsync(HttpRequest request)
        {
            DeviceAuthRequest device;
            try
            {
                device = await JsonSerializer.DeserializeAsync<DeviceAuthRequest>(request.Body);
            }
            catch (JsonException)
            {
                device = null;
            }

            string authToken = request.Headers["authToken"];
            string expectedMessage = Convert.ToBase64String(Encoding.UTF8.GetBytes($"{device?.ServiceTag},{device?.TenantId}"));
            if (string.IsNullOrEmpty(device?.ServiceTag) || string.IsNullOrEmpty(device.TenantId)
                || string.IsNullOrEmpty(request.Headers["apikey"])
                || authToken == null || !authToken.StartsWith("SGN ") || authToken.Length <= 4
                || request.Headers["authMsg"] != expectedMessage
                || !long.TryParse(request.Headers["ntpValue"], out long ntpValue))
            {
                return (device, Results.Text("4000", statusCode: StatusCodes.Status400BadRequest));
            }

            long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            if (ntpValue < now - AllowedClockDifferenceMilliseconds || ntpValue > now + AllowedClockDifferenceMilliseconds)
            {
                return (device, Results.Text("4010", statusCode: StatusCodes.Status401Unauthorized));
            }

            return (device, null);
        }

        /// <summary>
        /// Body of a device request.
        /// </summary>
        public class DeviceAuthRequest
        {
            [JsonPropertyName("serviceTag")]
            public string ServiceTag { get; set; }

            [JsonPropertyName("tennantId")]
            public string TenantId { get; set; }
        }
    }
}
