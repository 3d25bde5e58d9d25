using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;

namespace Torritix.SupportAssist.Client.Plugin.MyAccount.JWT
{
    /// <summary>
    /// Properties are unguarded DTO fields; nothing enforces that they are set together.
    /// </summary>
    [ExcludeFromCodeCoverage(Justification = "DTO Class for CertificateAttributes")]
    public class CertificateAttributes
    {
        public string Subject { get; set; }

        public string Issuer { get; set; }

        public string ExpiryDate { get; set; }

        public string SHA1Thumbprint { get; set; }

        public string RSAKeyValueXMLString { get; set; }

        /// <summary>
        /// Get the RSA Public key
        /// </summary>
        public RSA RSAPublicKey { get; set; }

        /// <summary>
        /// Represents the Binary format of the Certificate.
        /// </summary>
        public byte[] RawData { get; set; }
    }
}
