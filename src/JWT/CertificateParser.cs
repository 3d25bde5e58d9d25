/*
 * Turns base64 text into bytes, a certificate's raw bytes into a SHA256 thumbprint in base64url
 * form, and a JWT into one named header value. Each method catches every exception, logs its
 * message and returns an empty array or string, so callers test for an empty result rather than
 * catch.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Security.Cryptography;
using Torritix.SupportAssist.Client.Logger;

namespace Torritix.SupportAssist.Client.Plugin.MyAccount.JWT
{
    public class CertificateParser : ICertificateParser
    {
        private readonly ILogger _logger = LogManager.GetLogger(typeof(CertificateParser));

        /// <summary>
        /// Get ByteArray From Base64String
        /// </summary>
        /// <param name="base64String">Input base 64 encoded string</param>
        /// <returns></returns>
        public byte[] GetByteArrayFromBase64String(string base64String)
        {
            try
            {

                // Null or empty input returns an empty array before any decoding and without
                // logging.
                if (string.IsNullOrEmpty(base64String))
                {
                    return Array.Empty<byte>();
                }

                // Padding comes from the length remainder r: "====".AsSpan(r) keeps 4 - r
                // characters, so a 6-character input (r = 2) gains "==" and becomes 8. Replacing
                // '_' and '-' afterwards accepts base64url input and leaves the length unchanged.
                string base64EncodedStringWithPadding = base64String;

                // Not a multiple of 4, Due to potential url-encoded base64 string
                if (base64String.Length % 4 != 0)
                {
                    //Adds the requisite padding
                    base64EncodedStringWithPadding = string.Concat(base64String.AsSpan(), "====".AsSpan(base64String.Length % 4));
                }

                base64EncodedStringWithPadding = base64EncodedStringWithPadding.Replace("_", "/").Replace("-", "+");

                return Convert.FromBase64String(base64EncodedStringWithPadding);
            }
            catch (Exception ex)
            {
                _logger.Error("Failed to GetByteArrayFromBase64String | Error: " + ex.Message);
                return Array.Empty<byte>();
            }
        }

        /// <summary>
        /// Get Certificate SHA256 Thumbprint
        /// </summary>
        /// <param name="certificateRawData">Certificate raw data</param>
        /// <returns>Certificate SHA256 thumbprint</returns>
        public string GetCertificateSha256Thumbprint(byte[] certificateRawData)
        {
            try
            {
                // A null array makes HashData throw, which the catch turns into an empty string.
                // The 32-byte hash encodes to 43 base64url characters because the trailing '=' is
                // trimmed.
                byte[] generatedThumbprint = SHA256.HashData(certificateRawData);

                return TextEncoders.Base64UrlEncoder.Encode(generatedThumbprint);
            }
            catch (Exception ex)
            {

                _logger.Error("Failed to GetCertificateSha256Thumbprint | Error: " + ex.Message);
                return string.Empty;
            }
        }

        /// <summary>
        /// Get JsonWebToken Thumbprint
        /// </summary>
        /// <param name="jwToken">JsonWebToken</param>
        /// <param name="jwtThumbprintHeaderKey">Header key</param>
        /// <returns></returns>
        public string GetJwtThumbprint(string jwToken, string jwtThumbprintHeaderKey)
        {
            try
            {
                var jwtSecurityTokenHandler = new JwtSecurityTokenHandler();

                // ReadJwtToken only parses the token and does not check its signature. A malformed
                // token and a missing header key both give an empty string.
                var jwtHeader = jwtSecurityTokenHandler.ReadJwtToken(jwToken).Header;

                return jwtHeader.TryGetValue(jwtThumbprintHeaderKey, out var value) ? value.ToString() : string.Empty;

            }
            catch (Exception ex)
            {
                _logger.Error("Failed to GetJwtThumbprint | Error: " + ex.Message);
                return string.Empty;
            }
        }
    }
}
