/*
 * Sends REST calls to the agent's API server through RestSharp and turns each response into a
 * typed result, a safe default value, or an exception the caller can classify. ExecuteAsync is the
 * single entry point: it can first check that the network and server are reachable, then attach
 * the right bearer token, refreshing the access token when it is close to expiry, and encode the
 * body as JSON or query parameters. It then sends the request through GetClient, which picks
 * either the configured base URL or a server URL the user typed in. Failures are mapped to
 * OfflineException for connectivity problems and APIResponseException for server or protocol
 * errors, and some cases raise events on the shared event handler. Tokens and the server choice
 * are read from the user setting provider on every call, so changes made there take effect on the
 * next request.
 */
using AgentModel.Common;
using AgentModel.Events;
using AgentModel.Interfaces;
using AgentModel.Model;
using AgentModel.Model.API;
using AgentModel.Model.API.Requests.Auth;
using AgentModel.Model.API.Responses;
using AgentModel.Model.API.Responses.Auth;
using AgentModel.Model.API.Responses.DrugInfo;
using AgentModel.Model.API.Responses.Errors;
using AgentModel.Model.API.Responses.User;
using APIClient.Helpers;
using APIClient.Interfaces;
using NLog;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using RestSharp;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Utils;

namespace APIClient
{
    /// <summary>
    /// Keeps no per-request state of its own; everything that varies between calls, such as tokens
    /// and the chosen server, comes from the user setting provider each time it is needed.
    /// </summary>
    public class ApiExecutor : IApiExecutor
    {
        private readonly ILogger _logger;
        private readonly IRestClient _client;
        private readonly IUserSettingProvider _userSettingProvider;
        private readonly IRxEventHandler _rxEventHandler;
        /// <summary>
        /// Shared by every serialization in this class, both for outgoing bodies and for parsing
        /// responses and error payloads, so changing it affects both directions.
        /// </summary>
        private readonly JsonSerializerSettings _serializerSettings;
        private readonly ApiConfiguration _config;

        public ApiExecutor(ApiConfiguration config, ILogger logger, IUserSettingProvider userSettingProvider, IRxEventHandler rxEventHandler)
        {
            _userSettingProvider = userSettingProvider ?? throw new ArgumentNullException(nameof(userSettingProvider));
            _rxEventHandler = rxEventHandler ?? throw new ArgumentNullException(nameof(rxEventHandler));
            _config = config ?? throw new ArgumentNullException(nameof(config));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            // Outgoing JSON uses camelCase names and leaves out null properties. Incoming JSON
            // ignores fields the target type lacks, and numbers and dates use the invariant
            // culture.
            _serializerSettings = new JsonSerializerSettings
            {
                NullValueHandling = NullValueHandling.Ignore,
                MissingMemberHandling = MissingMemberHandling.Ignore,
                Culture = CultureInfo.InvariantCulture,
                ContractResolver = new DefaultContractResolver
                {
                    NamingStrategy = new CamelCaseNamingStrategy()
                }
            };
          
            // Built once for the configured base URL and reused, unless GetClient switches to a
            // user-entered server.
            _client = new RestClient(_config.BaseUrl);
        }

        /// <summary>
        /// needHealthCheck adds a network and server probe before the real request. skipAuth
        /// suppresses the access-token header only for non-auth endpoints. A 404 or an invalid
        /// user-entered server URL returns a default value instead of throwing, so callers must
        /// handle an empty or default result as well as exceptions.
        /// </summary>
        public async Task<T?> ExecuteAsync<T>(string endpoint, Method method, object body = null!, Dictionary<string, string> headers = null!, bool needHealthCheck = true, bool skipAuth = false) where T : class
        {
            // The probe runs before the try block below, so its OfflineException reaches the
            // caller without the logging done by the catch blocks.
            if (needHealthCheck)
            {
                // Checks only the local network interfaces; the HealthCheck call after it confirms
                // the server actually answers.
                if (!NetworkHelper.IsNetworkAvailable())
                {
                    _logger.Warn("Network interfaces are not available");
                    throw new OfflineException("네트워크 연결이 없습니다. 네트워크 연결을 확인해 주세요.");
                }

                _logger.Info($"Performing health check before calling API: {endpoint}");
                if (!await HealthCheck())
                {
                    _logger.Warn("Health check failed. Unable to verify internet connectivity.");
                    throw new OfflineException("인터넷 연결이 없습니다. 인터넷 연결을 확인해 주세요.");
                }
                _logger.Info("Health check passed. Internet connectivity verified.");
            }

            // A TimeoutMs of zero or less leaves the timeout unset, so RestSharp's own default
            // applies.
            var restRequest = new RestRequest(endpoint, method)
            {
                Timeout = _config.TimeoutMs > 0 ? TimeSpan.FromMilliseconds(_config.TimeoutMs) : (TimeSpan?)null
            };

            //
            // Headers & Token Handling
            //
            if (endpoint != _config.AuthSigninEndpoint && endpoint != _config.AuthRefreshEndpoint && endpoint != _config.AuthMigrationSigninEndpoint)
            {
                // Applies only to non-auth endpoints. With no stored access token the request goes
                // out without an Authorization header.
                if (!skipAuth && !string.IsNullOrEmpty(_userSettingProvider.GetAccessToken()))
                {
                    // A null result, meaning no expiry could be read, skips the refresh and sends
                    // the current token as it is.
                    var accessTokenExpDate = JwtHelper.GetTokenExpirationInUtc(_userSettingProvider.GetAccessToken());

                    // Refreshes when the token expires within the next five minutes or has already
                    // expired. For example, a token expiring at 10:03 UTC is refreshed by a call
                    // made at 09:59 UTC.
                    if (accessTokenExpDate.HasValue && accessTokenExpDate.Value < DateTime.UtcNow.AddMinutes(5))
                    {
                        // Refresh the token.
                        await RefreshTokenAsync();
                    }
                    
                    // The token is read again here rather than reused from above, so a token just
                    // stored by RefreshTokenAsync is the one sent.
                    restRequest.AddHeader("Authorization", $"Bearer {_userSettingProvider.GetAccessToken()}");
                }
            }
            else
            {
                // The refresh endpoint is authorized with the refresh token, not the access token.
                // This is why RefreshTokenAsync can call ExecuteAsync without landing back in the
                // expiry branch and recursing.
                if (endpoint == _config.AuthRefreshEndpoint)
                {
                    if (!string.IsNullOrEmpty(_userSettingProvider.GetRefreshToken()))
                    {
                        restRequest.AddHeader("Authorization", $"Bearer {_userSettingProvider.GetRefreshToken()}");
                    }
                }
                else if(endpoint == _config.AuthMigrationSigninEndpoint)
                {
                    // Migration sign-in is authorized by the token carried in its request object.
                    // That object is not sent as a body, because the body branch below excludes
                    // this endpoint. The plain sign-in endpoint gets no Authorization header at
                    // all.
                    if(body is APIRequestAuthMigrationSignin migrationSigninRequest && migrationSigninRequest != null)
                    {
                        restRequest.AddHeader("Authorization", $"Bearer {migrationSigninRequest.AgentV1Token}");
                    }   
                }
            }

            // Caller headers are added after the auth header, so a caller-supplied Authorization
            // is added alongside it rather than replacing it.
            if (headers != null && headers.Any())
            {
                foreach (var header in headers)
                {
                    restRequest.AddHeader(header.Key, header.Value);
                }
            }

            //
            // Params / Body Handling
            //
            if (body != null && method != Method.Get && endpoint != _config.AuthMigrationSigninEndpoint)
            {
                // The body is serialized with the shared camelCase settings. A plain string body,
                // as used by RefreshTokenAsync, becomes a JSON string literal.
                var jsonBody = JsonConvert.SerializeObject(body, _serializerSettings);
                restRequest.AddParameter("application/json", jsonBody, ParameterType.RequestBody);
            }
            else if (body != null && method == Method.Get)
            {
                // For GET requests, treat 'body' as query params
                foreach (var prop in body.GetType().GetProperties())
                {
                    // Properties whose value is null are left out of the query string entirely.
                    var value = prop.GetValue(body);
                    if (value != null)
                    {
                        // Check for JsonPropertyAttribute on the property.
                        var jsonProp = prop.GetCustomAttributes(typeof(JsonPropertyAttribute), false)
                                           .FirstOrDefault() as JsonPropertyAttribute;
                        // The query name comes from a JsonProperty attribute when present,
                        // otherwise from the raw property name. This differs from the camelCase
                        // naming used for JSON bodies.
                        var paramName = jsonProp?.PropertyName ?? prop.Name;

                        // Check if the value is a collection (e.g., list or array)
                        if (value is IEnumerable enumerable && !(value is string))
                        {
                            // Each element becomes a repeated parameter with the same name. For
                            // example, a list of 1 and 2 under "ids" yields ids=1&ids=2. Strings
                            // are excluded above so they are not split into characters.
                            foreach (var item in enumerable)
                            {
                                restRequest.AddQueryParameter(paramName, item?.ToString());
                            }
                        }
                        else
                        {
                            // Convert DateTime values to ISO 8601 format
                            if (value is DateTime dateTimeValue)
                            {
                                // Use "o" for round-trip ISO 8601 format ("2009-06-15T13:45:30.0000000-07:00")
                                restRequest.AddQueryParameter(paramName, dateTimeValue.ToString("o"));
                                // Skips the generic ToString below, which would format the date in
                                // the current culture.
                                continue;
                            }
                            // Non-date values use their own ToString, so numbers and other
                            // culture-sensitive values are not formatted by the serializer
                            // settings.
                            restRequest.AddQueryParameter(paramName, value.ToString());

                        }
                    }
                }
            }

            // GET requests get no Content-Type because they carry no body.
            if (method != Method.Get)
            {
                restRequest.AddHeader("Content-Type", "application/json; charset=utf-8");
            }
            

            //
            // Execute
            //
            try
            {
                // GetClient can throw InvalidDirectlyInputAPIServerUrlException here; it is
                // handled by its own catch below, which returns a default value.
                var response = await GetClient(endpoint).ExecuteAsync(restRequest);

                // Only 200 counts as success. Any other status, including other 2xx codes, and any
                // transport exception take the error path.
                if (response.StatusCode != HttpStatusCode.OK || response.ErrorException != null)
                {
                    // A 404 is the one error status that returns a value instead of throwing. The
                    // event is raised only when the user has chosen a directly entered server,
                    // since a missing endpoint there likely points at that server.
                    if (response.StatusCode == HttpStatusCode.NotFound)
                    {
                        _logger.Warn($"API endpoint not found: {MaskHelper.MaskDomainOnly(response.ResponseUri.ToString())}");
                        // Reads the agent setting the same way GetClient does. A JsonException
                        // from this parse falls to the JsonException catch below.
                        var userConfig = JsonConvert.DeserializeObject<UserConfig>(_userSettingProvider.GetAgentSetting());
                        if (userConfig != null)
                        {
                            var directlyInputServerUrl = userConfig.DirectlyInputAPIServerValue;
                            if ("directlyInput".Equals(userConfig.APIServerSelected) && !string.IsNullOrEmpty(directlyInputServerUrl))
                            {
                                _rxEventHandler.InvokeApiResponseNotFoundReturned(
                                    new APIResponseNotFoundEvent(response.ResponseUri.ToString(), "요청한 API 엔드포인트가 존재하지 않습니다(404 Not Found)."));
                            }
                        }
                        // For class types without a public parameterless constructor this call
                        // throws, and the general catch below wraps that.
                        return GetSafeDefaultValue<T>();
                    }

                    // 401 is thrown with the same message as the other unauthorized cases below,
                    // so callers can handle all of them alike.
                    if (response.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        _logger.Warn($"Unauthorized (401) returned from API: {MaskHelper.MaskDomainOnly(response.ResponseUri.ToString())}");
                        throw new APIResponseException("Unauthorized or session expired", response.ErrorException);
                    }

                    // Check if the response is 400 and contains "Authorization header is required."
                    if (response.StatusCode == HttpStatusCode.BadRequest && !string.IsNullOrEmpty(response.Content))
                    {
                        // This parse sits outside the inner try further down, so malformed 400
                        // content reaches the JsonException catch and becomes the generic
                        // unexpected-response error.
                        var errorResponse = JsonConvert.DeserializeObject<ApiResponse<object>>(response.Content, _serializerSettings);

                        if (errorResponse != null)
                        {
                            // Result code 4011 is treated as an expired session even though the
                            // HTTP status is 400.
                            if (errorResponse?.ResultCode == "4011")
                            {
                                _logger.Warn($"Unauthorized (4011) returned from API: {MaskHelper.MaskDomainOnly(response.ResponseUri.ToString())}");
                                throw new APIResponseException("Unauthorized or session expired", response.ErrorException);
                            }
                        }


                        // Data may be a plain string message. Two exact texts, compared ignoring
                        // case, mean a missing or bad auth header; any other string is thrown as
                        // the error message itself.
                        var errorMessage = errorResponse?.Data as string;
                        if (errorMessage != null)
                        {
                            if (errorMessage.Equals("Authorization header is required.", StringComparison.OrdinalIgnoreCase)
                                || errorMessage.Equals("Invalid Authorization header.", StringComparison.OrdinalIgnoreCase))
                            {
                                _logger.Warn($"Unauthorized (400) returned from API: {MaskHelper.MaskDomainOnly(response.ResponseUri.ToString())}");
                                throw new APIResponseException("Unauthorized or session expired", response.ErrorException);
                            }
                            else
                            {
                                throw new APIResponseException(errorMessage);
                            }
                        }
                                    
                        // Data may instead be a structured object. It is read as
                        // APIBadRequestError, and an empty message falls back to a generic text.
                        var errorData = errorResponse?.Data as JObject;
                        if (errorData != null)
                        {
                            // A 400 whose Data is neither a string nor an object falls through to
                            // the generic content parsing below.
                            var apiError = JsonConvert.DeserializeObject<APIBadRequestError>(errorData.ToString(), _serializerSettings);
                            if (apiError != null)
                            {
                                throw new APIResponseException(string.IsNullOrEmpty(apiError.Message) ? "The server returned an invalid request." : apiError.Message);
                            }
                        }
                    }

                    // Any 5xx is thrown with the status code attached, whatever the body says.
                    if ((int)response.StatusCode >= 500 && (int)response.StatusCode <= 599)
                    {
                        _logger.Warn(
                            response.ErrorException,
                            "Server error during API request. StatusCode={StatusCode}, Endpoint={Endpoint}",
                            response.StatusCode,
                            endpoint);

                        throw new APIResponseException(
                            $"The remote server returned an unsuccessful response. Status code: {response.StatusCode}.",
                            response.StatusCode,
                            response.ErrorException);
                    }
                    // The APIResponseException thrown inside this try is not a JsonException, so
                    // it passes through to the outer catch. Only a parse failure is logged at
                    // debug level here and then falls through.
                    if (!string.IsNullOrEmpty(response.Content))
                    {
                        try
                        {
                            var apiResponse = JsonConvert.DeserializeObject<ApiResponse<object>>(response.Content, _serializerSettings);
                            if (apiResponse != null)
                            {
                                // Prefers the top-level message and otherwise takes the first
                                // entry in Errors. Both may be null, which gives an exception with
                                // no message.
                                var msg = apiResponse.Message ?? apiResponse.Errors?.FirstOrDefault();
                                throw new APIResponseException(msg);
                            }
                        }
                        catch (JsonException jsonEx)
                        {
                            _logger.Debug(
                                jsonEx,
                                "Failed to deserialize API error response. Endpoint={Endpoint}",
                                endpoint);
                        }
                    }

                    // Reached only when the content was empty, unparseable or the literal null.
                    // Transport exceptions are sorted here into offline and server failures.
                    if (response.ErrorException != null)
                    {
                        // Timeouts and cancellations count as being offline, not as server errors.
                        if (response.ErrorException is TaskCanceledException || response.ErrorException is TimeoutException)
                        {
                            _logger.Warn(
                                response.ErrorException,
                                "API request timeout. Endpoint={Endpoint}",
                                endpoint);

                            throw new OfflineException(
                                "The remote server response timed out.",
                                response.ErrorException);
                        }

                        // RestSharp may wrap the real cause, so the inner exception is checked for
                        // the same timeout types and for network-level WebException states.
                        if (response.ErrorException.InnerException != null)
                        {
                            if (response.ErrorException.InnerException is TaskCanceledException || response.ErrorException.InnerException is TimeoutException)
                            {
                                _logger.Warn(
                                    response.ErrorException,
                                    "API request timeout. Endpoint={Endpoint}",
                                    endpoint);

                                throw new OfflineException(
                                    "The remote server response timed out.",
                                    response.ErrorException);
                            }

                            // Only connect, DNS, timeout and cancel states map to offline. Other
                            // WebException states fall through to the generic failure below.
                            if (response.ErrorException.InnerException is WebException webEx)
                            {
                                if (webEx.Status == WebExceptionStatus.ConnectFailure ||
                                    webEx.Status == WebExceptionStatus.NameResolutionFailure ||
                                    webEx.Status == WebExceptionStatus.Timeout ||
                                    webEx.Status == WebExceptionStatus.RequestCanceled)
                                {
                                    _logger.Warn(
                                        webEx,
                                        "Network error occurred during API request. Endpoint={Endpoint}",
                                        endpoint);

                                    throw new OfflineException(
                                        "Failed to connect to the remote server.",
                                        webEx);
                                }
                            }
                        }

                        // 304 is reported as not modified. The image endpoint handling in the
                        // catch below lets such errors through with less noise.
                        if (response.StatusCode == HttpStatusCode.NotModified)
                        {
                            throw new APIResponseException("Resource not modified.", response.StatusCode, response.ErrorException);
                        }

                        _logger.Error(
                            response.ErrorException,
                            "API request failed. Endpoint={Endpoint}",
                            endpoint);

                        throw new APIResponseException(
                            "The request to the remote server failed. Please try again.",
                            response.StatusCode,
                            response.ErrorException);
                    }

                    // No transport exception and no usable error body: only the status code is
                    // left to report.
                    _logger.Warn(
                        "API returned status {StatusCode}. Endpoint={Endpoint}",
                        response.StatusCode,
                        endpoint);

                    throw new APIResponseException(
                        $"The remote server returned an unsuccessful response. Status code: {response.StatusCode}.");
                }

                /// An important note that the Download Person Db endpoint should return the content as binary instead of Json.
                if (endpoint == _config.DownloadPersonalDbEndpoint)
                {
                    // The caller must request T as byte[] for this endpoint. Any other T makes
                    // this cast throw, and the general catch wraps that.
                    return (T)(object)response.RawBytes!;
                }

                // Removing the placeholder turns the endpoint template into a prefix. Any concrete
                // product path that contains that prefix then matches, provided the requested type
                // is the blob image type.
                if (endpoint.Contains(_config.DrugInfoBlobImageEndpoint.Replace("{productCode}", "")) && typeof(T) == typeof(APIResponseDrugInfoBlobImage))
                {
                    // The quotes around the ETag value are trimmed, so a header value of "abc" in
                    // quotes is stored as abc, ready for later conditional requests.
                    var etag = response.Headers?.FirstOrDefault(h => h.Name == "ETag")?.Value?.ToString()?.Trim('"');

                    return new APIResponseDrugInfoBlobImage()
                    {
                        Content = response.Content,
                        ETAG = etag
                    } as T;
                }

                // Matches on the endpoint alone with no check on T. If T is a different type, the
                // as-cast yields null.
                if (endpoint == _config.QueryUserLogoImageEndpoint || endpoint == _config.QueryUserStampImageEndpoint)
                {
                    var etag = response.Headers?.FirstOrDefault(h => h.Name == "ETag")?.Value?.ToString()?.Trim('"');
                    return new APIResponseDownloadImage()
                    {
                        Content = response.Content,
                        Base64Blob = response.RawBytes,
                        Extension = FileHelper.MimeTypeToExtension(response.ContentType),
                        ETAG = etag
                    } as T;
                }

                // Returns the raw body text unparsed when the caller asks for a string.
                if (endpoint == _config.PullPrintOptionsEndpoint && typeof(T) == typeof(string))
                {
                    return response.Content as T;
                }

                // Every other successful response is parsed as JSON into T with the shared
                // settings. A parse failure goes to the JsonException catch.
                return JsonConvert.DeserializeObject<T>(response.Content, _serializerSettings);
            }
            catch (APIResponseException ex)
            {
                // Rethrows after raising the global invalid-user event, so listeners can react to
                // a lost session while the caller still sees the error.
                if(ApiResponseErrorHelper.IsInvalidUser(ex))
                {
                    ApiAuthEvents.RaiseInvalidUser(); // ✅ 이벤트 발행
                    _logger.Warn(ex, "Authentication failed. Endpoint={Endpoint}", endpoint);
                    throw;
                }
                // These are matched as substrings of the endpoint, so paths carrying extra
                // segments or query strings still count as image calls.
                string[] imageApiEndpoints = {
                    "/me/image/logo",
                    "/me/image/stamp",
                    "/druginfo/blob/image/pill/encoded" };

                // A not-modified response on an image endpoint is an expected outcome, so it is
                // rethrown without logging.
                if (ex.InnerException is HttpRequestException && ex.InnerException.Message.Contains("status code NotModified") && imageApiEndpoints.Any(endpoint.Contains))
                {
                    throw; // Just throw.
                }

                // The log level depends on the cause, transport-level causes and image calls being
                // warnings, but every branch ends in the same rethrow.
                if (ex.InnerException is HttpRequestException || ex.InnerException is WebException || ex.InnerException is TaskCanceledException)
                {
                    _logger.Warn(
                        ex,
                        "Transient API request failure. Endpoint={Endpoint}",
                        endpoint);
                }
                else if (imageApiEndpoints.Any(endpoint.Contains))
                {
                    _logger.Warn(
                        ex,
                        "Image API request failed. Endpoint={Endpoint}",
                        endpoint);
                }
                else
                {
                    _logger.Error(
                        ex,
                        "API request to {Endpoint} failed",
                        endpoint);
                }

                throw;
            }
            catch (OfflineException ex)
            {
                // OfflineException thrown inside the try is only logged and rethrown. Offline
                // errors from the earlier health check never reach this catch.
                _logger.Warn(ex, $"API request to {endpoint} failed");
                throw;
            }
            catch (InvalidDirectlyInputAPIServerUrlException ex)
            {
                _logger.Warn($"Invalid directly input API server url: {ex.Message}");
                _rxEventHandler.InvokeInvalidUrlDetected(
                    new InvalidUrlDetectedEvent(
                            ex.Message,
                            "입력된 API URL이 유효하지 않습니다."));
                // Raises the invalid-URL event so the UI can report the bad server setting, then
                // returns a default value instead of failing the caller.
                return GetSafeDefaultValue<T>();
            }
            catch (JsonException ex)
            {
                _logger.Error(
                    ex,
                    "Failed to deserialize API response. Endpoint={Endpoint}, TargetType={TargetType}",
                    endpoint,
                    typeof(T).FullName);

                // Covers parse failures from both successful and error bodies and hides the raw
                // exception type behind APIResponseException.
                throw new APIResponseException(
                    "The server returned an unexpected response.",
                    ex);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, $"API request to {endpoint} failed");
                // Anything not classified above is wrapped in APIResponseException with a
                // localized message, so callers only need to catch the two domain exception types.
                throw new APIResponseException($"원격 서버에 요청이 실패되었습니다. 다시 시도해 주세요.", ex);
            }
        }

        /// <summary>
        /// Reads the agent setting on each call, so a change of server choice applies to the next
        /// request. The method is virtual, so a derived class can supply a different client.
        /// </summary>
        public virtual IRestClient GetClient(string endpoint)
        {
            var userConfig = JsonConvert.DeserializeObject<UserConfig>(_userSettingProvider.GetAgentSetting());

            if (userConfig != null)
            {
                var directlyInputServerUrl = userConfig.DirectlyInputAPIServerValue;
                if ("directlyInput".Equals(userConfig.APIServerSelected) && !string.IsNullOrEmpty(directlyInputServerUrl))
                {
                    // Only absolute, well-formed URLs are accepted. Relative or malformed values
                    // throw, and ExecuteAsync and HealthCheck handle that separately.
                    if (!Uri.IsWellFormedUriString(directlyInputServerUrl, UriKind.Absolute))
                    {
                        _logger.Error("Invalid Directly Input API Server URL: {0}", directlyInputServerUrl);

                        throw new InvalidDirectlyInputAPIServerUrlException(directlyInputServerUrl);
                    }

                    _logger.Info($"Sending request to Directly Input API Server: {directlyInputServerUrl}, Endpoint: {endpoint}");

                    // A new client is built for each request to a user-entered server, so it is
                    // not shared or cached.
                    return new RestClient(directlyInputServerUrl);
                }
            }

            // Used when no directly entered server is selected or its value is empty.
            return _client;
        }


        /// <summary>
        /// Gives an empty string, an empty byte array, or a new instance of a class type, so a 404
        /// or a bad server URL never hands callers a null reference for these types. Value types
        /// get their default.
        /// </summary>
        private T GetSafeDefaultValue<T>()
        {
            if (typeof(T) == typeof(string))
            {
                return (T)(object)"";
            }

            if (typeof(T) == typeof(byte[]))
            {
                return (T)(object)Array.Empty<byte>();
            }

            if (typeof(T).IsClass)
            {
                // Needs a public parameterless constructor; otherwise Activator throws
                // MissingMethodException.
                return Activator.CreateInstance<T>();
            }

            return default!;
        }

        /// <summary>
        /// Returns false instead of throwing on any failure, so ExecuteAsync reports every health
        /// problem as offline, except an invalid user-entered server URL: that gives true, so the
        /// call itself goes on and reports it. It uses the same client selection as real calls, so
        /// it checks the server the request will actually go to.
        /// </summary>
        private async Task<bool> HealthCheck()
        {
            try
            {
                var restRequest = new RestRequest(_config.HealthCheckEndpoint, Method.Get)
                {
                    Timeout = _config.TimeoutMs > 0 ? TimeSpan.FromMilliseconds(_config.TimeoutMs) : (TimeSpan?)null
                };

                // Surrounding quotes and whitespace are trimmed before a case-insensitive compare.
                // For example, a JSON string body with quotes around an ok value matches a
                // constant written in capitals.
                var response = await GetClient(_config.HealthCheckEndpoint).ExecuteAsync(restRequest);

                // If "status" == "OK", return true
                return response.StatusCode == HttpStatusCode.OK &&
                    string.Equals(response.Content?.Trim().Trim('"'), Constants.HEALTH_CHECK_OK_STATUS_RESPONSE, StringComparison.OrdinalIgnoreCase);
            }
            catch (InvalidDirectlyInputAPIServerUrlException)
            {
                // Reports healthy so that the real call runs and reaches the invalid-URL handling
                // in ExecuteAsync.
                return true;
            }
            catch (Exception ex)
            {
                // If needed, log the exception or handle it
                _logger.Warn(ex, "Health check request failed.");
                // Any other failure, timeout included, counts as unhealthy, and ExecuteAsync turns
                // that into OfflineException.
                return false;
            }
        }

        /// <summary>
        /// Called from ExecuteAsync before it sends the request being authorized. If the refresh
        /// fails, that original request is never sent and the refresh's exception reaches its
        /// caller.
        /// </summary>
        private async Task<APIResponseAuthSignin?> RefreshTokenAsync()
        {
            var refreshToken = _userSettingProvider.GetRefreshToken();

            // The refresh token is posted as the JSON body and, because this is the refresh
            // endpoint, also sent as the bearer header. needHealthCheck is true, so a second
            // health probe runs before the refresh.
            var refreshResponse = await ExecuteAsync<ApiResponse<APIResponseAuthSignin>>(_config.AuthRefreshEndpoint, Method.Post, refreshToken, null!, true, skipAuth: true);

            // Each token is stored only when the response carries a non-empty value, so a response
            // without a new refresh token keeps the old one.
            if (!string.IsNullOrEmpty(refreshResponse?.Data?.AccessToken))
            {
                _userSettingProvider.SetAccessToken(refreshResponse!.Data!.AccessToken);
            }

            if(!string.IsNullOrEmpty(refreshResponse?.Data?.RefreshToken))
            {
                _userSettingProvider.SetRefreshToken(refreshResponse!.Data!.RefreshToken);
            }

            // The only caller in this class ignores this return value; the effect that matters is
            // the stored tokens.
            return refreshResponse?.Data;
        }
    }
}
