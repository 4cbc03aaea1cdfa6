namespace AgentModel.Model.PushPush
{
    using System;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;

    /// <summary>
    /// One row per institution: OnModelCreating puts a unique index on InstitutionNo, so saving a
    /// second certificate for the same institution fails instead of adding a row.
    /// </summary>
    public class LocalCertificate
    {
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public int Id { get; set; }
        /// <summary>
        /// 对应 [10] 약局개방자 + [20] 약局ID
        /// 診所院所密碼 + 醫事機構代碼(DB : 網站少了70部分)
        /// </summary>
        [Required, StringLength(20)]
        public string InstitutionNo { get; set; }
        /// <summary>
        /// 對應 [0] 統一編號
        /// </summary>
        [StringLength(20)]
        public string BizNo { get; set; }
        /// <summary>
        /// 對應 [30] 憑證별稱
        /// </summary>
        public string CertName { get; set; }
        /// <summary>
        /// 對應 [50] 있效期限
        /// </summary> 
        public DateTime? ExpDate { get; set; }
        /// <summary>
        /// 對應 [55] 開機方式
        /// </summary>
        [Required, StringLength(10)]
        public string CertType { get; set; }
        /// <summary>
        /// 對應 [60] 憑證正因文件
        /// </summary>
        [Required]
        public string CertFile { get; set; }
        /// <summary>
        /// 對應 [80] 개방자私賀비夠
        /// </summary>
        public string KeyFile { get; set; }
        /// <summary>
        /// 對應 [10] 개방자Mima
        /// </summary>
        public string ProtectedPassword { get; set; }
        /// <summary>
        /// 上次向 PushPush 雲端同步的時間（自動管理）
        /// </summary>
        public DateTime? LastSyncDate { get; set; }
        /// <summary>
        /// 對接來源系統時使用（自動管理）
        /// </summary>
        public DateTime? ModificationDateTime { get; set; }
        /// <summary>
        /// Set from local time when the object is constructed, so rows read back from the database
        /// keep their stored value rather than the read time.
        /// </summary>
        public DateTime CreationDateTime { get; set; } = DateTime.Now;

    }
}
