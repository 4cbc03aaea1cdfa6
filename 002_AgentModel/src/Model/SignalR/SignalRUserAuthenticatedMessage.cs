/*
 * Newtonsoft.Json binding for a user-authenticated message; the four camelCase keys map to string
 * properties that stay null when the payload omits them.
 */
using Newtonsoft.Json;

namespace AgentModel.Model.SignalR
{
    public class SignalRUserAuthenticatedMessage
    {
        [JsonProperty("userId")]
        public string UserId { get; set; } = null;
        [JsonProperty("email")]
        public string Email { get; set; } = null;
        [JsonProperty("displayName")]
        public string DisplayName { get; set; } = null;
        [JsonProperty("connectionId")]
        public string ConnectionId { get; set; } = null;
    }
}
