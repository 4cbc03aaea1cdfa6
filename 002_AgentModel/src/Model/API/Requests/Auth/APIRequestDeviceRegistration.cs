/*
 * Defines two JSON request bodies for a device. The registration body carries id, user, agent
 * version, release version, IP address and description. The release-version body carries only the
 * first four of these, under the same JSON names.
 */
using Newtonsoft.Json;

namespace AgentModel.Model.API.Requests.Auth
{
    // Device Registration Request Models
    public class APIRequestDeviceRegistration
    {
        [JsonProperty("deviceId")]
        public string DeviceId { get; set; }
        
        [JsonProperty("userId")]
        public string UserId { get; set; }
        
        [JsonProperty("agentVersion")]
        public string AgentVersion { get; set; }
        
        /// <summary>
        /// Kept separate from AgentVersion; both are plain strings with no format check here.
        /// </summary>
        [JsonProperty("releaseVersion")]
        public string ReleaseVersion { get; set; }
        
        [JsonProperty("ipAddress")]
        public string IPAddress { get; set; }
        
        [JsonProperty("deviceDesc")]
        public string DeviceDesc { get; set; }
    }
    
    // 릴리즈 버전 등록을 위한 별도의 요청 모델
    public class APIRequestDeviceReleaseVersion
    {
        [JsonProperty("deviceId")]
        public string DeviceId { get; set; }
        
        [JsonProperty("userId")]
        public string UserId { get; set; }
        
        [JsonProperty("agentVersion")]
        public string AgentVersion { get; set; }
        
        [JsonProperty("releaseVersion")]
        public string ReleaseVersion { get; set; }
    }
}
