namespace Torritix.SupportAssist.Client.Plugin.MyAccount.JWT
{
    /// <summary>
    /// Interface containing JWT REST API definitions
    /// </summary>
    public interface IJwtRestInterface
    {
        /// <summary>
        /// Fetches JSON Web token
        /// </summary>
        /// <param name="serviceTag">Service tag</param>
        /// <param name="tenantId">Tenant id</param>
        /// <returns>JWT</returns>
        string FetchJsonWebToken(string serviceTag, string tenantId);
    }
}
