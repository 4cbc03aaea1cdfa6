using System.Collections.Generic;

namespace HiraClient.Models
{
    /// <summary>로그인에 쓰는 인증서 — 파일 내용은 Base64, 형식은 <see cref="HiraCertTypes"/>.</summary>
    public class HiraCertificateMaterial
    {
        public string CertType { get; set; }
        /// <summary>인증서 파일(der 또는 pfx) 내용의 Base64.</summary>
        public string CertFile { get; set; }
        /// <summary>개인키 파일(key) 내용의 Base64. pfx면 null.</summary>
        public string KeyFile { get; set; }
        public string Password { get; set; }
    }

    /// <summary>조회 결과의 FailureCode 중 따로 다루는 값.</summary>
    public static class HiraFailureCodes
    {
        /// <summary>서버에 닿지 못했거나 응답을 해석하지 못함.</summary>
        public const string Unavailable = "HIRA-UNAVAILABLE";
        /// <summary>인증서·개인키를 읽지 못함(비밀번호 오류 포함) — 로그인 요청 전에 거절.</summary>
        public const string Certificate = "HIRA-CERT";
        /// <summary>포털의 조회 한도 초과(계정 제한).</summary>
        public const string AccountLimited = "-300";

        public static bool IsAccountLimited(string code) => code == AccountLimited;
    }

    /// <summary>심사진행과정 조회(접수년월 1개월) 결과.</summary>
    public class HiraClaimProgressResult
    {
        public bool IsSuccess { get; set; }
        public string FailureCode { get; set; }
        public string Message { get; set; }
        public List<HiraClaimProgressRow> Rows { get; set; } = new List<HiraClaimProgressRow>();
    }

    /// <summary>심사진행과정 1행 — 접수번호+명세서일련번호+심사회차가 한 차수.</summary>
    public class HiraClaimProgressRow
    {
        public string ReceiptNo { get; set; }
        public string BillSeqNo { get; set; }
        public string ReviewRound { get; set; }
        public string ClaimNo { get; set; }
        public string ReceiptDate { get; set; }
        public string TreatMonth { get; set; }
        public string ClaimType { get; set; }
        public string ClaimUnitCode { get; set; }
        public string InsurerCode { get; set; }
        public string TreatFormType { get; set; }
        public string TreatFieldCode { get; set; }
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

    /// <summary>
    /// 미청구 안내·반송·불능 조회 결과. 부분 실패는 Errors에 "미청구"/"반송"/"불능"으로 시작하는 줄로 남고,
    /// 세 조회가 모두 실패하면 Errors 없이 IsSuccess=false다.
    /// </summary>
    public class HiraUnclaimedResult
    {
        public bool IsSuccess { get; set; }
        public string FailureCode { get; set; }
        public string Message { get; set; }
        public string BranchCode { get; set; }
        public string FromMonth { get; set; }
        public string ToMonth { get; set; }
        public List<string> UnclaimedNotes { get; set; } = new List<string>();
        public List<HiraReturnedClaimRow> Returned { get; set; } = new List<HiraReturnedClaimRow>();
        public List<HiraUnpayableClaimRow> Unpayable { get; set; } = new List<HiraUnpayableClaimRow>();
        public List<string> Errors { get; set; } = new List<string>();
    }

    public class HiraReturnedClaimRow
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

    public class HiraUnpayableClaimRow
    {
        public string InsurerCode { get; set; }
        public string ReceiptNo { get; set; }
        public string StatementSeq { get; set; }
        public decimal TotalAmount { get; set; }
        public string ReasonCode { get; set; }
        public string Reason { get; set; }
    }

    /// <summary>입고내역 조회 기간(yyyyMMdd).</summary>
    public class HiraReceiptRequest
    {
        public string StartDate { get; set; }
        public string EndDate { get; set; }
    }

    public class HiraReceiptResult
    {
        public bool IsSuccess { get; set; }
        public string FailureCode { get; set; }
        public string Message { get; set; }
        public List<HiraReceiptDetail> Details { get; set; } = new List<HiraReceiptDetail>();
    }

    /// <summary>입고내역 1행 — 속성 이름이 응답 Dataset의 컬럼 이름이다.</summary>
    public class HiraReceiptDetail
    {
        public string SplyNm { get; set; }
        public string SplyRegNo { get; set; }
        public string MsupRcvNo { get; set; }
        public string MsupMsfrSno { get; set; }
        public string MsupCtrtMthCd { get; set; }
        public string SplyTpCd { get; set; }
        public string CrtrPrdCd3 { get; set; }
        public string MsupStdNm { get; set; }
        public string MsupStdCd { get; set; }
        public string SpcGnlDtlTpCdNm { get; set; }
        public string MsupPackInTotQty { get; set; }
        public string MsupSplyQty { get; set; }
        public string SplyDd { get; set; }
        public string MsupSplyUnprc { get; set; }
        public string MsupSplyAmt { get; set; }
        public string MsupRetnCmpsCd { get; set; }
        public string MsupMnfNo { get; set; }
        public string MaxDstbDd { get; set; }
    }
}
