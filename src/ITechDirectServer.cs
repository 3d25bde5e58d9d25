using Torritix.SupportAssist.Client.DomainModel;

namespace Torritix.SupportAssist.Client.Plugin.MyAccount
{
    /// <summary>
    /// Calls the TechDirect service. Each call takes the access token explicitly instead of
    /// fetching one itself.
    /// </summary>
    public interface ITechDirectServer
    {
        /// <summary>
        /// Fetches TechDirectUser response
        /// </summary>
        /// <returns></returns>
        TechDirectUserResponse? GetTechDirectUserResponse(string accessToken);

        /// <summary>
        /// Validate Shipping address
        /// </summary>
        /// <param name="shippingAddress"></param>
        /// <param name="accessToken"></param>
        /// <returns></returns>
        string ValidateAddress(Address shippingAddress, string accessToken);

        /// <summary>
        /// Gets the state name based on the country.
        /// </summary>
        /// <param name="countryCode"></param>
        /// <param name="accessToken"></param>
        /// <returns></returns>
        string GetStatesDetails(string countryCode, string accessToken);
    }
}
