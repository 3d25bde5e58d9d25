namespace Torritix.SupportAssist.Client.Plugin.MyAccount.JWT
{
    /// <summary>
    /// Interface to validate JWT using certificate
    /// </summary>
    public interface IJwtValidator
    {
        /// <summary>
        /// Validate JWT from input parameters
        /// </summary>
        /// <returns>True if valid; False otherwise</returns>
        bool IsValid(JwtValidationDto validationDto, out JwtValidationStatusCode statusCode);
    }

    /// <summary>
    /// Validation status code
    /// </summary>
    public enum JwtValidationStatusCode
    {
        /// <summary>
        /// Jwt validation success
        /// </summary>
        Success,

        /// <summary>
        /// Thumbprint is not matching
        /// </summary>
        ThumbprintMismatch,

        /// <summary>
        /// Invalid JWT
        /// </summary>
        InvalidJwt,

        /// <summary>
        /// Certificate is not found
        /// </summary>
        CertificateNotFound,

        /// <summary>
        /// Invalid expiration time
        /// </summary>
        TokenExpired
    }
}
