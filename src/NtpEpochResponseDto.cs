using System.Runtime.Serialization;
using System.Text.Json.Serialization;

namespace Torritix.SupportAssist.Client.Plugin.MyAccount
{
    /// <summary>
    /// Container for NTP epoch response data
    /// </summary>
    [DataContract]
    public class NtpEpochResponseDto
    {
        /// <summary>
        /// Epoch time in milliseconds
        /// </summary>
        [DataMember(Name = "epochMiliSeconds")]
        [JsonPropertyName("epochMiliSeconds")]
        public long? EpochMiliSeconds { get; set; }
    }
}
