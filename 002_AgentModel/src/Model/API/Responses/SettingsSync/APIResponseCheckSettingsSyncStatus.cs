/*
 * Sync status reply. syncStatus arrives as an int, and SyncStatus is true only when it equals 1,
 * so 0 or 2 both read as false.
 */
using Newtonsoft.Json;

namespace AgentModel.Model.API.Responses.SettingsSync
{
    public class APIResponseCheckSettingsSyncStatus
    {
        [JsonProperty("deviceId")]
        public string DeviceId { get; set; }

        [JsonProperty("ralvitraUserId")]
        public string RalvitraUserId { get; set; }

        [JsonProperty("syncStatus")]
        public int SyncStatusValue { get; set; }
        
        // 호환성을 위한 bool 프로퍼티 (읽기 전용)
        [JsonIgnore]
        public bool SyncStatus => SyncStatusValue == 1;

        [JsonProperty("uuid")]
        public string UUID { get; set; }
    }
}
