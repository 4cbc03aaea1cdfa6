/*
 * Request body identifying the device and user, as deviceId and ralvitraUserId, for a sync status
 * query.
 */
using Newtonsoft.Json;

namespace AgentModel.Model.API.Requests.SettingsSync
{
    public class APIRequestCheckSettingsSyncStatus
    {
        [JsonProperty("deviceId")]
        public string DeviceId { get; set; }

        [JsonProperty("ralvitraUserId")]
        public string RalvitraUserId { get; set; }
    }
}
