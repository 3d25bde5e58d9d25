using System.Runtime.Serialization;
using System.Text.Json.Serialization;

namespace Torritix.SupportAssist.Client.Plugin.MyAccount
{
    /// <summary>
    /// Json object for the access token response from my account.
    /// </summary>
    [DataContract]
    public class MyAccountResponse
    {

        /// <summary>
        /// Property to hold the actual access token
        /// </summary>
        [DataMember(Name = "access_token")]
        [JsonPropertyName("access_token")]
        public string AccessToken { get; set; }


        /// <summary>
        /// Property to hold the refresh token
        /// </summary>
        [DataMember(Name = "refresh_token")]
        [JsonPropertyName("refresh_token")]
        public string RefreshToken { get; set; }


        /// <summary>
        /// Property to hold the Id token
        /// </summary>
        [DataMember(Name = "id_token")]
        [JsonPropertyName("id_token")]
        public string IdToken { get; set; }

    }
}
