using Torritix.SupportAssist.Client.DomainModel;
using Torritix.SupportAssist.Client.Utilities;
using Torritix.SupportAssist.Client.Utilities.KeyCodeConverters;
using System.Security.Cryptography;

namespace Torritix.SupportAssist.Client.Plugin.MyAccount
{
    /// <summary>
    /// Provides the keys used by the MyAccount plugin to access its services
    /// </summary>
    public class MyAccountKeyProvider : IMyAccountKeyProvider
    {
        /// <summary>
        /// Retrieves the access provider key.
        /// </summary>
        /// <returns>The access provider key.</returns>
        public string GetAccessProviderKey()
        {
            return TorritixServerAccessProvider.AccessProviderKey;
        }

        /// <summary>
        /// Retrieves the myaccount - EAPI key.
        /// </summary>
        /// <returns>The myaccount - eapi key.</returns>
        public string GetMyAccountEapiKey()
        {
            return TorritixServerAccessProvider.Instance.MyAccountEapiAccessCard;
        }

        /// <summary>
        /// Retrieves the gateway API key.
        /// </summary>
        /// <param name="environmentType">The environment type.</param>
        /// <returns>The gateway API key.</returns>
        public string GetSatdGatewayApiKey(string environmentType)
        {
            // The parse result picks the key; any environment that is neither UAT nor PROD falls
            // through to the SIT key.
            EEnvironmentType eEnvironmentType = EnumUtility<EEnvironmentType>.Parse(environmentType);

            switch (eEnvironmentType)
            {
                case EEnvironmentType.UAT:
                    return TorritixServerAccessProvider.Instance.UATSatdTorritixGatewayEApiKey;
                case EEnvironmentType.PROD:
                    // The upper bound is exclusive, so for an array of 3 keys the index is 0, 1 or
                    // 2, chosen with a cryptographically secure generator; an empty array makes
                    // GetInt32 throw ArgumentException because the range would be empty.
                    int randomSatdProdKeyIndex = RandomNumberGenerator.GetInt32(0,
                    TorritixServerAccessProvider.Instance.PRODSatdTorritixGatewayEApiKey.Length);
                    return TorritixServerAccessProvider.Instance.PRODSatdTorritixGatewayEApiKey[randomSatdProdKeyIndex];
                default:
                    return TorritixServerAccessProvider.Instance.SITSatdTorritixGatewayEApiKey;
            }
        }
    }
}
