namespace AgentModel.Model.PushPush
{
    using System;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;
    using System.Globalization;
    using System.Security.Cryptography;
    using System.Text;

    // 暫存倉庫
    public class RawWarehousing : ISyncEntity
    {
        /// <summary>
        /// Agent 端本機 RowId（最小變更建議：Agent 端本機自增，不參與 DB schema）
        /// </summary>
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public long LocalId { get; set; }
        public DateTime? SyncedAt { get; set; }

        /// <summary>
        /// 藥局店名：000320-店名
        /// </summary>
        public string PharmacyName { get; set; }
        /// <summary>
        /// [PK] 藥局醫事機構代碼
        /// </summary>
        public string InstitutionNo { get; set; }
        /// <summary>
        /// 供應商名稱：(000360-)供應商
        /// </summary>
        public string SupplierName { get; set; }
        /// <summary>        
        /// [PK] 供應商統編
        /// </summary>
        public string SupplierBizNo { get; set; }

        /// <summary>
        /// [PK] 進貨單號：(0C202601231456-)入庫單號
        /// </summary>
        public string ReceiptNo { get; set; }

        /// <summary>
        /// [PK] 項次(流水號)
        /// </summary>
        public string Seq { get; set; }

        /// <summary>
        /// 進貨性質 M1:現購、M2:寄庫、C1:合約
        /// </summary>
        public string ContractMethod { get; set; }

        /// <summary>
        /// 交易類別 1:新供、2:訂購、3:調撥、5:配賦、6:寄庫、8其他
        /// </summary>
        public string SupplyType { get; set; }
        /// <summary>
        /// 健保碼 002:自費藥品-機構自訂
        /// </summary>
        public string EdiCode { get; set; }
        /// <summary>
        /// 藥名
        /// </summary>
        public string DrugName { get; set; }
        /// <summary>
        /// 國際條碼 機構自訂院內碼用 “P” 分隔
        /// </summary>
        public string StandardCode { get; set; }
        /// <summary>
        /// 藥品類別 2:被動藥 3:麻藥 4:毒藥
        /// </summary>
        public string Category { get; set; }
        /// <summary>
        /// 藥品種類 11:西藥、13:中成藥、15:中草藥、20:醫療器材、21:醫療耗材(上線時非健保可不填)
        /// </summary>
        public string DrugKind { get; set; }
        /// <summary>
        /// 危險程度 1:高危 2:高優 (預設填1)
        /// </summary>
        public string DangerousGrade { get; set; }
        /// <summary>
        /// 數量(庫存量)1罐/箱
        /// </summary>
        public decimal PackageQty { get; set; }
        /// <summary>
        /// 數量(調劑量)個(顆:)
        /// </summary>
        public decimal SupplyQty { get; set; }
        /// <summary>
        /// 效期：可用期限
        /// </summary>
        public DateTime? SupplyDate { get; set; }
        /// <summary>
        /// 單價(庫存量)進貨單價
        /// </summary>
        public decimal SupplyUnitPrice { get; set; }
        /// <summary>
        /// 單價(調劑量)=SupplyUnitPrice/PackageQty
        /// </summary>
        public decimal SupplyTotalPrice { get; set; }
        /// <summary>
        /// 轉換旗標 可填空白,0:轉換院內碼 無須轉換, 1:轉換健保碼 需要轉換 其中欄位為非健保品不需填寫
        /// </summary>
        public string ReturnCode { get; set; }

        /// <summary>
        /// 批號
        /// </summary>
        public string LotNumber { get; set; }

        /// <summary>
        /// 有效期限(可空白)
        /// </summary>
        public DateTime? ExpirationDate { get; set; }

        /// <summary>
        /// MD5 供前端比對是否顯示錯誤
        /// </summary>
        [StringLength(32)]
        public string MD5 { get; set; }

        // 額外欄位 
        /// <summary>
        /// 疊加幾次
        /// </summary>
        public int MergeCount { get; set; }

        /// <summary>
        /// //空白/已刪除/已轉入/主檔已停供
        /// </summary>
        public ITEM_STAUTS Status { get; set; }
        /// <summary>
        /// 處理状態
        /// </summary>
        public PROCESS_STATUS ProcessStatus { get; set; }
        public PROCESS_STATUS ExpirationProcessStatus { get; set; }
        public PROCESS_STATUS RecoveryProcessStatus { get; set; }

        /// <summary>
        /// 刪除時間
        /// </summary>
        public DateTime? DeleteDate { get; set; }
        /// <summary>
        /// 簽收時間
        /// </summary>
        public DateTime? SignDate { get; set; }
        /// <summary>
        /// 實際處理時間
        /// </summary>
        public DateTime? ProcessDate { get; set; }
        /// <summary>
        /// 最後
        /// </summary>
        public DateTime UpdatedAt { get; set; } = DateTime.Now;

        /// <summary>
        /// 建立時間
        /// </summary>
        public DateTime CreationDateTime { get; set; } = DateTime.Now;


        /// <summary>
        /// Dates use yyyyMMdd and numbers use invariant culture, so the same data gives the same
        /// string on any machine locale; for example 12.5 stays "12.5", never "12,5".
        /// </summary>
        public string GetObjectValue()
        {
            var supplyDateStr = SupplyDate?.ToString("yyyyMMdd", CultureInfo.InvariantCulture) ?? "";
            var expirationStr = ExpirationDate?.ToString("yyyyMMdd", CultureInfo.InvariantCulture) ?? "";
            var packageQtyStr = PackageQty.ToString(CultureInfo.InvariantCulture);
            var supplyQtyStr = SupplyQty.ToString(CultureInfo.InvariantCulture);
            var supplyUnitPriceStr = SupplyUnitPrice.ToString(CultureInfo.InvariantCulture);
            var supplyTotalPriceStr = SupplyTotalPrice.ToString(CultureInfo.InvariantCulture);
             
            // Fields are joined with '-' with no escaping, so a '-' inside DrugName or LotNumber
            // can make two different rows produce the same string. Status, sync and timestamp
            // fields are left out and do not change the checksum.
            return
                $"{ContractMethod}-{SupplyType}-{EdiCode}-{DrugName}-{StandardCode}-" +
                $"{Category}-{DrugKind}-{DangerousGrade}-{packageQtyStr}-{supplyQtyStr}-" + 
                $"{supplyDateStr}-{supplyUnitPriceStr}-{supplyTotalPriceStr}-{ReturnCode}-" +
                $"{LotNumber}-{expirationStr}";
        }

        /// <summary>
        /// 建構成功時呼叫，使 MD5 為最新值
        /// </summary>
        public void MakeMd5Checksum()
        {
            // The digest here is used only to detect changed content.
            using var md5 = System.Security.Cryptography.MD5.Create();
            var hashBytes = md5.ComputeHash(Encoding.UTF8.GetBytes(GetObjectValue()));
            // Gives 32 lowercase hex characters, matching StringLength(32) on MD5.
            this.MD5 = BitConverter.ToString(hashBytes).Replace("-", "").ToLowerInvariant();
        }

    }



}
