// Stand-in for the host's shared domain model (Torritix.SupportAssist.Client.DomainModel): the data objects, enums
// and constants that the agent and its plugins exchange. Only the members the MyAccount plugin uses are here.
// TorritixServerAccessProvider holds stand-in values for the stand-in services, not real keys.

namespace Torritix.SupportAssist.Client.DomainModel
{
    /// <summary>
    /// Tokens of the signed-in MyAccount user.
    /// </summary>
    public class MyAccountDetails
    {
        public string AccessToken { get; set; }

        public string RefereshToken { get; set; }

        public string IdToken { get; set; }

        /// <summary>
        /// Time the tokens were last saved.
        /// </summary>
        public DateTime ModifiedTime { get; set; }
    }

    /// <summary>
    /// Contact details of a user.
    /// </summary>
    public class CustomerContact
    {
        public string Id { get; set; }

        public string FirstName { get; set; }

        public string LastName { get; set; }

        public string Email { get; set; }
    }

    /// <summary>
    /// A postal address.
    /// </summary>
    public class Address
    {
        public string Country { get; set; }

        public string StateCode { get; set; }

        public string ZipOrPostalCode { get; set; }

        public string City { get; set; }

        public string AddressLine1 { get; set; }

        public string AddressLine2 { get; set; }

        public string AddressLine3 { get; set; }
    }

    /// <summary>
    /// Answer of the TechDirect user check.
    /// </summary>
    public class TechDirectUserResponse
    {
        public bool IsTechDirectUser { get; set; }

        public string ResponseField { get; set; }

        public string ResponseStatus { get; set; }
    }

    /// <summary>
    /// Version and build of the installed client.
    /// </summary>
    public class InstallDetails
    {
        public string Version { get; set; }

        /// <summary>
        /// Environment the client is built for: SIT, UAT or PROD.
        /// </summary>
        public string Build { get; set; }
    }

    /// <summary>
    /// Identity of the device.
    /// </summary>
    public class DeviceDetails
    {
        public string ServiceTag { get; set; }

        public string DeviceName { get; set; }
    }

    /// <summary>
    /// Registration of the device.
    /// </summary>
    public class RegistrationDetails
    {
        public string RegistrationId { get; set; }
    }

    /// <summary>
    /// Information a plugin reports about itself.
    /// </summary>
    public class AgentPluginInfo
    {
        public string PluginName { get; set; }

        public Guid PluginGuid { get; set; }

        public string PluginVersion { get; set; }

        public string PluginDescription { get; set; }

        public string PluginApiVersion { get; set; }

        public bool PluginEnabled { get; set; }
    }

    /// <summary>
    /// Base of the commands the agent sends to plugins.
    /// </summary>
    public class BaseCommand
    {
    }

    /// <summary>
    /// A message the agent passes to plugins.
    /// </summary>
    public class MessageResponse
    {
    }

    public enum EProjectType
    {
        Consumer,
        Commercial
    }

    public enum EServiceType
    {
        MyAccount
    }

    public enum EAppSetting
    {
        LastDnsResponseChecked,
        PublicCertificate,
        JsonWebToken,
        PrivateKey
    }

    /// <summary>
    /// Build environments; SIT comes first so an unknown build falls through to it.
    /// </summary>
    public enum EEnvironmentType
    {
        SIT,
        UAT,
        PROD
    }

    public enum ECentralDataStoreEvents
    {
        DeviceIsDeactivated,
        DeviceDeregistered
    }

    /// <summary>
    /// A registration state, as logged to the registry.
    /// </summary>
    public class RegistrationStatus
    {
        public RegistrationStatus(int code, string description)
        {
            Code = code;
            Description = description;
        }

        public int Code { get; }

        public string Description { get; }
    }

    /// <summary>
    /// The registration states the plugin logs.
    /// </summary>
    public static class RegistrationConstants
    {
        public static readonly RegistrationStatus InvalidServiceTag = new RegistrationStatus(101, "Invalid service tag");

        public static readonly RegistrationStatus CertificateApiFailure = new RegistrationStatus(102, "Certificate API failure");

        public static readonly RegistrationStatus ServerTimeNotExists = new RegistrationStatus(103, "Server time does not exist");

        public static readonly RegistrationStatus InvalidDomain = new RegistrationStatus(104, "Invalid domain");
    }

    /// <summary>
    /// Keys the client presents to the servers. Stand-in values for the stand-in services.
    /// </summary>
    public class TorritixServerAccessProvider
    {
        /// <summary>
        /// Key the endpoint addresses are decrypted with.
        /// </summary>
        public static string AccessProviderKey => "standin-access-provider-key";

        public static TorritixServerAccessProvider Instance { get; } = new TorritixServerAccessProvider();

        public string MyAccountEapiAccessCard => "standin-myaccount-eapi-key";

        public string SITSatdTorritixGatewayEApiKey => "standin-sit-gateway-key";

        public string UATSatdTorritixGatewayEApiKey => "standin-uat-gateway-key";

        public string[] PRODSatdTorritixGatewayEApiKey { get; } = { "standin-prod-gateway-key-1", "standin-prod-gateway-key-2" };
    }
}

namespace Torritix.SupportAssist.Client.DomainModel.AddLogger
{
    /// <summary>
    /// A registration state entry for the system state log.
    /// </summary>
    public class RegistryStateInfo
    {
        public string StatusCode { get; set; }

        public DateTime Time { get; set; }

        public string InstanceID { get; set; }
    }
}
