// Stand-in for the host's agent contracts (Torritix.SupportAssist.Client.AgentContracts): the interfaces through
// which the agent, its internal plugins and the MyAccount plugin call each other. Only the members used are here.

namespace Torritix.SupportAssist.Client.AgentContracts
{
    using Torritix.SupportAssist.Client.DomainModel;

    /// <summary>
    /// The interface the MyAccount plugin publishes; the host and other plugins call the plugin through it.
    /// </summary>
    public interface IMyAccount
    {
        AgentPluginInfo GetAgentPluginInfo();

        void OnStartPlugin();

        void OnStopPlugin();

        Task<EServiceType> GetServiceTypeAsync();

        Task NotifyAsync(BaseCommand eventMessage);

        Task NotifyAsync(MessageResponse eventMessage);

        Task<long> GetServerTimeAsync(bool resetCache = false);

        Task ClearServerTimeAsync();

        Task<MyAccountDetails> GetTokensAsync(string code, string codeVerifier);

        Task<string> GetAccessTokenAsync();

        Task<CustomerContact> GetUserDetailsAsync(string idToken);

        Task<bool> LogoutAsync();

        Task<bool> DeleteAccessTokenAsync();

        Task<TechDirectUserResponse> GetTechDirectUserResponseAsync(string accessToken);

        Task<string> GetStatesDetailsAsync(string countryCode, string accessToken);

        Task<string> ValidateAddressAsync(Address shippingAddress, string accessToken);
    }

    /// <summary>
    /// The agent's store of device, install, registration, token and setting data.
    /// </summary>
    public interface ICentralDataStore
    {
        Task<bool> SaveMyAccountTokenAsync(MyAccountDetails myAccountDetails);

        Task<MyAccountDetails> GetMyAccountDetailsAsync();

        Task<bool> DeleteMyAccountTokenAsync();

        Task<string> GetAppSettingsValueAsync(EAppSetting appSetting);

        Task SaveAppSettingValueAsync(EAppSetting appSetting, string value, bool isEncrypted = false);

        Task<InstallDetails> GetInstallDetailsAsync();

        Task<DeviceDetails> GetDeviceDetailsAsync();

        Task<EProjectType> GetSubClientTypeAsync();

        Task<RegistrationDetails> GetRegistrationDetailsAsync();
    }

    /// <summary>
    /// The agent's manager of the device registration.
    /// </summary>
    public interface IRegistrationManager
    {
        /// <summary>
        /// Clears the registration, so the device must register and sign in again.
        /// </summary>
        Task ResetRegistrationDetailsAsync();
    }
}
