namespace Torritix.SupportAssist.Client.Plugin.MyAccount.Configuration
{
    /// <summary>
    /// All URLs are nullable and set externally. Nothing in this class validates them.
    /// </summary>
    public class MyAccountUrlRegistry : IMyAccountUrlRegistry
    {
        // Url to fetch NTP server time.
        public string? NtpServerUrl { get; set; }

        // Url to fetch PublicCertificate
        public string? PublicCertificateUrl { get; set; }

        // Url to fetch Json Web Token
        public string? JsonwebTokenServiceUrl { get; set; }

        // Url to collection logs to Logs Gateway API
        public string? GraphApiUrl { get; set; }

        // Url to fetch Tech Direct User details.
        public string? TechDirectServerUrl { get; set; }

        /// <summary>
        /// Gets or sets the MyAccount base URL used to determine login status and as a redirect target
        /// for unauthenticated users. Sourced from centralized registry.
        /// </summary>
        public string? MyAccountUrl { get; set; }

        /// <summary>
        /// Gets or sets the relying party origin URL used by IdentityServer (OIDC openid-client) to redirect
        /// the user back to MyAccount after an automatic login attempt succeeds.
        /// </summary>
        public string? MyAccountRedirectUrl { get; set; }

        /// <summary>
        /// Gets or sets the OIDC client ID used to resolve IdentityServer endpoints
        /// from the OIDC discovery document.
        /// </summary>
        public string? MyAccountClientId { get; set; }

        /// <summary>
        /// Gets or sets the OIDC discovery document URL used to resolve authorization
        /// and token endpoints dynamically from the centralized registry.
        /// </summary>
        public string? MyAccountOpenIdConfigurationUrl { get; set; }
    }
}
