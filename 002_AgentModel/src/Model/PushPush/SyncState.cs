using System.ComponentModel.DataAnnotations;

namespace AgentModel.Model.PushPush
{
    /// <summary>
    /// 단일 outbox 테이블의 PG 동기화 진행도. outbox 테이블마다 한 행씩 쌓인다.
    /// LastSyncedLocalId 가 각 outbox 테이블 내부의 PK 기반 진행 위치다 (테이블마다 PK 가 다르므로 per-table).
    /// </summary>
    public class SyncState
    {
        /// <summary>outbox 테이블 이름(예: MedicationRecord, SideEffectSearchLog). 키로 사용.</summary>
        [Key]
        [StringLength(64)]
        public string TableName { get; set; }

        /// <summary>동기화 완료된 가장 큰 PK 값. 다음 사이클은 이 값보다 큰 행부터 읽는다.</summary>
        public long LastSyncedLocalId { get; set; } = 0;

        /// <summary>동기화 성공 시각 (UTC).</summary>
        public System.DateTime? LastSuccessDateTime { get; set; }

        /// <summary>마지막 시도 시각 (UTC).</summary>
        public System.DateTime? LastAttemptDateTime { get; set; }

        /// <summary>연속 실패 횟수. 성공하면 0으로 리셋.</summary>
        public int ConsecutiveFailureCount { get; set; } = 0;

        /// <summary>마지막 실패 사유(진단용).</summary>
        public string LastError { get; set; }
    }
}
