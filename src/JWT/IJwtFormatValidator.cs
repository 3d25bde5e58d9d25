using System;

namespace Torritix.SupportAssist.Client.Plugin.MyAccount.JWT
{
    /// <summary>
    /// Class to validate jwt properties
    /// </summary>
    public interface IJwtFormatValidator
    {
        /// <summary>
        /// Validates expiration time of JWT
        /// </summary>
        /// <param name="jsonWebToken">Json web token</param>
        /// <param name="currentTimeUtc">Current time in UTC</param>
        /// <returns>True if not expired, false otherwise</returns>
        bool IsNotExpired(string jsonWebToken, DateTime currentTimeUtc);

        /// <summary>
        /// Validates thumbrint of JWT
        /// </summary>
        /// <param name="jsonWebToken">Json web token</param>
        /// <param name="certificateAttributes">Certificate attributes</param>
        /// <returns>True if thumbprint is valid, false otherwise</returns>
        bool IsThumbprintValid(string jsonWebToken, CertificateAttributes certificateAttributes);

        /// <summary>
        /// Validates signature of JWT
        /// </summary>
        /// <param name="jsonWebToken">Json Web token</param>
        /// <param name="certificateAttributes">Certificate attributes</param>
        /// <returns>True if signature is valid, false otherwise</returns>
        bool IsSignatureValid(string jsonWebToken, CertificateAttributes certificateAttributes);

        /// <summary>
        /// Validates payload properties (subject, tenant id, audience and issuer)
        /// </summary>
        /// <param name="jsonWebToken">Json web token</param>
        /// <param name="subject">Subject - Service Tag</param>
        /// <param name="tenantId">Tenant id - Registration ID</param>
        /// <param name="certificateAttributes">Certificate attributes</param>
        /// <returns>True if payload is valid, false otherwsie</returns>
        bool IsPayloadValid(string jsonWebToken, string subject, string tenantId, CertificateAttributes certificateAttributes);

        /// <summary>
        /// Validates json string is readable as JWT
        /// </summary>
        /// <param name="jsonWebToken">JSON web token</param>
        bool IsReadable(string jsonWebToken);
    }
}
