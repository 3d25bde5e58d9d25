// Stand-in for the host's security library (Torritix.SupportAssist.Client.SecurityHelper): domain and server
// certificate checks, RSA key XML reading, request signing, and the decryption of endPoints.json's values.
// In the host's product endPoints.json keeps its addresses encrypted; this stand-in writes no decoder and hands
// each value back as it is, so the shipped endPoints.json holds the stand-in services' local addresses as text.

namespace Torritix.SupportAssist.Client.SecurityHelper
{
    using System.Net.Security;
    using System.Security.Cryptography;
    using System.Security.Cryptography.X509Certificates;
    using System.Text;
    using System.Xml.Linq;

    /// <summary>
    /// Checks the servers the client talks to, and reads RSA key XML.
    /// </summary>
    public interface ICertificateUtility
    {
        bool ValidateDomain(string url);

        bool ValidateUrlCertificate(X509Certificate certificate, SslPolicyErrors sslPolicyErrors);

        string GetModulus(string rsaKeyValueXml);

        string GetExponent(string rsaKeyValueXml);
    }

    /// <summary>
    /// Certificate utility with an allow-list of server hosts.
    /// </summary>
    public class CertificateUtility : ICertificateUtility
    {
        /// <summary>
        /// Hosts the client may call: the stand-in services on this machine.
        /// </summary>
        private static readonly string[] _allowedHosts = { "localhost" };

        /// <summary>
        /// True only for an absolute https URL whose host is allowed.
        /// </summary>
        public bool ValidateDomain(string url)
        {
            return Uri.TryCreate(url, UriKind.Absolute, out Uri uri)
                && uri.Scheme == Uri.UriSchemeHttps
                && _allowedHosts.Contains(uri.Host, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// True only for a certificate without policy errors.
        /// </summary>
        public bool ValidateUrlCertificate(X509Certificate certificate, SslPolicyErrors sslPolicyErrors)
        {
            return certificate != null && sslPolicyErrors == SslPolicyErrors.None;
        }

        public string GetModulus(string rsaKeyValueXml)
        {
            return XElement.Parse(rsaKeyValueXml).Element("Modulus")?.Value;
        }

        public string GetExponent(string rsaKeyValueXml)
        {
            return XElement.Parse(rsaKeyValueXml).Element("Exponent")?.Value;
        }
    }

    /// <summary>
    /// Decrypts configuration values.
    /// </summary>
    public interface IEncryptionDecryption
    {
        string DecryptString(string value, string key);
    }

    /// <summary>
    /// Stand-in: hands the value back unchanged (see the top of this file).
    /// </summary>
    public class EncryptionDecryption : IEncryptionDecryption
    {
        public string DecryptString(string value, string key)
        {
            return value;
        }
    }

    /// <summary>
    /// Signs messages with the device's private key.
    /// </summary>
    public static class AsymmetricValidation
    {
        /// <summary>
        /// RSA SHA-256 PKCS#1 signature of the UTF-8 message, base64; empty on a missing or bad key.
        /// </summary>
        /// <param name="message">Message to sign</param>
        /// <param name="privateKeyPem">The private key in PEM</param>
        public static string HashAndSignData(string message, string privateKeyPem)
        {
            if (string.IsNullOrEmpty(privateKeyPem))
            {
                return string.Empty;
            }

            try
            {
                using RSA rsa = RSA.Create();
                rsa.ImportFromPem(privateKeyPem);
                return Convert.ToBase64String(rsa.SignData(Encoding.UTF8.GetBytes(message), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
            }
            catch (Exception ex) when (ex is ArgumentException || ex is CryptographicException)
            {
                return string.Empty;
            }
        }
    }
}
