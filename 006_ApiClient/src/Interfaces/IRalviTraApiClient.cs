using AgentModel.Model;
using AgentModel.Model.API.Requests.Auth;
using AgentModel.Model.API.Responses.Auth;
using AgentModel.Model.API.Responses.Dashboard;
using AgentModel.Model.API.Responses.DrugInfo;
using AgentModel.Model.API.Responses.License;
using AgentModel.Model.API.Responses.PrintLog;
using AgentModel.Model.API.Responses.SettingsSync;
using AgentModel.Model.API.Responses.Update;
using AgentModel.Model.API.Responses.User;
using AgentModel.Model.WebView2Message.vo;
using Newtonsoft.Json;
using NLog;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Method = RestSharp.Method;

namespace APIClient.Interfaces
{
    public interface IRalviTraApiClient
    {
        /// <summary>
        /// 사용자 로그인
        /// </summary>
        Task<APIResponseAuthSignin> SignInAsync(string username, string password);

        /// <summary>
        /// V1 통합 로그인
        /// </summary>
        Task<APIResponseAuthSignin> MigrationSignInAsync(string agentV1Token);

        /// <summary>
        /// Access Token 갱신
        /// </summary>
        Task<APIResponseAuthSignin> RefreshTokenAsync();

        /// <summary>
        /// 라이선스 발급
        /// </summary>
        Task<APIResponseLicense> IssueLicenseAsync(string deviceId);

        /// <summary>
        /// 라이선스 갱신
        /// </summary>
        Task<APIResponseLicense> RefreshLicenseAsync(string deviceId, string licenseToken);

        /// <summary>
        /// 의약품 DB 업데이트
        /// </summary>
        Task<APIResponseUpdateDbDrug> UpdateDrugDatabaseAsync();

        /// <summary>
        /// 사용자 정보 조회
        /// </summary>
        Task<APIResponseQueryUserInfo> QueryUserInfoAsync(bool needHealthCheck = true);

        /// <summary>
        /// 대시보드 조회 
        /// </summary>
        Task<APIResponseDashboard> QueryDashboardAsync(bool needHealthCheck = false);

        /// <summary>
        /// 사용자 로고 이미지 조회
        /// </summary>
        Task<byte[]> QueryUserLogoImageAsync(bool needHealthCheck = true);

        /// <summary>
        /// 사용자 도장 이미지 조회
        /// </summary>
        Task<byte[]> QueryUserStampImageAsync(bool needHealthCheck = true);

        /// <summary>
        /// 개인 의약품 DB 유무 확인
        /// </summary>
        Task<APIResponseCheckPersonalDb> CheckPersonalDbAsync();

        /// <summary>
        /// 개인 의약품 DB 다운로드
        /// </summary>
        Task<byte[]> DownloadPersonalDbAsync();

        /// <summary>
        /// Takes a device id and returns the token result as a raw string rather than a typed
        /// response.
        /// </summary>
        Task<string> AuthRalviTraTokensAsync(string deviceId);

        /// <summary>
        /// 의약품 이미지 조회
        /// </summary>
        Task<APIResponseDrugInfoBlobImage> GetDrugInfoBlobImageAsync(string productCode, string etag = "",bool needHealthCheck = true);

        /// <summary>
        /// EDI 코드로 의약품 이미지 조회
        /// </summary>
        Task<APIResponseDrugInfoBlobImage> GetDrugInfoBlobImageByEdiCodeAsync(string productCode, string bizNo, string ediCode, string eTag = "", bool needHealthCheck = true, bool disableLog = false);

        /// <summary>
        /// 서버 연결 확인
        /// </summary>
        Task<bool> HealthCheck();

        //기기 등록
        Task<APIResponseDeviceRegistration> DeviceRegistrationAsync(APIRequestDeviceRegistration request);

        /// <summary>
        /// 기기 버전 수정
        /// </summary>
        Task<APIResponseDeviceReleaseVersion> UpdateDeviceReleaseVersionAsync(APIRequestDeviceReleaseVersion request);

        /// <summary>
        /// 설정 동기화 상태 확인
        /// </summary>
        Task<APIResponseCheckSettingsSyncStatus> CheckSettingsSyncStatusAsync(string deviceId, string username);
        /// <summary>
        /// Marks the settings sync identified by the uuid as updated on the server.
        /// </summary>
        Task<APIResponseUpdateSyncStatus> UpdateSyncStatusAsync(string uuid);
        /// <summary>
        /// Returns the print options as an object; the Json variant below returns the same options
        /// as raw text.
        /// </summary>
        Task<PrintOptions> PullPrintOptionsAsync(bool needHealthCheck = true);
        Task<string> PullPrintOptionsJsonAsync(bool needHealthCheck = true);
        /// <summary>
        /// A null lastSyncTime requests changes without a starting time; entityTypes selects which
        /// kinds of records are returned for the business number.
        /// </summary>
        Task<List<APIResponseGetDrugDbDeltaChanges>> GetDrugDbDeltaChangesAsync(List<string> entityTypes, string bizNo, DateTime? lastSyncTime = null, bool needHealthCheck = true);

        /// <summary>
        /// 출력 로그 동기화
        /// </summary>
        Task<APIResponsePrintLog> SyncPrintLogAsync(PrintRequestSync printRequestSync);
        
        /// <summary>
        /// 출력 로그 배치 동기화
        /// </summary>
        Task<APIResponsePrintLogBatch> SyncPrintLogBatchAsync(List<PrintRequestSync> printRequestSyncs);
    }

  

}
