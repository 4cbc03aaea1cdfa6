/*
 * Request body whose bool SyncStatus is sent as syncStatus 1 or 0. Reading sets true only for 1,
 * so 2 gives false.
 */
using Newtonsoft.Json;

namespace AgentModel.Model.API.Requests.SettingsSync
{
    // Update Sync Status 관련 모델들
    public class APIRequestUpdateSyncStatus
    {
        [JsonProperty("uuid")]
        public string Uuid { get; set; }

        [JsonProperty("syncStatus")]
        public int SyncStatusValue 
        { 
            get => SyncStatus ? 1 : 0;
            set => SyncStatus = value == 1;
        }
        
        // 내부적으로 사용할 bool 프로퍼티
        [JsonIgnore]
        public bool SyncStatus { get; set; }
    }
}
