/*
 * Maps a SignalR JSON message with Newtonsoft.Json: each camelCase JSON key binds to one string
 * property, and any key missing from the payload leaves its property null.
 */
using Newtonsoft.Json;

namespace AgentModel.Model.SignalR
{
    public class SignalRMessage
    {
        [JsonProperty("uuid")]
        public string UUID { get; set; } = null;

        [JsonProperty("action")]
        public string Action { get; set; } = null;

        [JsonProperty("deviceId")]
        public string DeviceId { get; set; } = null;

        [JsonProperty("ralvitraUserId")]
        public string RalvitraUserId { get; set; } = null;

        [JsonProperty("timestamp")]
        public string Timestamp { get; set; } = null;

        [JsonProperty("message")]
        public string Message { get; set; } = null;
    }
}
