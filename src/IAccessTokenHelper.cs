namespace Torritix.SupportAssist.Client.Plugin.MyAccount
{
    /// <summary>
    /// Provides access to the IdentityServer access token obtained through the
    /// Authorization Code (PKCE) OIDC flow.
    /// </summary>
    public interface IAccessTokenHelper
    {
        /// <summary>
        /// Returns a valid access token.
        /// </summary>
        /// <returns>The access token, or an empty string if acquisition fails.</returns>
        string GetAccessToken();

        /// <summary>
        /// Logout from authentication
        /// </summary>
        /// <returns>True for success, false for failure</returns>
        bool Logout();

        /// <summary>
        /// Deletes token
        /// </summary>
        /// <returns></returns>
        bool DeleteToken();

        /// <summary>
        /// Verifies whether the Tech Direct Api validation required.
        /// </summary>
        /// <returns></returns>
        bool IsTechDirectValidationRequired();
    }
}
