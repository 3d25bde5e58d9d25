/*
 * Builds the dependency injection container for the MyAccount plugin, picking one of two
 * registration sets depending on whether the central data store reports a commercial or a consumer
 * project type. GetInstance hands out a single shared instance. Endpoint settings from
 * endPoints.json are loaded on first access into a static root, while each instance reads
 * applicationSettings.json in its constructor. Register finds the data store through a plugin
 * resolver, fills a ServiceCollection through one branch and caches the built provider, so later
 * calls return that same provider. Both branches decrypt endpoint URLs with the access provider
 * key and give one message behavior to both the endpoint behavior registration and the channel
 * factory.
 */
using Torritix.Client.Framework.Interfaces;
using Torritix.SupportAssist.Client.AgentContracts;
using Torritix.SupportAssist.Client.DomainModel;
using Torritix.SupportAssist.Client.Plugin.MyAccount.Configuration;
using Torritix.SupportAssist.Client.Plugin.MyAccount.JWT;
using Torritix.SupportAssist.Client.RestFramework;
using Torritix.SupportAssist.Client.SecurityHelper;
using Torritix.SupportAssist.Client.ServiceRegistry;
using Torritix.SupportAssist.Client.Utilities;
using Torritix.SupportAssist.Client.Utilities.KeyCodeConverters;
using Torritix.SupportAssist.Client.Utilities.StateLogger;
using Torritix.SupportAssist.Client.WebServiceInfrastructure;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using System.Collections.Generic;
using System.Runtime.Versioning;
using System.ServiceModel.Description;

namespace Torritix.SupportAssist.Client.Plugin.MyAccount
{
    /// <summary>
    /// Resolver for dependency injections used in MyAccount plugin operation
    /// </summary>
    [SupportedOSPlatform("windows")]
    public class MyAccountDependencyResolver
    {
        /// <summary>
        /// Stays null until Register builds a provider. It also stays null when the data store
        /// cannot be found, so a later Register call tries again.
        /// </summary>
        public ServiceProvider ServiceProvider { get; set; } = null;
        private static readonly object _syncObject = new object();
        private static MyAccountDependencyResolver _resolver;
        private static IConfigurationRoot _configuration;
        private IPluginResolver _pluginResolver;
        private readonly IConfigurationRoot _applicationSettingsConfiguration;

        /// <summary>
        /// Double-checked locking. The outer check skips the lock once the instance exists, and the
        /// inner check stops two threads that both saw null from each creating one.
        /// </summary>
        public static MyAccountDependencyResolver GetInstance()
        {
            if (_resolver == null)
            {
                lock (_syncObject)
                {
                    if (_resolver == null)
                    {
                        _resolver = new MyAccountDependencyResolver();
                    }
                }
            }
            return _resolver;
        }

        /// <summary>
        /// Constructor of MyAccountDependencyResolver
        /// </summary>
        public MyAccountDependencyResolver()
        {
            // The file is added as required, so Build throws if applicationSettings.json is
            // absent.
            IConfigurationBuilder builder = new ConfigurationBuilder().AddJsonFile("applicationSettings.json");
            _applicationSettingsConfiguration = builder.Build();
        }

        /// <summary>
        /// IConfigurationRoot Object of Type IConfigurationRoot
        /// </summary>
        public static IConfigurationRoot Configuration
        {
            get
            {
                // Built on first access and kept in a static field, so every instance and both
                // registration branches share the same endpoint configuration.
                if (_configuration == null)
                {
                    IConfigurationBuilder builder = new ConfigurationBuilder().AddJsonFile("endPoints.json");
                    _configuration = builder.Build();
                }
                return _configuration;
            }
        }

        /// <summary>
        /// Assembles Myaccount Dependancy dependancies
        /// </summary>
        /// <returns>service provider if successful</returns>
        public ServiceProvider Register(IAgent agent)
        {
            // Registration runs only until a provider has been built. After that, the agent passed
            // in is ignored and the cached provider is returned.
            if (ServiceProvider != null)
            {
                return ServiceProvider;
            }

            ServiceCollection services = new ServiceCollection();

            // The resolver is created only once per instance and reused on later calls that still
            // have no provider.
            if (_pluginResolver == null)
                _pluginResolver = new PluginResolver();

            // The as cast gives null when the plugin is missing or has another type. In that case
            // nothing is registered and ServiceProvider is left null.
            var dataManager = _pluginResolver.GetInternalPlugin(agent, typeof(ICentralDataStore)) as ICentralDataStore;
            if (dataManager == null)
                return null;

            var projectType = dataManager.GetSubClientTypeAsync().GetAsyncResult(false);
            // Only Commercial selects the commercial branch. Every other project type value goes
            // to the consumer registrations.
            if (projectType == EProjectType.Commercial)
            {
                RegisterCommercial(agent, services);
            }
            else
            {
                RegisterConsumer(agent, services);
            }

            ServiceProvider = services.BuildServiceProvider();
            return ServiceProvider;
        }

        /// <summary>
        /// Register Plugin Consumer dependancies
        /// </summary>
        /// <param name="agent">Controller object</param>
        /// <param name="services">ServiceCollection object</param>
        private void RegisterConsumer(IAgent agent, ServiceCollection services)
        {
            // Compared with the commercial branch, consumer registration leaves out the
            // certificate, NTP time, certificate parser and JWT services. It uses
            // ConsumerStateLogger and MyAccountAccessTokenHelper instead.
            services.AddSingleton(agent);
            services.AddSingleton(Configuration);
            services.AddSingleton<IKeyCodeConverter, KeyCodeConverter>();
            services.AddRestClient();
            // Created directly rather than resolved, because they are needed to decrypt the URL
            // registry before any provider exists, and the same objects are then registered.
            IEncryptionDecryption encryptionDecryption = new EncryptionDecryption();
            services.AddSingleton(encryptionDecryption);
            services.AddSingleton<IPluginResolver, PluginResolver>();
            IMyAccountKeyProvider myAccountKeyProvider = new MyAccountKeyProvider();
            services.AddSingleton(myAccountKeyProvider);
            services.AddSingleton<ICertificateUtility, CertificateUtility>();
            services.AddSingleton(_applicationSettingsConfiguration);
            services.AddSingleton<IBindingProvider, SecureBasicHttpBindingProvider>();
            services.AddSingleton<ITechDirectServer, TechDirectServer>();
            services.AddSingleton<ISystemStateLogger, ConsumerStateLogger>();
            // Decryption happens here at registration time, so the configuration must already hold
            // every key that GetMyAccountUrlRegistry reads.
            IMyAccountUrlRegistry myAccountUrlRegistry = GetMyAccountUrlRegistry(encryptionDecryption, myAccountKeyProvider);
            services.AddSingleton(myAccountUrlRegistry);

            services.AddSingleton<IAccessTokenHelper, MyAccountAccessTokenHelper>();

            // EnableWebRequestLogging is read once at this point. A settings change after
            // registration does not reach this behavior.
            var behavior = new WebServiceMessageBehavior(EnableWebRequestLogging);
            // The same behavior instance is returned as the IEndpointBehavior singleton and is
            // also put into the array handed to the channel factory.
            services.AddSingleton<IEndpointBehavior>(b => behavior);
            List<IEndpointBehavior> behaviors = new List<IEndpointBehavior>() { behavior };

            // The factory delegate runs when the channel factory is first resolved, not during
            // registration.
            services.AddSingleton<IWebServiceChannelFactory>(c => new WebServiceChannelFactory(behaviors.ToArray()));
        }

        /// <summary>
        /// Register Plugin Commercial dependancies
        /// </summary>
        /// <param name="agent">Controller object</param>
        /// <param name="services">ServiceCollection object</param>
        private void RegisterCommercial(IAgent agent, ServiceCollection services)
        {
            // The shared registrations match the consumer branch. This branch adds certificate,
            // NTP epoch time, certificate parsing and JWT services, and uses
            // CommercialStateLogger.
            services.AddSingleton(agent);
            services.AddSingleton(Configuration);
            services.AddSingleton<IKeyCodeConverter, KeyCodeConverter>();
            services.AddRestClient();
            IEncryptionDecryption encryptionDecryption = new EncryptionDecryption();
            services.AddSingleton(encryptionDecryption);
            services.AddSingleton<IPluginResolver, PluginResolver>();
            IMyAccountKeyProvider myAccountKeyProvider = new MyAccountKeyProvider();
            services.AddSingleton(myAccountKeyProvider);
            services.AddSingleton<ICertificateUtility, CertificateUtility>();
            services.AddSingleton(_applicationSettingsConfiguration);
            services.AddSingleton<IBindingProvider, SecureBasicHttpBindingProvider>();
            services.AddSingleton<ITechDirectServer, TechDirectServer>();
            services.AddSingleton<ICertificateService, CertificateService>();
            services.AddSingleton<INtpEpochTimeService, NtpEpochTimeService>();
            services.AddSingleton<ICertificateParser, CertificateParser>();

            services.AddSingleton<IJwtValidator, JwtValidator>();
            // JwtValidator is registered under two interfaces with separate AddSingleton calls, so
            // resolving each interface yields its own JwtValidator instance.
            services.AddSingleton<IJwtFormatValidator, JwtValidator>();
            services.AddSingleton<IJwtRestInterface, JwtRestInterface>();
            services.AddSingleton<IJsonWebTokenManager, JsonWebTokenManager>();
            services.AddSingleton<ISystemStateLogger, CommercialStateLogger>();
            IMyAccountUrlRegistry myAccountUrlRegistry = GetMyAccountUrlRegistry(encryptionDecryption, myAccountKeyProvider);
            services.AddSingleton(myAccountUrlRegistry);

            // Commercial access tokens come from the JWT-based helper, not the MyAccount helper
            // used for consumers.
            services.AddSingleton<IAccessTokenHelper, JwtAccessTokenHelper>();

            var behavior = new WebServiceMessageBehavior(EnableWebRequestLogging);
            services.AddSingleton<IEndpointBehavior>(b => behavior);
            List<IEndpointBehavior> behaviors = new List<IEndpointBehavior>() { behavior };

            services.AddSingleton<IWebServiceChannelFactory>(c => new WebServiceChannelFactory(behaviors.ToArray()));
        }

        private bool EnableWebRequestLogging
        {
            get
            {
                // A missing setting turns logging off. Any present value goes to bool.Parse, which
                // accepts "true" or "false" in any case, so "True" gives true, while a value such
                // as "yes" throws FormatException.
                if (_applicationSettingsConfiguration["EnableWebRequestLogging"] == null)
                {
                    return false;
                }

                return bool.Parse(_applicationSettingsConfiguration["EnableWebRequestLogging"]);
            }
        }

        /// <summary>
        /// Retrieves the registered URLs from configuration file and returns the created object.
        /// </summary>
        /// <returns>Creates and returns MyAccountUrlRegistry object.</returns>
        private static IMyAccountUrlRegistry GetMyAccountUrlRegistry(IEncryptionDecryption encryptionDecryption, IMyAccountKeyProvider keyProvider)
        {
            // Each URL is decrypted from its endPoints.json entry with the access provider key,
            // which is fetched again for every property. A failed decryption throws here and stops
            // the whole registration.
            return new MyAccountUrlRegistry()
            {
                JsonwebTokenServiceUrl = encryptionDecryption.DecryptString(Configuration["SATDJsonWebTokenUrl"], keyProvider.GetAccessProviderKey()),
                PublicCertificateUrl = encryptionDecryption.DecryptString(Configuration["SATDPublicCertificateUrl"], keyProvider.GetAccessProviderKey()),
                NtpServerUrl = encryptionDecryption.DecryptString(Configuration["SATDNtpEpochTimeServiceUrl"], keyProvider.GetAccessProviderKey()),
                GraphApiUrl = encryptionDecryption.DecryptString(Configuration["GraphApiUrl"], keyProvider.GetAccessProviderKey()),
                TechDirectServerUrl = encryptionDecryption.DecryptString(Configuration["TechDirectServerUrl"], keyProvider.GetAccessProviderKey()),
                MyAccountUrl = encryptionDecryption.DecryptString(Configuration["MyAccountUrl"], keyProvider.GetAccessProviderKey()),
                MyAccountRedirectUrl = encryptionDecryption.DecryptString(Configuration["MyAccountRedirectUrl"], keyProvider.GetAccessProviderKey()),
                MyAccountClientId = encryptionDecryption.DecryptString(Configuration["MyAccountClientId"], keyProvider.GetAccessProviderKey()),
                MyAccountOpenIdConfigurationUrl = encryptionDecryption.DecryptString(Configuration["MyAccountOpenIdConfigurationUrl"], keyProvider.GetAccessProviderKey()),
            };
        }
    }
}
