/*
 * Wraps each RalviTra server endpoint in an async method: it builds a request object, sends it
 * through the injected IApiExecutor to an endpoint path taken from ApiConfiguration, and usually
 * unwraps the Data field of the ApiResponse envelope. IUserSettingProvider is the shared state
 * between calls. Sign-in, refresh and token authentication write tokens into it, and the logo and
 * stamp lookups keep an ETag and a base64 copy there so that later requests can be conditional or
 * fall back to the cache. The drug image methods never throw; they report failures through a
 * Reason string instead. HealthCheck bypasses ExecuteAsync and sends a raw RestRequest through the
 * executor's client.
 */
using AgentModel.Common;
using AgentModel.Interfaces;
using AgentModel.Model;
using AgentModel.Model.API;
using AgentModel.Model.API.Requests.Auth;
using AgentModel.Model.API.Requests.License;
using AgentModel.Model.API.Requests.PrintLog;
using AgentModel.Model.API.Requests.SettingsSync;
using AgentModel.Model.API.Requests.User;
using AgentModel.Model.API.Responses;
using AgentModel.Model.API.Responses.Auth;
using AgentModel.Model.API.Responses.Dashboard;
using AgentModel.Model.API.Responses.DrugInfo;
using AgentModel.Model.API.Responses.Errors;
using AgentModel.Model.API.Responses.License;
using AgentModel.Model.API.Responses.PrintLog;
using AgentModel.Model.API.Responses.SettingsSync;
using AgentModel.Model.API.Responses.Update;
using AgentModel.Model.API.Responses.User;
using AgentModel.Model.WebView2Message.vo;
using APIClient.Interfaces;
using NLog;
using RestSharp;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Utils;

namespace APIClient
{
    /// <summary>
    /// RalviTra 서버와 통신하는 HTTP 클라이언트입니다.
    /// - 인증, 라이선스, 약품 DB 업데이트, 이미지 조회 등 RalviTra API 호출 기능 제공
    /// </summary>
    public class RalviTraApiClient : IRalviTraApiClient
    {
        /// <summary>
        /// Supplies every endpoint path, the timeout used by HealthCheck and the IgnoreSslErrors
        /// switch read once in the constructor.
        /// </summary>
        private readonly ApiConfiguration _config;
        private readonly NLog.ILogger _logger;
        /// <summary>
        /// Persistent store for access, refresh and authentication tokens, and for the ETag and
        /// base64 caches of the logo and stamp images; several methods both read and write it.
        /// </summary>
        private readonly IUserSettingProvider _userSettingProvider;
        /// <summary>
        /// Performs the HTTP calls; every method except HealthCheck goes through its ExecuteAsync,
        /// passing endpoint, method, optional body, optional headers and the needHealthCheck flag
        /// in that order.
        /// </summary>
        private readonly IApiExecutor _apiExecutor;
        /// <summary>
        /// HTTP 클라이언트 초기화 (SSL 검증 예외 처리 포함)
        /// </summary>
        /// <param name="config">API 설정</param>
        /// <param name="logger">로거 인스턴스</param>
        /// <param name="userSettingProvider">사용자 설정 제공자</param>
        /// <param name="apiExecutor">API 실행기</param>
        public RalviTraApiClient(ApiConfiguration config, ILogger logger, IUserSettingProvider userSettingProvider, IApiExecutor apiExecutor)
        {
            _userSettingProvider = userSettingProvider ?? throw new ArgumentNullException(nameof(userSettingProvider));
            _config = config ?? throw new ArgumentNullException(nameof(config));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            // Unlike the other three dependencies, apiExecutor is stored without an
            // ArgumentNullException guard.
            _apiExecutor = apiExecutor;

            // ServicePointManager is a process-wide static, so the callback installed here applies
            // to every connection that consults it, not only this client's, and it stays installed
            // after this instance is gone.
            if (_config.IgnoreSslErrors)
            {
                // The lambda ignores sender, certificate, chain and sslPolicyErrors and returns
                // true, so every server certificate is accepted.
                ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, sslPolicyErrors) => true;
            }
        }

        #region Auth

        /// <summary>
        /// 서버에 로그인 요청을 보내고 응답을 반환합니다.
        /// </summary>
        public async Task<APIResponseAuthSignin> SignInAsync(string username, string password)
        {
            var request = new APIRequestAuthSignin { UserId = username, Password = password };

            var response = await _apiExecutor.ExecuteAsync<ApiResponse<APIResponseAuthSignin>>(_config.AuthSigninEndpoint, Method.Post, request);

            // Each token is stored only when the server returned a non-empty value, so a response
            // that lacks one leaves the previously stored token in place rather than clearing it.
            if (!string.IsNullOrEmpty(response?.Data?.AccessToken))
            {
                _userSettingProvider.SetAccessToken(response.Data.AccessToken);
            }
            if (!string.IsNullOrEmpty(response?.Data?.RefreshToken))
            {
                _userSettingProvider.SetRefreshToken(response.Data.RefreshToken);
            }

            // The sign-in data is returned whether or not any token was stored; callers get the
            // full payload to inspect.
            return response.Data;
        }

        /// <summary>
        /// 마이그레이션 토큰을 이용해 서버에 로그인 요청을 보냅니다.
        /// </summary>
        public async Task<APIResponseAuthSignin> MigrationSignInAsync(string agentV1Token)
        {
            // The same token-storing steps as SignInAsync follow, so a successful migration
            // sign-in leaves the provider in the same state as a normal one.
            var request = new APIRequestAuthMigrationSignin { AgentV1Token = agentV1Token };

            var response = await _apiExecutor.ExecuteAsync<ApiResponse<APIResponseAuthSignin>>(_config.AuthMigrationSigninEndpoint, Method.Post, request);

            if (!string.IsNullOrEmpty(response?.Data?.AccessToken))
            {
                _userSettingProvider.SetAccessToken(response.Data.AccessToken);
            }
            if (!string.IsNullOrEmpty(response?.Data?.RefreshToken))
            {
                _userSettingProvider.SetRefreshToken(response.Data.RefreshToken);
            }

            return response.Data;
        }

        /// <summary>
        /// AccessToken 갱신을 위해 Refresh 요청을 서버에 보냅니다.
        /// </summary>
        public async Task<APIResponseAuthSignin> RefreshTokenAsync()
        {
            // The stored refresh token string itself is sent as the request body, not wrapped in a
            // request object.
            var request = _userSettingProvider.GetRefreshToken();

            var response = await _apiExecutor.ExecuteAsync<ApiResponse<APIResponseAuthSignin>>(_config.AuthRefreshEndpoint, Method.Post, request);

            // A successful refresh overwrites both stored tokens, so the next refresh uses the
            // newly issued refresh token.
            if (!string.IsNullOrEmpty(response?.Data?.AccessToken))
            {
                _userSettingProvider.SetAccessToken(response.Data.AccessToken);
            }
            if (!string.IsNullOrEmpty(response?.Data?.RefreshToken))
            {
                _userSettingProvider.SetRefreshToken(response.Data.RefreshToken);
            }

            return response.Data;
        }

        #endregion

        #region License

        /// <summary>
        /// 기기 ID를 사용해 라이선스를 발급 요청합니다.
        /// </summary>
        /// <param name="deviceId">기기 ID</param>
        /// <returns>발급된 라이선스 정보</returns>
        public async Task<APIResponseLicense> IssueLicenseAsync(string deviceId)
        {
            // The device id is concatenated into the message, so the log shows it verbatim.
            _logger.Info($"Issuing license for device: " + deviceId);

            var request = new APIRequestLicenseIssue
            {
                DeviceId = deviceId
            };

            var response = await _apiExecutor.ExecuteAsync<ApiResponse<APIResponseLicense>>(_config.LicenseIssueEndpoint, Method.Post, request);
            return response.Data;
        }

        /// <summary>
        /// 라이선스 갱신 요청
        /// </summary>
        /// <returns>갱신된 라이선스 정보</returns>
        public async Task<APIResponseLicense> RefreshLicenseAsync(string deviceId, string licenseToken)
        {
            var request = new APIRequestLicenseRefresh
            {
                DeviceId = deviceId,
                LicenseToken = licenseToken
            };

            // Neither license method stores anything in the settings provider; persisting the
            // returned license is left to the caller.
            var response = await _apiExecutor.ExecuteAsync<ApiResponse<APIResponseLicense>>(_config.LicenseRefreshEndpoint, Method.Post, request);
            return response.Data;
        }

        #endregion

        /// <summary>
        /// 약품 데이터베이스 업데이트 요청
        /// </summary>
        /// <returns>갱신된 DB 정보</returns>
        public async Task<APIResponseUpdateDbDrug> UpdateDrugDatabaseAsync()
        {
            _logger.Info($"Updating drug database");

            // The call passes no body and no headers, and leaves needHealthCheck to the executor's
            // default.
            var response = await _apiExecutor.ExecuteAsync<ApiResponse<APIResponseUpdateDbDrug>>(_config.UpdateDbDrugEndpoint, Method.Get);
            return response.Data;
        }

        /// <summary>
        /// 사용자 정보를 조회합니다.
        /// </summary>
        /// <returns>사용자 정보 응답</returns>
        public async Task<APIResponseQueryUserInfo> QueryUserInfoAsync(bool needHealthCheck = true)
        {
            _logger.Info("Querying user info");

            // Null body and null headers are passed positionally so that needHealthCheck reaches
            // its parameter; it defaults to true here but to false in QueryDashboardAsync.
            var response = await _apiExecutor.ExecuteAsync<ApiResponse<APIResponseQueryUserInfo>>(_config.QueryUserInfoEndpoint, Method.Get, null, null, needHealthCheck);
            return response.Data;
        }

        /// <summary>
        /// 사용자 대시보드 정보를 조회합니다.
        /// </summary>
        /// <returns>대시보드 정보 응답</returns>
        public async Task<APIResponseDashboard> QueryDashboardAsync(bool needHealthCheck = false)
        {
            _logger.Info("Querying dashboard");

            var response = await _apiExecutor.ExecuteAsync<ApiResponse<APIResponseDashboard>>(_config.DashboardEndpoint, Method.Get, null, null, needHealthCheck);
            return response.Data;
        }

        #region QueryUserLogoImageAsync

        /// <summary>
        /// 사용자 로고 이미지를 조회합니다.
        /// </summary>
        /// <returns>사용자 로고 이미지 응답</returns>
        public async Task<byte[]> QueryUserLogoImageAsync(bool needHealthCheck = true)
        {
            _logger.Info("Querying user logo image");
            // Conditional GET: once a logo has been cached, its ETag goes into If-None-Match so
            // the server can skip resending an unchanged image.
            var headers = new Dictionary<string, string>();

            var etag = _userSettingProvider.GetUserLogoETAG();

            if (!string.IsNullOrEmpty(etag))
            {
                // The stored ETag is wrapped in double quotes, e.g. a stored abc12 is sent as
                // "abc12".
                headers["If-None-Match"] = $"\"{etag}\"";
            }

            try
            {
                var response = await _apiExecutor.ExecuteAsync<APIResponseDownloadImage>(_config.QueryUserLogoImageEndpoint, Method.Get, null, headers, needHealthCheck);

                // The cache is rewritten when nothing was stored yet or when the returned ETag
                // differs by ordinal, case-sensitive comparison. When the ETags match, the cached
                // values are left as they are and the response bytes are returned directly.
                if (string.IsNullOrEmpty(etag) || !string.Equals(etag, response?.ETAG, StringComparison.Ordinal))
                {
                    // The new ETag is stored even if it is null, but the base64 cache is only
                    // overwritten when bytes actually arrived, so an empty body keeps the old
                    // image.
                    _userSettingProvider.SetUserLogoETAG(response?.ETAG);
                    if (response?.Base64Blob != null)
                    {
                        // The bytes are stored with their extension in the string that
                        // FileHelper.ConvertBytesToBase64 builds, which is the format
                        // ConvertBase64ToBytes reads back in the catch branch.
                        _userSettingProvider.SetUserLogoBase64Blob(FileHelper.ConvertBytesToBase64(response?.Base64Blob, response?.Extension));
                    }
                }

                return response.Base64Blob;
            }
            catch (Exception ex)
            {
                // Any failure, network or otherwise, falls back to the cached logo bytes. Only
                // when nothing is cached does the exception propagate to the caller.
                if (!string.IsNullOrEmpty(_userSettingProvider?.GetUserLogoBase64Blob()))
                {
                    return FileHelper.ConvertBase64ToBytes(_userSettingProvider.GetUserLogoBase64Blob());
                }
                else
                {
                    throw ex;
                }
            }
        }
        #endregion

        #region QueryUserStampImageAsync

        /// <summary>
        /// 사용자 도장 이미지를 조회합니다.
        /// </summary>
        /// <returns>사용자 도장 이미지 응답</returns>
        public async Task<byte[]> QueryUserStampImageAsync(bool needHealthCheck = true)
        {
            _logger.Info("Querying user stamp image");
            // Same conditional-GET and cache-fallback flow as QueryUserLogoImageAsync, but with
            // the stamp ETag, stamp endpoint and stamp base64 slots.
            var headers = new Dictionary<string, string>();

            var etag = _userSettingProvider.GetUserStampETAG();

            if (!string.IsNullOrEmpty(etag))
            {
                headers["If-None-Match"] = $"\"{etag}\"";
            }

            try
            {
                var response = await _apiExecutor.ExecuteAsync<APIResponseDownloadImage>(_config.QueryUserStampImageEndpoint, Method.Get, null, headers, needHealthCheck);

                // The ETag rule matches the logo method: update when no ETag was stored or the
                // ordinal comparison differs, and otherwise return the response bytes unchanged.
                if (string.IsNullOrEmpty(etag) || !string.Equals(etag, response?.ETAG, StringComparison.Ordinal))
                {
                    _userSettingProvider.SetUserStampETAG(response?.ETAG);
                    if (response?.Base64Blob != null)
                    {
                        _userSettingProvider.SetUserStampBase64Blob(FileHelper.ConvertBytesToBase64(response?.Base64Blob, response?.Extension));
                    }
                }

                return response.Base64Blob;
            }
            catch (Exception ex)
            {
                // Cached stamp bytes are returned on any exception; with no cache the original
                // exception is rethrown.
                if (!string.IsNullOrEmpty(_userSettingProvider?.GetUserStampBase64Blob()))
                {
                    return FileHelper.ConvertBase64ToBytes(_userSettingProvider.GetUserStampBase64Blob());
                }
                else
                {
                    throw ex;
                }
            }
        }
        #endregion

        /// <summary>
        /// 개인 데이터베이스를 확인합니다.
        /// </summary>
        /// <returns>개인 데이터베이스 확인 응답</returns>
        public async Task<APIResponseCheckPersonalDb> CheckPersonalDbAsync()
        {
            _logger.Info("Check personal database");
            // needHealthCheck is hard-coded to true here, so callers cannot turn it off for this
            // call.
            var response = await _apiExecutor.ExecuteAsync<ApiResponse<APIResponseCheckPersonalDb>>(_config.CheckPersonalDbEndpoint, Method.Get, null, null, true);

            return response.Data;
        }

        /// <summary>
        /// 개인 데이터베이스를 다운로드합니다.
        /// </summary>
        /// <returns>개인 데이터베이스 다운로드 응답</returns>
        public async Task<byte[]> DownloadPersonalDbAsync()
        {
            _logger.Info("Download personal database");
            // The executor is asked for a raw byte[] rather than an ApiResponse envelope, so the
            // downloaded database bytes come back exactly as received.
            return await _apiExecutor.ExecuteAsync<byte[]>(_config.DownloadPersonalDbEndpoint, Method.Get, null, null, true);
        }

        #region AuthTokensAsync

        /// <summary>
        /// 인증 토큰들을 요청합니다.
        /// </summary>
        /// <returns>인증 토큰들 응답</returns>
        public async Task<string> AuthRalviTraTokensAsync(string deviceId)
        {
            _logger.Info("Authenticate RalviTra Tokens");

            var request = new APIRequestAuthRalviTraTokens { DeviceId = deviceId };

            // The response is read as a plain string rather than an envelope; the whole body is
            // taken as the token.
            var response = await _apiExecutor.ExecuteAsync<string>(_config.AuthRalvitraTokensEndpoint, Method.Post,request);

			// Only a non-empty token replaces the stored authentication token; the string is
			// returned either way, so callers can test it for emptiness.
			if (!string.IsNullOrEmpty(response))
			{
				_userSettingProvider.SetAuthenticationToken(response);
			}

            return response;
        }
        #endregion

        #region GetDrugInfoBlobImageAsync
        /// <summary>
        /// 약품 정보의 Blob 이미지를 가져옵니다.
        /// </summary>
        /// <param name="productCode">제품 코드</param>
        /// <param name="etag">ETAG 값 (기존 이미지와 비교)</param>
        /// <returns>약품 정보 Blob 이미지 응답</returns>
        public async Task<APIResponseDrugInfoBlobImage> GetDrugInfoBlobImageAsync(string productCode, string etag = "", bool needHealthCheck = true)
        {
            _logger.Info("Get drug info blob image");
			// The try covers header building as well as the call, so every outcome becomes an
			// APIResponseDrugInfoBlobImage with Reason set to NOT_FOUND, NO_INTERNET, NOT_MODIFIED
			// or EXCEPTION; on success Reason is left as deserialized.
			try
			{
				var headers = new Dictionary<string, string>();
				if (!string.IsNullOrEmpty(etag))
				{
					headers["If-None-Match"] = $"\"{etag}\"";
				}

				// The product code replaces the {productCode} placeholder without escaping, e.g. a
				// template such as drug/{productCode}/image with A123 becomes drug/A123/image.
				var response = await _apiExecutor.ExecuteAsync<APIResponseDrugInfoBlobImage>(_config.DrugInfoBlobImageEndpoint.Replace("{productCode}", productCode), Method.Get, null, headers, needHealthCheck);

				// content가 없거나 valid하지 않으면 이미지 없음으로 간주
				if (string.IsNullOrWhiteSpace(response?.Content) || !FileHelper.IsValidBase64Image(response?.Content))
				{
					_logger.Warn($"Image not found or invalid for productCode {productCode}. Reason: NOT_FOUND");
					response.Base64Blob = null;
					response.Extension = string.Empty;
					response.Reason = "NOT_FOUND";
				}
				else
				{
					// Content carries the image as base64; it is decoded into Base64Blob, and the
					// extension is derived from that same string.
					response.Base64Blob = FileHelper.ConvertBase64ToBytes(response.Content);
					response.Extension = FileHelper.GetFileExtensionFromBase64(response.Content);
				}

				return response;
			}
			catch (OfflineException ex)
			{
				_logger.Warn(ex, $"Error while fetching image for productCode {productCode}. Reason: NO_INTERNET");
				return new APIResponseDrugInfoBlobImage
				{
					Base64Blob = null,
					Extension = string.Empty,
					Reason = "NO_INTERNET"
				};
			}
			catch (Exception ex)
			{
				// An unchanged image is recognised only by an inner HttpRequestException whose
				// message contains "status code NotModified"; any other failure shape falls
				// through to EXCEPTION.
				if (ex.InnerException is HttpRequestException httpEx && httpEx.Message.Contains("status code NotModified"))
				{
					_logger.Info($"No new image for productCode {productCode}. Reason: NOT_MODIFIED");
					return new APIResponseDrugInfoBlobImage
					{
						Base64Blob = null,
						Extension = string.Empty,
						Reason = "NOT_MODIFIED"
					};
				}

				// Unexpected failures are logged and turned into a result object instead of being
				// rethrown, so a batch of image lookups can carry on.
				_logger.Warn(ex, $"Error while fetching image for productCode {productCode}. Reason: EXCEPTION");
				return new APIResponseDrugInfoBlobImage
				{
					Base64Blob = null,
					Extension = string.Empty,
					Reason = "EXCEPTION"
				};
			}
		}
		#endregion

        #region GetDrugInfoBlobImageByEdiCodeAsync
        /// <summary>
        /// 약품 정보의 Blob 이미지를 가져옵니다.
        /// </summary>
        /// <param name="productCode">제품 코드</param>
        /// <param name="bizNo">사업자 번호</param>
        /// <param name="ediCode">EDI 코드</param>
        /// <param name="eTag">ETAG 값 (기존 이미지와 비교)</param>
        /// <param name="disableLog">true: 이 조회는 로그를 남기지 않음</param>
        /// <returns>약품 정보 Blob 이미지 응답</returns>
        public async Task<APIResponseDrugInfoBlobImage> GetDrugInfoBlobImageByEdiCodeAsync(string productCode, string bizNo, string ediCode, string eTag = "", bool needHealthCheck = true, bool disableLog = false)
        {
            // NLog fills {ediCode} and {productCode} positionally from the two trailing arguments,
            // so the argument order must match the placeholders.
            if (!disableLog) _logger.Info("Get drug info blob image by EdiCode: {ediCode}, ProductCode: {productCode}", ediCode, productCode);
            try
            {
                var headers = new Dictionary<string, string>();
                // The caller supplies the ETag here, and the method writes nothing to the settings
                // provider, so caching is the caller's job.
                if (!string.IsNullOrEmpty(eTag))
                {
                    headers["If-None-Match"] = $"\"{eTag}\"";
                }

                // Three placeholders are substituted in sequence. A null argument makes
                // string.Replace remove its placeholder, leaving that path segment empty.
                var response = await _apiExecutor.ExecuteAsync<APIResponseDrugInfoBlobImage>(_config.DrugInfoBlobImageByEdiCodeEndpoint.Replace("{productCode}", productCode)
                        .Replace("{bizNo}", bizNo)
                        .Replace("{ediCode}", ediCode), 
                    Method.Get, null, headers, needHealthCheck);

                // content가 없거나 valid하지 않으면 이미지 없음으로 간주
                if (string.IsNullOrWhiteSpace(response?.Content) || !FileHelper.IsValidBase64Image(response?.Content))
                {
                    if (!disableLog) _logger.Warn($"Image not found or invalid. bizNo: {bizNo}, ediCode: {ediCode}, productCode: {productCode}. Reason: NOT_FOUND");
                    response.Base64Blob = null;
                    response.Extension = string.Empty;
                    response.Reason = "NOT_FOUND";
                }
                else
                {
                    response.Base64Blob = FileHelper.ConvertBase64ToBytes(response.Content);
                    response.Extension = FileHelper.GetFileExtensionFromBase64(response.Content);
                }

                return response;
            }
            catch (OfflineException ex)
            {
                if (!disableLog) _logger.Warn(ex, $"Error while fetching image. bizNo: {bizNo}, ediCode: {ediCode}, productCode: {productCode}. Reason: NO_INTERNET");
                return new APIResponseDrugInfoBlobImage
                {
                    Base64Blob = null,
                    Extension = string.Empty,
                    Reason = "NO_INTERNET"
                };
            }
            catch (Exception ex)
            {
                // Same NotModified detection by message text as the product-code variant, yielding
                // NOT_MODIFIED with no image bytes.
                if (ex.InnerException is HttpRequestException httpEx && httpEx.Message.Contains("status code NotModified"))
                {
                    if (!disableLog) _logger.Info($"No new image. bizNo: {bizNo}, ediCode: {ediCode}, productCode: {productCode}. Reason: NOT_MODIFIED");
                    return new APIResponseDrugInfoBlobImage
                    {
                        Base64Blob = null,
                        Extension = string.Empty,
                        Reason = "NOT_MODIFIED"
                    };
                }

                if (!disableLog) _logger.Warn(ex, $"Error while fetching image. bizNo: {bizNo}, ediCode: {ediCode}, productCode: {productCode}. Reason: EXCEPTION");
                return new APIResponseDrugInfoBlobImage
                {
                    Base64Blob = null,
                    Extension = string.Empty,
                    Reason = "EXCEPTION"
                };
            }
        }
        /// <summary>
        /// 서버 접근 가능 여부를 체크합니다.
        /// </summary>
        /// <returns>성공 여부</returns>
        public async Task<bool> HealthCheck()
        {
            try
            {
                // A positive TimeoutMs becomes the request timeout. Zero or a negative value
                // leaves Timeout null, so the client's own setting applies.
                var request = new RestRequest(_config.HealthCheckEndpoint, Method.Get)
                {
                    Timeout = _config.TimeoutMs > 0 ? TimeSpan.FromMilliseconds(_config.TimeoutMs) : (TimeSpan?)null,
                };

                // The request goes straight through the executor's client for the health-check
                // endpoint rather than through ExecuteAsync.
                var response = await _apiExecutor.GetClient(_config.HealthCheckEndpoint).ExecuteAsync(request);

                // Success needs status 200 and a body that, after trimming whitespace and
                // surrounding double quotes, equals the expected constant ignoring case. For
                // example, a JSON-quoted body with padding is reduced to the bare word before
                // comparing.
                return response.StatusCode == HttpStatusCode.OK &&
                       String.Equals(response.Content?.Trim().Trim('"'), Constants.HEALTH_CHECK_OK_STATUS_RESPONSE, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception ex)
            {
                // Every exception is logged and mapped to false, so callers only ever see true or
                // false.
                _logger.Warn(ex, "Health check request failed.");
                return false;
            }
        }
        #endregion

        #region 설치 기기 등록

        /// <summary>
        /// 기기 등록을 요청합니다.
        /// </summary>
        public async Task<APIResponseDeviceRegistration> DeviceRegistrationAsync(APIRequestDeviceRegistration request)
        {
            _logger.Info("Device registration");

            // The caller builds the registration request, and the method only unwraps Data from
            // the envelope.
            var response = await _apiExecutor.ExecuteAsync<ApiResponse<APIResponseDeviceRegistration>>(_config.DeviceRegistrationEndpoint, Method.Post, request);
            return response.Data;
        }

        /// <summary>
        /// 기기 릴리즈 버전 업데이트를 요청합니다.
        /// </summary>
        public async Task<APIResponseDeviceReleaseVersion> UpdateDeviceReleaseVersionAsync(APIRequestDeviceReleaseVersion request)
        {
            _logger.Info("Device release version update");

            var response = await _apiExecutor.ExecuteAsync<ApiResponse<APIResponseDeviceReleaseVersion>>(_config.UpdateDeviceReleaseVersionEndpoint, Method.Post, request);
            return response.Data;
        }
        #endregion

        #region Settings Sync

        /// <summary>
        /// 서버에서 설정 동기화할 내용이 있는지 체크합니다.
        /// </summary>
        public async Task<APIResponseCheckSettingsSyncStatus> CheckSettingsSyncStatusAsync(string deviceId, string username)
        {
            _logger.Info("Check settings sync status");

            // The username is sent in the RalvitraUserId field alongside the device id.
            var request = new APIRequestCheckSettingsSyncStatus { DeviceId = deviceId, RalvitraUserId = username };

            var response = await _apiExecutor.ExecuteAsync<ApiResponse<APIResponseCheckSettingsSyncStatus>>(_config.SettingsSyncStatusEndpoint, Method.Post, request);
            return response.Data;
        }

        /// <summary>
        /// 서버에 설정 동기화 상태를 업데이트합니다.
        /// </summary>
        public async Task<APIResponseUpdateSyncStatus> UpdateSyncStatusAsync(string uuid)
        {
            _logger.Info("Update sync status");

            // SyncStatus is always sent as true, so this call can only mark the identified sync
            // item as done; the request uses PUT.
            var request = new APIRequestUpdateSyncStatus { Uuid = uuid, SyncStatus = true };

            var response = await _apiExecutor.ExecuteAsync<ApiResponse<APIResponseUpdateSyncStatus>>(_config.UpdateSyncStatusEndpoint, Method.Put, request);
            return response.Data;
        }
        #endregion

        #region Print Option

        /// <summary>
        /// 서버에서 출력 옵션을 가져옵니다.
        /// </summary>
        /// <returns>출력 옵션</returns>
        public async Task<PrintOptions> PullPrintOptionsAsync(bool needHealthCheck = true)
        {
            _logger.Info("Pull print options from server");

			// Reads the print options endpoint and deserializes the body into PrintOptions
			// directly, with no ApiResponse envelope.
			return await _apiExecutor.ExecuteAsync<PrintOptions>(_config.PullPrintOptionsEndpoint, Method.Get, null, null, needHealthCheck);
		}

		/// <summary>
		/// 서버에서 출력 옵션을 JSON으로 가져옵니다.
		/// </summary>
		/// <returns>출력 옵션 JSON</returns>
		public async Task<string> PullPrintOptionsJsonAsync(bool needHealthCheck = true)
        {
            _logger.Info("Pull print options from server");

			// Hits the same endpoint as PullPrintOptionsAsync but asks for the body as a string,
			// for callers that need the raw JSON.
			return await _apiExecutor.ExecuteAsync<string>(_config.PullPrintOptionsEndpoint, Method.Get, null, null, needHealthCheck);
		}

		#endregion


		#region Sync Drug DB

		/// <summary>
		/// 변경사항을 가져옵니다.
		/// </summary>
		public async Task<List<APIResponseGetDrugDbDeltaChanges>> GetDrugDbDeltaChangesAsync(List<string> entityTypes, string bizNo, DateTime? lastSyncTime = null, bool needHealthCheck = true)
        {
            _logger.Info("Get drug database delta changes");

            // LastSyncTime may be null, in which case the request object carries null for it.
            var request = new APIRequestGetDrugDbDeltaChanges { 
                EntityTypes = entityTypes,
                BizNo = bizNo,
                LastSyncTime = lastSyncTime
            };

            // A request object is passed even though the method is GET; how the executor encodes
            // it for a GET is decided inside the executor.
            var response = await _apiExecutor.ExecuteAsync<ApiResponse<List<APIResponseGetDrugDbDeltaChanges>>>(_config.DrugDbDeltaChangesEndpoint, Method.Get, request, null, needHealthCheck);
            return response.Data;
        }
        #endregion

        #region PrintLog

        /// <summary>
        /// 출력 로그를 서버에 동기화합니다.
        /// </summary>
        public async Task<APIResponsePrintLog> SyncPrintLogAsync(PrintRequestSync printRequestSync)
        {
            _logger.Info("Sync print log");

            var request = new APIRequestPrintLog { RenderRequest = printRequestSync };

			// The response type is APIResponsePrintLog itself rather than ApiResponse of it, so
			// the result is returned without unwrapping Data.
			return await _apiExecutor.ExecuteAsync<APIResponsePrintLog>(_config.PrintLogEndpoint, Method.Post, request);
        }

		/// <summary>
		/// 출력 로그를 배치로 서버에 동기화합니다.
		/// </summary>
		public async Task<APIResponsePrintLogBatch> SyncPrintLogBatchAsync(List<PrintRequestSync> printRequestSyncs)
		{
			_logger.Info("Sync print log batch");

			// The whole list is sent in one request and is not split into chunks here, so the
			// caller controls the batch size.
			var request = new APIRequestPrintLogBatch { RenderRequests = printRequestSyncs };

			return await _apiExecutor.ExecuteAsync<APIResponsePrintLogBatch>(_config.PrintLogBatchEndpoint, Method.Post, request);
		}

		#endregion
	}
}
