using System;

namespace Repository.Interfaces
{
    /// <summary>백엔드 조회용 인증서 메타데이터 — 비밀(비밀번호)은 절대 포함하지 않는다.</summary>
    public class CertificateMeta
    {
        /// <summary>
        /// Holds only non-secret fields, which GetMeta copies from LocalCertificate.
        /// </summary>
        public string InstitutionNo { get; set; }
        public string CertName { get; set; }
        public DateTime? ExpDate { get; set; }
        public DateTime? LastSyncDate { get; set; }
    }
}
