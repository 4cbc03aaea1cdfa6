using System;
using System.Collections.Generic;

namespace PushQuery.Models
{
    public class ResPushDrugPriceList
    {
        public List<ResPushDrugPriceItem> Items { get; set; } = new List<ResPushDrugPriceItem>();
        public int TotalCount { get; set; }
        public int UnprocessedCount { get; set; }
        public int UpcomingCount { get; set; }
    }

    /// <summary>약가 변동 한 건과 그 변동 전 약가로 들어온 입고 건수.</summary>
    public class ResPushDrugPriceItem
    {
        public string EdiCode { get; set; }
        public string DrugName { get; set; }
        public string StandardCode { get; set; }
        public decimal? BeforePrice { get; set; }
        public decimal AfterPrice { get; set; }
        public DateTime AppliedDate { get; set; }
        public string BenefitType { get; set; }
        public decimal PriceDiff { get; set; }
        public bool IsPriceCut { get; set; }
        public bool IsUpcoming { get; set; }
        public int? DaysUntilApplied { get; set; }
        public int WarehousingCount { get; set; }
        public int PostAppliedCount { get; set; }
        public DateTime? LastSupplyDate { get; set; }
        public bool IsProcessed { get; set; }
    }

    /// <summary>보유 입고건이 회수 공표에 걸린 방식.</summary>
    public enum PushRecallMatchType
    {
        LotMatch = 0,
        ProductAll = 1,
        LotDiffer = 2,
        RiskGrade = 3
    }

    public class ResPushRecallList
    {
        public List<ResPushRecallItem> Items { get; set; } = new List<ResPushRecallItem>();
        public int TotalCount { get; set; }
        public int UnprocessedCount { get; set; }
        public int RecallNoticeCount { get; set; }
        public string LatestRecallCommandDate { get; set; }
    }

    public class ResPushRecallItem
    {
        public long Id { get; set; }
        public string DrugName { get; set; }
        public string EdiCode { get; set; }
        public string StandardCode { get; set; }
        public string LotNumber { get; set; }
        public string SupplierName { get; set; }
        public decimal SupplyQty { get; set; }
        public DateTime? SupplyDate { get; set; }
        public DateTime? ExpirationDate { get; set; }
        public string RecallProductName { get; set; }
        public string RecallLotNumber { get; set; }
        public string RecallCommandDate { get; set; }
        public string RecallReason { get; set; }
        public string RecallCompanyName { get; set; }
        public string DangerousGrade { get; set; }
        public PushRecallMatchType MatchType { get; set; }
        public bool IsProcessed { get; set; }
    }
}
