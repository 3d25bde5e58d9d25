// Plain stand-in for the MyAccount identity service (a sign-in service): the token endpoint (authorization_code
// and refresh_token grants), token revocation, the OpenID configuration document and its keys. Tokens are RS256
// JWTs signed with a key made at start-up; the signed-in user comes from the "User" section of appsettings.json.

namespace StandInServices
{
    using System.Buffers.Text;
    using System.Collections.Concurrent;
    using System.Security.Cryptography;
    using System.Text.Json;

    /// <summary>
    /// The MyAccount identity service.
    /// </summary>
    public class IdentityService
    {
        private readonly RSA _signingKey = RSA.Create(2048);

        private readonly string _keyId = Guid.NewGuid().ToString("N");

        private readonly ConcurrentDictionary<string, bool> _issuedRefreshTokens = new ConcurrentDictionary<string, bool>();

        private readonly IConfiguration _configuration;

        public IdentityService(IConfiguration configuration)
        {
            _configuration = configuration;
        }

        private string ClientId => _configuration["MyAccount:ClientId"];

        /// <summary>
        /// The issuer, at the address the caller used.
        /// </summary>
        public static string Issuer(HttpRequest request) => $"https://{request.Host}/myaccount";

        /// <summary>
        /// POST (form): new tokens for an authorization code and verifier, or for a refresh token this service
        /// issued and has not seen used or revoked.
        /// </summary>
        public async Task<IResult> Token(HttpRequest request)
        {
            IFormCollection form = await request.ReadFormAsync();
            if (form["client_id"] != ClientId)
            {
                return Results.Text("invalid_client", statusCode: StatusCodes.Status401Unauthorized);
            }

            switch (form["grant_type"].ToString())
            {
                case "authorization_code":
                    if (string.IsNullOrEmpty(form["code"]) || string.IsNullOrEmpty(form["code_verifier"]))
                    {
                        return Results.Text("invalid_grant: code and code_verifier are required", statusCode: StatusCodes.Status400BadRequest);
                    }

                    break;
                case "refresh_token":
                    if (!_issuedRefreshTokens.TryRemove(form["refresh_token"].ToString(), out _))
                    {
                        return Results.Text("Invalid Refresh Token", statusCode: StatusCodes.Status400BadRequest);
                    }

                    break;
                default:
                    return Results.Text("unsupported_grant_type", statusCode: StatusCodes.Status400BadRequest);
            }

            return Results.Json(IssueTokens(Issuer(request)));
        }

        /// <summary>
        /// POST (form): revokes a refresh token.
        /// </summary>
        public async Task<IResult> Revoke(HttpRequest request)
        {
            IFormCollection form = await request.ReadFormAsync();
            if (form["client_id"] != ClientId || string.IsNullOrEmpty(form["token"]))
            {
                return Results.Text("invalid_request", statusCode: StatusCodes.Status400BadRequest);
            }

            _issuedRefreshTokens.TryRemove(form["token"].ToString(), out _);
            return Results.Ok();
        }

        /// <summary>
        /// GET: the OpenID configuration document.
        /// </summary>
        public IResult Configuration(HttpRequest request)
        {
            string issuer = Issuer(request);
            return Results.Json(new Dictionary<string, object>
            {
                ["issuer"] = issuer,
                ["jwks_uri"] = issuer + "/jwks",
                ["token_endpoint"] = issuer + "/di/v3/fp/token",
                ["revocation_endpoint"] = issuer + "/di/v3/fp/oidc/revoke",
                ["response_types_supported"] = new[] { "code" },
                ["subject_types_supported"] = new[] { "public" },
                ["id_token_signing_alg_values_supported"] = new[] { "RS256" }
            });
        }

        /// <summary>
        /// GET: the signing keys.
        /// </summary>
        public IResult Keys()
        {
            RSAParameters parameters = _signingKey.ExportParameters(false);
            return Results.Json(new
            {
                keys = new[]
                {
                    new
                    {
                        kty = "RSA",
                        use = "sig",
                        alg = "RS256",
                        kid = _keyId,
                        n = Base64Url.EncodeToString(parameters.Modulus),
                        e = Base64Url.EncodeToString(parameters.Exponent)
                    }
                }
            });
        }

        /// <summary>
        /// The claims of an access token this service signed for this issuer and client, when it has not expired.
        /// </summary>
        public JsonElement? ReadAccessToken(string token, string issuer)
        {
            JsonElement? claims = Tokens.Read(_signingKey, token);
            bool ours = claims.HasValue
                && claims.Value.TryGetProperty("iss", out JsonElement iss) && iss.GetString() == issuer
                && claims.Value.TryGetProperty("client_id", out JsonElement clientId) && clientId.GetString() == ClientId;
            return ours ? claims : null;
        }

        private Dictionary<string, object> IssueTokens(string issuer)
        {
            IConfigurationSection user = _configuration.GetSection("User");
            DateTimeOffset now = DateTimeOffset.UtcNow;
            Dictionary<string, object> Claims() => new Dictionary<string, object>
            {
                ["iss"] = issuer,
                ["sub"] = user["ProfileId"],
                ["iat"] = now.ToUnixTimeSeconds(),
                ["nbf"] = now.ToUnixTimeSeconds(),
                ["exp"] = now.AddHours(1).ToUnixTimeSeconds()
            };

            Dictionary<string, object> accessClaims = Claims();
            accessClaims["client_id"] = ClientId;
            accessClaims["scope"] = "openid profile";

            Dictionary<string, object> idClaims = Claims();
            idClaims["aud"] = ClientId;
            idClaims["profileid"] = user["ProfileId"];
            idClaims["preferred_username"] = user["Email"];
            idClaims["given_name"] = user["FirstName"];
            idClaims["family_name"] = user["LastName"];

            string refreshToken = Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(32));
            _issuedRefreshTokens[refreshToken] = true;

            return new Dictionary<string, object>
            {
                ["access_token"] = Tokens.Write(_signingKey, new Dictionary<string, object> { ["kid"] = _keyId }, accessClaims),
                ["id_token"] = Tokens.Write(_signingKey, new Dictionary<string, object> { ["kid"] = _keyId }, idClaims),
                ["refresh_token"] = refreshToken,
                ["token_type"] = "Bearer",
                ["expires_in"] = 3600
            };
        }
    }
}
