/*
 * Reply to a sync status update in one flat shape. It carries either the updated record (uuid,
 * device, user and status) or the error fields code, message, target, details and innererror.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace AgentModel.Model.API.Responses.SettingsSync
{
    public class APIResponseUpdateSyncStatus
    {
        [JsonProperty("uuid")]
        public string Uuid { get; set; }

        [JsonProperty("deviceId")]
        public string DeviceId { get; set; }

        [JsonProperty("ralvitraUserId")]
        public string RalvitraUserId { get; set; }

        /// <summary>
        /// Nullable, so an absent syncStatus stays null and SyncStatus reads false, because null ==
        /// 1 is false.
        /// </summary>
        [JsonProperty("syncStatus")]
        public int? SyncStatusValue { get; set; }
        
        // 호환성을 위한 bool 프로퍼티 (읽기 전용)
        [JsonIgnore]
        public bool SyncStatus => SyncStatusValue == 1;

        // 에러 처리를 위한 속성들
        [JsonProperty("code")]
        public string Code { get; set; }

        [JsonProperty("message")]
        public string Message { get; set; }

        [JsonProperty("target")]
        public string Target { get; set; }

        /// <summary>
        /// Each detail holds its own code, message and target.
        /// </summary>
        [JsonProperty("details")]
        public List<APIResponseUpdateSyncStatusDetail> Details { get; set; }

        [JsonProperty("innererror")]
        public APIResponseUpdateSyncStatusInnerError InnerError { get; set; }
    }

    public class APIResponseUpdateSyncStatusDetail
    {
        [JsonProperty("code")]
        public string Code { get; set; }

        [JsonProperty("message")]
        public string Message { get; set; }

        [JsonProperty("target")]
        public string Target { get; set; }
    }

    public class APIResponseUpdateSyncStatusInnerError
    {
        [JsonProperty("code")]
        public string Code { get; set; }

        [JsonProperty("innererror")]
        public string InnerError { get; set; }
    }
}
