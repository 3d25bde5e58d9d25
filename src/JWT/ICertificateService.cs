using System.Security.Cryptography.X509Certificates;

namespace Torritix.SupportAssist.Client.Plugin.MyAccount.JWT
{
    /// <summary>
    /// Certificate API service
    /// </summary>
    public interface ICertificateService
    {
        /// <summary>
        /// Fetches public certificate of JWT
        /// </summary>
        /// <param name="serviceTag">Service tag of the device</param>
        /// <param name="registrationId">Registration ID of the device</param>
        /// <param name="signedAuthToken">Private key signed token of the device</param>
        /// <returns>Public key in base64string format</returns>
        string FetchPublicCertificate(string serviceTag, string registrationId, string signedAuthToken);

        /// <summary>
        /// Reads certificate from disk
        /// </summary>
        /// <param name="certificatePath">Certificate file path</param>
        /// <returns>The content read from the file as a certificate</returns>
        CertificateAttributes ReadCertificateAttributes(string certificatePath);

        /// <summary>
        /// Generate the certificate
        /// </summary>
        /// <param name="certificatePath">Certificate Path</param>
        /// <returns>certificate</returns>
        X509Certificate2 ReadCertificate(string certificatePath);

        /// <summary>
        /// From the raw byte
        /// </summary>
        /// <param name="base64EncodedContent">base64encoded string</param>
        CertificateAttributes GetCertificateAttributes(byte[] base64EncodedContent);

    }
}
