using AgentModel.Model.PushPush;

namespace Repository.Interfaces
{
    /// <summary>
    /// 수집·전송 동의를 PushPush(SQLite) 로컬에 저장·조회한다.
    /// </summary>
    public interface IDataConsentRepository
    {
        /// <summary>
        /// When consentType is omitted it defaults to "CollectTransfer", and every member here
        /// shares that default.
        /// </summary>
        DataConsent Get(string institutionNo, string consentType = "CollectTransfer");
        DataConsent GetCurrent(string consentType = "CollectTransfer");
        bool IsAgreed(string institutionNo, string consentType = "CollectTransfer");
        DataConsent Agree(string institutionNo, string termsVersion, string agreedBy,
                          string consentType = "CollectTransfer");
        /// <summary>
        /// Revoking only changes the consent state. Collected data stays until PurgeCollectedData
        /// is called.
        /// </summary>
        DataConsent Revoke(string institutionNo, string consentType = "CollectTransfer");

        /// <summary>
        /// 동의 철회 시 이미 수집·정규화해 둔 데이터(원본/가공 테이블)를 제거한다.
        /// 동의 없는 데이터를 백엔드로 전송하는 것을 차단하기 위한 정리 동작이다.
        /// </summary>
        int PurgeCollectedData(string institutionNo);
    }
}
