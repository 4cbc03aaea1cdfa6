/*
 * Maps rows of the PrintRequestSyncLogs table: one request's JSON, a status, an optional error
 * reason, a receive time that defaults to UTC construction time, and a nullable sync time.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using AgentModel.Model.Enums;

namespace AgentModel.Model.AppDatabase
{
    [Table("PrintRequestSyncLogs")]
    public class PrintRequestSyncLog
    {

        /// <summary>
        /// The local key, kept apart from the nullable RequestId.
        /// </summary>
        [Key]
        public int Id { get; set; }

        // 서버가 부여한 요청 ID
        public long? RequestId { get; set; }

        /// <summary>
        /// 처방조제내역 Json데이터
        /// </summary>
        public string RequestJson { get; set; }
        public PrintRequestSyncLogStatus Status { get; set; }
        public string ErrorReason { get; set; }
        /// <summary>
        /// 수신날짜
        /// </summary>
        public DateTime ReceivedDate { get; set; } = DateTime.UtcNow;
        /// <summary>
        /// 처리(Sync)완료날짜
        /// </summary>
        public DateTime? SyncedDate { get; set; }

    }

}
