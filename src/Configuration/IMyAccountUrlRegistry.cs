namespace Torritix.SupportAssist.Client.Plugin.MyAccount.Configuration
{
    /// <summary>
    /// Registry for my account end - points data
    /// </summary>
    public interface IMyAccountUrlRegistry
    {
        /// <summary>
        /// NTP server url
        /// </summary>
        string NtpServerUrl { get; }

        /// <summary>
        /// Public certificate URL
        /// </summary>
        string PublicCertificateUrl { get; }

        /// <summary>
        /// JSON web token service URL
        /// </summary>
        string JsonwebTokenServiceUrl { get; }

        /// <summary>
        /// Graph API URL
        /// </summary>
        string GraphApiUrl { get; }

        /// <summary>
        /// Tech direct server URL
        /// </summary>
        string TechDirectServerUrl { get; }
        
        /// <summary>
        /// My account URL
        /// </summary>
        string MyAccountUrl { get; }

        /// <summary>
        /// My account redirect URL
        /// </summary>
        string MyAccountRedirectUrl { get; }

        /// <summary>
        /// My account client ID
        /// </summary>
        string MyAccountClientId { get; }

        /// <summary>
        /// My account OpenId configuration URL
        /// </summary>
        string MyAccountOpenIdConfigurationUrl { get; }
    }
}
