using AgentModel.Model.PushPush;
using System;

namespace Repository.Interfaces
{
    /// <summary>
    /// 인증서 로컬 저장소 조회 계약. 비밀번호는 보호 처리된 채 관리한다.
    /// </summary>
    public interface ILocalCertificateRepository
    {
        LocalCertificate Get(string institutionNo);
        LocalCertificate GetCurrent();
        /// <summary>
        /// The plain password is protected before it is stored. A certificate without an
        /// InstitutionNo is rejected.
        /// </summary>
        void Save(LocalCertificate certificate, string plainPassword);
        string GetPassword(string institutionNo);
        void Delete(string institutionNo);
        /// <summary>
        /// Has no effect when no certificate exists for the given number.
        /// </summary>
        void MarkCollected(string institutionNo, DateTime collectedAt);
        CertificateMeta GetMeta(string institutionNo);
    }
}
