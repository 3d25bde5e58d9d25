namespace Torritix.SupportAssist.Client.Plugin.MyAccount
{
    using Torritix.SupportAssist.Client.Logger;
    using Torritix.SupportAssist.Client.Plugin.MyAccount.JWT;
    
    /// <summary>
    /// Provides methods for JWT token retrieval and token deletion.
    /// </summary>
    public class JwtAccessTokenHelper : IAccessTokenHelper
    {
        /// <summary>
        /// Can be null if resolution failed; GetAccessToken guards for that, DeleteToken does not.
        /// </summary>
        private readonly IJsonWebTokenManager _jsonWebTokenManager;

        private readonly ILogger _logger = LogManager.GetLogger(typeof(JwtAccessTokenHelper));

        #region Constructor

        /// <summary>
        /// Initializes an instance of <see cref="JwtAccessTokenHelper"/> class.
        /// </summary>
        /// <param name="jsonWebTokenManager">Service object for IJsonWebTokenManager</param>
        public JwtAccessTokenHelper(IJsonWebTokenManager jsonWebTokenManager)
        {
            _jsonWebTokenManager = jsonWebTokenManager;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Gets the access token.
        /// </summary>
        /// <returns>JWT from the token manager, or an empty string if the manager is not available</returns>
        public string GetAccessToken()
        {
            _logger.Info("Get Access Token : JWT.");

            // Returning an empty string rather than throwing lets callers treat a missing manager
            // like "no token".
            if (_jsonWebTokenManager == null)
            {
                _logger.Error("JsonWebTokenService cannot be resolved.");
                return string.Empty;
            }

            return _jsonWebTokenManager.GetJsonWebToken();
        }

        /// <summary>
        /// Not supported in commercial flow
        /// </summary>
        /// <returns>
        /// Logout is not supported in commercial. 
        /// Hence this method will return True
        /// </returns>
        public bool Logout()
        {
            _logger.Info("Logout is not supported in commercial.");

            // Reports success without doing anything, so callers can log out uniformly across
            // flows.
            return true;
        }

        /// <summary>
        /// Deletes the JWT.
        /// </summary>
        /// <returns>True if the token is deleted successfully, else false.</returns>
        public bool DeleteToken()
        {
            _logger.Info("Deleting JWT.");

            // Not null-guarded, so a missing manager throws here; MyAccount.DeleteAccessTokenAsync
            // catches that and returns false.
            return _jsonWebTokenManager.DeleteToken();
        }

        /// <summary>
        /// Not supported in commercial flow
        /// </summary>
        /// <returns>
        /// Tech direct validation is not supported in commercial. 
        /// Hence this method will return False
        /// </returns>
        public bool IsTechDirectValidationRequired()
        {
            // False makes MyAccount answer the partner-user check as true without calling the
            // server.
            return false;
        }

        #endregion
    }
}
