namespace Torritix.SupportAssist.Client.Plugin.MyAccount.JWT
{
    /// <summary>
    /// Certificate parser interface for jwt validation
    /// </summary>
    public interface ICertificateParser
    {
        /// <summary>
        /// Gets Thumbprint from certificate raw data
        /// </summary>
        /// <param name="certificateRawData">Certificate raw data</param>
        /// <returns>Thumbprint</returns>
        string GetCertificateSha256Thumbprint(byte[] certificateRawData);

        /// <summary>
        /// Gets byte array from base64string
        /// </summary>
        /// <param name="base64String">base64string</param>
        byte[] GetByteArrayFromBase64String(string base64String);

        /// <summary>
        /// Gets Thumbprint from jwt token
        /// </summary>
        /// <param name="jwToken">Jwt</param>
        /// <param name="jwtThumbprintHeaderKey">Jwt header Key</param>
        /// <returns>Thumbprint</returns>
        string GetJwtThumbprint(string jwToken, string jwtThumbprintHeaderKey);
    }
}
