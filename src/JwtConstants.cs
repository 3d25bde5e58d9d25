namespace Torritix.SupportAssist.Client.Plugin.MyAccount
{
    /// <summary>
    /// Constants of MyAccount
    /// </summary>
    internal static class JwtConstants
    {
        /// <summary>
        /// Secure Hash Algorithm
        /// </summary>
        public const string SecureHashAlgorithm = "SHA256";

        /// <summary>
        /// JWT Audience
        /// </summary>
        public const string AudienceString = "Device";

        /// <summary>
        /// Jwt Issuer
        /// </summary>
        public const string IssuerString = "satd-api.example";

        /// <summary>
        /// Tenant string
        /// </summary>
        public const string TenantString = "tenant";

        /// <summary>
        /// Jwt thumb print x5t# header key
        /// </summary>
        public const string JwtThumbprintHeaderKeyString = "x5t#S256";

        /// <summary>
        /// Device Deactivated ErrorCode
        /// </summary>
        public const string DeviceDeactivatedErrorCode = "4020";
    }
}
