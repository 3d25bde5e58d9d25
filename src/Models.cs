using System.Text.Json.Serialization;

namespace Torritix.SupportAssist.Client.Plugin.MyAccount
{
    /// <summary>
    /// Describes the structure of the result string in graph respose
    /// </summary>
    public class GetStateDetails
    {
        /// <summary>
        /// Array of States
        /// </summary>
        [JsonPropertyName("states")]
        public State[] States { get; set; }
    }

    /// <summary>
    /// Describes the structure of the result string in graph response.
    /// </summary>
    public class State
    {
        /// <summary>
        /// Gets or sets the state code.
        /// </summary>
        [JsonPropertyName("code")]
        public string Code { get; set; }

        /// <summary>
        /// Gets or sets the state Description.
        /// </summary>
        [JsonPropertyName("description")]
        public string Description { get; set; }
    }
}
