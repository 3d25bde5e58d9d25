// Part of the stand-in services: writes and checks RS256 JSON web tokens for the gateway and identity stand-ins.

namespace StandInServices
{
    using System.Buffers.Text;
    using System.Security.Cryptography;
    using System.Text;
    using System.Text.Json;

    /// <summary>
    /// Compact RS256 JSON web tokens.
    /// </summary>
    public static class Tokens
    {
        public static string Write(RSA key, Dictionary<string, object> header, Dictionary<string, object> claims)
        {
            header["alg"] = "RS256";
            header["typ"] = "JWT";
            string unsigned = Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(header)) + "."
                + Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(claims));
            byte[] signature = key.SignData(Encoding.ASCII.GetBytes(unsigned), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            return unsigned + "." + Base64Url.EncodeToString(signature);
        }

        /// <summary>
        /// The token's claims when its signature verifies with the key and it has not expired; otherwise null.
        /// </summary>
        public static JsonElement? Read(RSA key, string token)
        {
            string[] parts = token?.Split('.') ?? Array.Empty<string>();
            if (parts.Length != 3)
            {
                return null;
            }

            try
            {
                byte[] signature = Base64Url.DecodeFromChars(parts[2]);
                if (!key.VerifyData(Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]), signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                {
                    return null;
                }

                JsonElement claims = JsonSerializer.Deserialize<JsonElement>(Base64Url.DecodeFromChars(parts[1]));
                bool expired = !claims.TryGetProperty("exp", out JsonElement exp) || exp.GetInt64() < DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                return expired ? null : claims;
            }
            catch (Exception ex) when (ex is FormatException || ex is JsonException || ex is InvalidOperationException)
            {
                return null;
            }
        }
    }
}
