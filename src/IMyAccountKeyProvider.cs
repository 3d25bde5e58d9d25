namespace Torritix.SupportAssist.Client.Plugin.MyAccount
{
    /// <summary>
    /// Supplies the API keys for each service. Only the SATD key is guaranteed to be non-null.
    /// </summary>
    public interface IMyAccountKeyProvider
    {
        /// <summary>
        /// Gets Access Provider Client Key
        /// </summary>
        /// <returns></returns>
        string? GetAccessProviderKey();

        /// <summary>
        /// Gets MyAccount eapi Api key
        /// </summary>
        /// <returns></returns>
        string? GetMyAccountEapiKey();

        /// <summary>
        /// Gets SATD gateway API Key
        /// </summary>
        /// <param name="environmentType">Environment type</param>
        /// <returns>API Key</returns>
        string GetSatdGatewayApiKey(string environmentType);
    }
}
