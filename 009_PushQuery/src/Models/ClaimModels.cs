using System;
using System.Collections.Generic;

namespace PushQuery.Models
{
    /// <summary>청구 진행현황. Source 는 "saved"(보관분).</summary>
    public class ResPushClaimProgress
    {
        public string InstitutionNo { get; set; }
        public string BranchCode { get; set; }
        public string FromMonth { get; set; }
        public string ToMonth { get; set; }
        public List<ResPushClaimProgressItem> Items { get; set; } = new List<ResPushClaimProgressItem>();
        public int TotalCount { get; set; }
        public DateTime QueriedAt { get; set; }
        public string Source { get; set; }
    }

    public class ResPushClaimProgressItem
    {
        public string ReceiptNo { get; set; }
        public string ClaimNo { get; set; }
        public string ReceiptDate { get; set; }
        public string TreatMonth { get; set; }
        public string ClaimType { get; set; }
        public string BillSeqNo { get; set; }
        public string ClaimUnitCode { get; set; }
        public string InsurerCode { get; set; }
        public string TreatFormType { get; set; }
        public string TreatFieldCode { get; set; }
        public string ReviewRound { get; set; }
        public string Status { get; set; }
        public string ReturnType { get; set; }
        public string ReturnDate { get; set; }
        public string NotifiedDate { get; set; }
        public string PaidDate { get; set; }
        public string MediaCode { get; set; }
        public int ClaimCount { get; set; }
        public int UnpayableCount { get; set; }
        public int AnalysisReviewCount { get; set; }
        public decimal ClaimAmount { get; set; }
        public decimal VeteransClaimAmount { get; set; }
        public decimal TotalAmount { get; set; }
    }

    /// <summary>미청구 안내·반송·불능.</summary>
    public class ResPushUnclaimed
    {
        public string InstitutionNo { get; set; }
        public string BranchCode { get; set; }
        public string FromMonth { get; set; }
        public string ToMonth { get; set; }
        public string UnpayableFromMonth { get; set; }
        public List<string> UnclaimedNotes { get; set; } = new List<string>();
        public List<ResPushReturnedClaim> Returned { get; set; } = new List<ResPushReturnedClaim>();
        public List<ResPushUnpayableClaim> Unpayable { get; set; } = new List<ResPushUnpayableClaim>();
        public List<string> Errors { get; set; } = new List<string>();
        public DateTime QueriedAt { get; set; }
        public string Source { get; set; }
    }

    public class ResPushReturnedClaim
    {
        public string ReceiptNo { get; set; }
        public string ReceiptDate { get; set; }
        public string InsurerCode { get; set; }
        public string TreatMonth { get; set; }
        public string ClaimUnitCode { get; set; }
        public int ClaimCount { get; set; }
        public decimal TotalAmount { get; set; }
        public string ReasonCode { get; set; }
        public string Reason { get; set; }
    }

    public class ResPushUnpayableClaim
    {
        public string InsurerCode { get; set; }
        public string ReceiptNo { get; set; }
        public string StatementSeq { get; set; }
        public decimal TotalAmount { get; set; }
        public string ReasonCode { get; set; }
        public string Reason { get; set; }
    }
}
