using System;
using System.Collections.Generic;

namespace PushQuery.Models
{
    /// <summary>입고 목록 화면의 필터·정렬·페이지 조건. 날짜는 yyyyMMdd.</summary>
    public class WarehousingListQuery
    {
        public string FromDate { get; set; }
        public string ToDate { get; set; }
        public string CompanyNm { get; set; }
        public string SupplierName { get; set; }
        public string SupplierBizNo { get; set; }
        public string Keyword { get; set; }
        public string SupplyType { get; set; }
        public int Page { get; set; }
        public int PageSize { get; set; }
        public string SortBy { get; set; }
        public string SortDir { get; set; }
    }

    public class ResPushList
    {
        public List<ResPushItem> Items { get; set; } = new List<ResPushItem>();
        public int TotalCount { get; set; }
        public int Page { get; set; }
        public int PageSize { get; set; }
    }

    public class ResPushItem
    {
        public long Id { get; set; }
        public string SupplierName { get; set; }
        public string SupplierBizNo { get; set; }
        public string ReceiptNo { get; set; }
        public string Seq { get; set; }
        public string ContractMethod { get; set; }
        public string SupplyType { get; set; }
        public string EdiCode { get; set; }
        public string DrugName { get; set; }
        public string StandardCode { get; set; }
        public string Category { get; set; }
        public string DrugKind { get; set; }
        public string DangerousGrade { get; set; }
        public decimal PackageQty { get; set; }
        public decimal SupplyQty { get; set; }
        public DateTime? SupplyDate { get; set; }
        public decimal SupplyUnitPrice { get; set; }
        public decimal SupplyTotalPrice { get; set; }
        public string ReturnCode { get; set; }
        public string LotNumber { get; set; }
        public DateTime? ExpirationDate { get; set; }
    }

    /// <summary>업체별(GroupKey=업체명) 또는 날짜별(GroupKey=yyyy-MM-dd) 집계 한 줄.</summary>
    public class ResPushSummaryRow
    {
        public string GroupKey { get; set; }
        public string SupplierBizNo { get; set; }
        public int ItemCount { get; set; }
        public decimal TotalSupplyQty { get; set; }
        public decimal TotalSupplyPrice { get; set; }
    }

    /// <summary>유효기간 구간. 화면은 숫자(bucket=0~6)로 고른다.</summary>
    public enum PushExpirationBucket
    {
        Over = 0,
        Today = 1,
        Month1 = 2,
        Month3 = 3,
        Month6 = 4,
        Year1 = 5,
        Over1Year = 6
    }

    public class ResPushExpirationList
    {
        public List<ResPushExpirationItem> Items { get; set; } = new List<ResPushExpirationItem>();
        public int TotalCount { get; set; }
        public List<ResPushExpirationBucketCount> BucketCounts { get; set; } = new List<ResPushExpirationBucketCount>();
    }

    public class ResPushExpirationItem
    {
        public long Id { get; set; }
        public string DrugName { get; set; }
        public string StandardCode { get; set; }
        public string EdiCode { get; set; }
        public string LotNumber { get; set; }
        public string SupplierName { get; set; }
        public string SupplierBizNo { get; set; }
        public decimal SupplyQty { get; set; }
        public decimal SupplyUnitPrice { get; set; }
        public DateTime? SupplyDate { get; set; }
        public DateTime? ExpirationDate { get; set; }
        public int DaysLeft { get; set; }
        public PushExpirationBucket Bucket { get; set; }
    }

    public class ResPushExpirationBucketCount
    {
        public PushExpirationBucket Bucket { get; set; }
        public string BucketName { get; set; }
        public int Count { get; set; }
    }
}
