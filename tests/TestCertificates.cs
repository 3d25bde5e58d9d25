/*
 * Produces a fresh self-signed RSA certificate for each call, device tokens signed with its
 * private key, and certificate attributes read through the plugin's own CertificateService. Tests
 * therefore need no fixed key material.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Microsoft.IdentityModel.Tokens;
using Torritix.SupportAssist.Client.Plugin.MyAccount.JWT;

namespace MyAccount.Tests
{
    /// <summary>
    /// Makes gateway certificates and device JWTs signed with them, as the gateway does.
    /// </summary>
    internal static class TestCertificates
    {
        public static X509Certificate2 NewCertificate()
        {
            // Uses a 2048-bit RSA key with SHA-256 and PKCS#1 padding. The certificate is valid
            // from one day before now to 30 days after.
            var request = new CertificateRequest("CN=Test Gateway", RSA.Create(2048), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            return request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30));
        }

        /// <summary>
        /// Reads the certificate's attributes through the plugin's own CertificateService, from its PEM.
        /// </summary>
        public static CertificateAttributes Attributes(X509Certificate2 certificate)
        {
            // All seven constructor dependencies are null, and only GetCertificateAttributes is
            // called, on the UTF-8 bytes of the PEM text.
            return new CertificateService(null, null, null, null, null, null, null)
                .GetCertificateAttributes(Encoding.UTF8.GetBytes(certificate.ExportCertificatePem()));
        }

        public static string NewJwt(X509Certificate2 certificate, string subject, string tenant, DateTime expires)
        {
            var credentials = new SigningCredentials(new RsaSecurityKey(certificate.GetRSAPrivateKey()), SecurityAlgorithms.RsaSha256);
            var header = new JwtHeader(credentials);
            // x5t#S256 is the base64url SHA-256 hash of the certificate's DER bytes, which ties
            // the token to the certificate that signed it.
            header["x5t#S256"] = Base64UrlEncoder.Encode(SHA256.HashData(certificate.RawData));
            var claims = new[] { new Claim("sub", subject), new Claim("tenant", tenant) };
            // Issuer and audience are fixed, notBefore is null and the expiry is the given time.
            var payload = new JwtPayload("satd-api.example", "Device", claims, null, expires);
            return new JwtSecurityTokenHandler().WriteToken(new JwtSecurityToken(header, payload));
        }
    }
}
