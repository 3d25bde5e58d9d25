namespace Torritix.SupportAssist.Client.Plugin.MyAccount.JWT
{
    /// <summary>
    /// Provides APIs to fetch and validate JSON web token
    /// </summary>
    public interface IJsonWebTokenManager
    {
        /// <summary>
        /// Gets JSON web token 
        /// </summary>
        /// <returns>JSON web token if jwt is valid; otherwise, null</returns>
        string GetJsonWebToken();
        /// <summary>
        /// Deletes jwt file
        /// </summary>
        /// <returns>True if file is deleted, false otherwise</returns>
        bool DeleteToken();

    }
}
