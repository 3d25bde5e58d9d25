/*
 * Request body for the public certificate POST. DataMember and JsonPropertyName give both
 * serializers the same wire names.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Serialization;
using System.Text.Json.Serialization;

namespace Torritix.SupportAssist.Client.Plugin.MyAccount.JWT
{
    [ExcludeFromCodeCoverage(Justification = "DTO Class for DeviceAuthRequestDto")]
    [DataContract]
    public class DeviceAuthRequestDto
    {
        [DataMember(Name = "serviceTag")]
        [JsonPropertyName("serviceTag")]
        public string ServiceTag { get; set; }

        /// <summary>
        /// The wire name is spelled tennantId, and changing it changes the JSON sent.
        /// </summary>
        [DataMember(Name = "tennantId")]
        [JsonPropertyName("tennantId")]
        public string TenantId { get; set; }
    }
}
