using Newtonsoft.Json;

namespace AgentModel.Model.API.Requests.Auth
{
    /// <summary>
    /// v2.1: 토큰 발급 요청
    /// </summary>
    public class APIRequestAuthRalviTraTokens
    {
        /// <summary>
        /// Tokens are issued per device, so DeviceId must be the same one used when the device was
        /// registered.
        /// </summary>
        [JsonProperty("deviceId")]
        public string DeviceId { get; set; }
    }
}
