/*
 * Reply models for device registration and release-version update. Each wraps an int result code
 * and a message in a named JSON object, beside a top-level timestamp.
 */
using System;
using Newtonsoft.Json;

namespace AgentModel.Model.API.Responses.Auth
{
    // Device Registration Response Models
    public class APIResponseDeviceRegistration
    {
        [JsonProperty("deviceRegistration")]
        public DeviceRegistrationData DeviceRegistration { get; set; }
        
        /// <summary>
        /// Not nullable, so a reply without a timestamp leaves it at DateTime.MinValue.
        /// </summary>
        [JsonProperty("timestamp")]
        public DateTime Timestamp { get; set; }
    }
    
    public class DeviceRegistrationData
    {
        /// <summary>
        /// This resultCode is an int, unlike the string ResultCode in ApiResponse, so a non-numeric
        /// code fails to deserialize.
        /// </summary>
        [JsonProperty("resultCode")]
        public int ResultCode { get; set; }
        
        [JsonProperty("message")]
        public string Message { get; set; }
    }
    
    // 릴리즈 버전 등록을 위한 별도의 응답 모델
    public class APIResponseDeviceReleaseVersion
    {
        [JsonProperty("deviceReleaseVersion")]
        public DeviceReleaseVersionData DeviceReleaseVersion { get; set; }
        
        [JsonProperty("timestamp")]
        public DateTime Timestamp { get; set; }
    }
    
    public class DeviceReleaseVersionData
    {
        [JsonProperty("resultCode")]
        public int ResultCode { get; set; }
        
        [JsonProperty("message")]
        public string Message { get; set; }
    }
}
