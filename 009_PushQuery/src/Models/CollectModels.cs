using System;
using AgentModel.Model.PushPush;

namespace PushQuery.Models
{
    /// <summary>수동 수집 요청. 날짜는 yyyyMMdd, 비우면 기본 구간.</summary>
    public class ReqPushCollect
    {
        public string StartDate { get; set; }
        public string EndDate { get; set; }
    }

    public class ResPushCollectResult
    {
        public string InstitutionNo { get; set; }
        public string FromDate { get; set; }
        public string ToDate { get; set; }
        public int FetchedCount { get; set; }
        public int AppliedCount { get; set; }
        public int ChunkCount { get; set; }
        public bool IsSuccess { get; set; }
        public string Message { get; set; }
        public ResPushClaimCollectResult Claim { get; set; }
    }

    public class ResPushClaimCollectResult
    {
        public string FromMonth { get; set; }
        public string ToMonth { get; set; }
        public int ProgressCount { get; set; }
        public int ProgressInserted { get; set; }
        public int ProgressUpdated { get; set; }
        public int ReturnedCount { get; set; }
        public int UnpayableCount { get; set; }
        public int NoteCount { get; set; }
        public bool IsSuccess { get; set; }
        public string FailureCode { get; set; }
        public string Message { get; set; }
    }

    /// <summary>수집 스케줄 등록·수정 본문. CollectTime 은 HH:mm 또는 HH:mm:ss.</summary>
    public class ReqPushCollectSchedule
    {
        public bool IsAutoCollect { get; set; }
        public REPEAT_TYPE? RepeatType { get; set; }
        public REPEAT_DAY_OF_WEEK? RepeatDayOfWeek { get; set; }
        public int? RepeatDayOfMonth { get; set; }
        public string CollectTime { get; set; }
    }

    public class ResPushCollectSchedule
    {
        public long ScheduleId { get; set; }
        public string InstitutionNo { get; set; }
        public bool IsAutoCollect { get; set; }
        public REPEAT_TYPE RepeatType { get; set; }
        public REPEAT_DAY_OF_WEEK RepeatDayOfWeek { get; set; }
        public int RepeatDayOfMonth { get; set; }
        public string CollectTime { get; set; }
        public string RepeatDescription { get; set; }
        public DateTime? LastRunAt { get; set; }
        public DateTime? LastSuccessAt { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime? UpdatedAt { get; set; }
    }
}
