// Plain stand-ins for the host program's own parts: the agent that loads plugins and holds its internal plugins,
// the central data store (kept in memory here, made from the device details its creator gives) and the
// registration manager. The real host program is not here; these let the plugin's code run.

namespace Torritix.SupportAssist.Client.Host
{
    using System.Collections.Concurrent;
    using System.Security.Cryptography;
    using Torritix.Client.Framework.Common;
    using Torritix.Client.Framework.Interfaces;
    using Torritix.SupportAssist.Client.AgentContracts;
    using Torritix.SupportAssist.Client.DomainModel;
    using Torritix.SupportAssist.Client.Logger;

    /// <summary>
    /// The agent: holds its internal plugins by type and logs the events raised.
    /// </summary>
    public class Agent : IAgent
    {
        private readonly Dictionary<Type, object> _internalPlugins = new Dictionary<Type, object>();

        private readonly ILogger _logger = LogManager.GetLogger(typeof(Agent));

        /// <summary>
        /// Holds each internal plugin under every interface it implements.
        /// </summary>
        /// <param name="internalPlugins">The agent's internal plugins</param>
        public Agent(params object[] internalPlugins)
        {
            foreach (object plugin in internalPlugins)
            {
                foreach (Type type in plugin.GetType().GetInterfaces())
                {
                    _internalPlugins[type] = plugin;
                }
            }
        }

        public object GetInternalPlugin(Type pluginType)
        {
            return _internalPlugins.TryGetValue(pluginType, out object plugin) ? plugin : null;
        }

        public void RaiseEvent(string eventName, object sender, EventManagerArgs args, bool isAsync = true)
        {
            _logger.Warning($"Event {eventName} raised by {sender?.GetType().Name} ({args?.Tag})");
        }
    }

    /// <summary>
    /// The central data store, in memory.
    /// </summary>
    public class CentralDataStore : ICentralDataStore
    {
        private readonly EProjectType _subClientType;
        private readonly DeviceDetails _deviceDetails;
        private readonly InstallDetails _installDetails;
        private readonly ConcurrentDictionary<EAppSetting, string> _appSettings = new ConcurrentDictionary<EAppSetting, string>();
        private RegistrationDetails _registrationDetails;
        private MyAccountDetails _myAccountDetails;

        /// <summary>
        /// Makes the store from the device's details.
        /// </summary>
        public CentralDataStore(EProjectType subClientType, string serviceTag, string deviceName, string registrationId,
            string clientVersion, string build)
        {
            _subClientType = subClientType;
            _deviceDetails = new DeviceDetails { ServiceTag = serviceTag, DeviceName = deviceName };
            _installDetails = new InstallDetails { Version = clientVersion, Build = build };
            _registrationDetails = new RegistrationDetails { RegistrationId = registrationId };
        }

        /// <summary>
        /// Saves the tokens, stamped with the time of saving.
        /// </summary>
        public Task<bool> SaveMyAccountTokenAsync(MyAccountDetails myAccountDetails)
        {
            _myAccountDetails = new MyAccountDetails
            {
                AccessToken = myAccountDetails.AccessToken,
                RefereshToken = myAccountDetails.RefereshToken,
                IdToken = myAccountDetails.IdToken,
                ModifiedTime = DateTime.Now
            };
            return Task.FromResult(true);
        }

        public Task<MyAccountDetails> GetMyAccountDetailsAsync()
        {
            return Task.FromResult(_myAccountDetails);
        }

        public Task<bool> DeleteMyAccountTokenAsync()
        {
            _myAccountDetails = null;
            return Task.FromResult(true);
        }

        /// <summary>
        /// Gets a setting; makes the device's RSA private key (PEM) when it has none.
        /// </summary>
        public Task<string> GetAppSettingsValueAsync(EAppSetting appSetting)
        {
            if (appSetting == EAppSetting.PrivateKey)
            {
                return Task.FromResult(_appSettings.GetOrAdd(appSetting, _ => NewPrivateKey()));
            }

            return Task.FromResult(_appSettings.TryGetValue(appSetting, out string value) ? value : string.Empty);
        }

        public Task SaveAppSettingValueAsync(EAppSetting appSetting, string value, bool isEncrypted = false)
        {
            _appSettings[appSetting] = value;
            return Task.CompletedTask;
        }

        public Task<InstallDetails> GetInstallDetailsAsync()
        {
            return Task.FromResult(_installDetails);
        }

        public Task<DeviceDetails> GetDeviceDetailsAsync()
        {
            return Task.FromResult(_deviceDetails);
        }

        public Task<EProjectType> GetSubClientTypeAsync()
        {
            return Task.FromResult(_subClientType);
        }

        public Task<RegistrationDetails> GetRegistrationDetailsAsync()
        {
            return Task.FromResult(_registrationDetails);
        }

        /// <summary>
        /// Clears the registration and the tokens.
        /// </summary>
        public void ClearRegistration()
        {
            _registrationDetails = null;
            _myAccountDetails = null;
        }

        private static string NewPrivateKey()
        {
            using RSA rsa = RSA.Create(2048);
            return rsa.ExportRSAPrivateKeyPem();
        }
    }

    /// <summary>
    /// The registration manager.
    /// </summary>
    public class RegistrationManager : IRegistrationManager
    {
        private readonly CentralDataStore _centralDataStore;

        public RegistrationManager(CentralDataStore centralDataStore)
        {
            _centralDataStore = centralDataStore;
        }

        public Task ResetRegistrationDetailsAsync()
        {
            _centralDataStore.ClearRegistration();
            return Task.CompletedTask;
        }
    }
}
