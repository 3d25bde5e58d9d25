using System.Diagnostics.CodeAnalysis;

namespace Torritix.SupportAssist.Client.Plugin.MyAccount.JWT
{
    /// <summary>
    /// Carries the inputs for a single validation. Time must be UTC network time, not the local
    /// clock.
    /// </summary>
    [ExcludeFromCodeCoverage(Justification = "DTO Class for JwtValidationDto")]
    public class JwtValidationDto
    {
        /// <summary>
        /// JsonWebToken
        /// </summary>
        public string JsonWebToken { get; set; }

        /// <summary>
        /// Service tag of the system.
        /// </summary>
        public string Subject { get; set; }

        /// <summary>
        /// RegistrationId of the system.
        /// </summary>
        public string TenantId { get; set; }

        /// <summary>
        /// Current time.
        /// </summary>
        public DateTime Time { get; set; }

        /// <summary>
        /// Attributes associated with a certificate.
        /// </summary>
        public CertificateAttributes CertificateAttributes { get; set; }
    }
}
