using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace PushQuery.Reference
{
    /// <summary>
    /// 서버의 /api/reference/* 에서 약가 이력과 회수 공표를 읽는다 (Bearer 토큰).
    /// </summary>
    public class HttpReferenceDataSource : IReferenceDataSource
    {
        private readonly Func<ApiEndpoint> _endpoint;
        private readonly Func<HttpClient> _httpClient;

        public HttpReferenceDataSource(Func<ApiEndpoint> endpoint, Func<HttpClient> httpClient)
        {
            _endpoint = endpoint;
            _httpClient = httpClient;
        }

        public async Task<IReadOnlyList<ReferencePrice>> GetPricesAsync(IReadOnlyCollection<string> ediCodes, DateTime fromDate, CancellationToken ct = default)
        {
            if (ediCodes == null || ediCodes.Count == 0) return new List<ReferencePrice>();

            // 코드가 수백 개일 수 있어 본문으로 보낸다.
            var body = JsonConvert.SerializeObject(new
            {
                ediCodes = ediCodes.ToList(),
                fromDate = fromDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
            });
            return await SendAsync<ReferencePrice>(HttpMethod.Post, "api/reference/price-history",
                new StringContent(body, Encoding.UTF8, "application/json"), ct).ConfigureAwait(false);
        }

        public Task<IReadOnlyList<ReferenceRecall>> GetRecallsAsync(int months, CancellationToken ct = default)
        {
            var path = "api/reference/recalls" + (months > 0 ? "?months=" + months.ToString(CultureInfo.InvariantCulture) : "");
            return SendAsync<ReferenceRecall>(HttpMethod.Get, path, null, ct);
        }

        private async Task<IReadOnlyList<T>> SendAsync<T>(HttpMethod method, string path, HttpContent content, CancellationToken ct)
        {
            var endpoint = _endpoint();
            if (string.IsNullOrWhiteSpace(endpoint?.ApiHost))
                throw new ReferenceUnavailableException("기준정보 서버 주소를 알 수 없습니다.");

            var request = new HttpRequestMessage(method, new Uri(endpoint.ApiHost.TrimEnd('/') + "/" + path)) { Content = content };
            if (!string.IsNullOrWhiteSpace(endpoint.AccessToken))
                request.Headers.TryAddWithoutValidation("Authorization", "Bearer " + endpoint.AccessToken);

            try
            {
                using (request)
                using (var response = await _httpClient().SendAsync(request, ct).ConfigureAwait(false))
                {
                    var json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    if (!response.IsSuccessStatusCode)
                        throw new ReferenceUnavailableException("기준정보 조회 실패 (" + (int)response.StatusCode + ")");

                    var envelope = JsonConvert.DeserializeObject<Envelope<T>>(json);
                    if (envelope == null || !envelope.Success)
                        throw new ReferenceUnavailableException(envelope?.Message ?? "기준정보 조회 실패");
                    return envelope.Data ?? new List<T>();
                }
            }
            catch (ReferenceUnavailableException) { throw; }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception ex) { throw new ReferenceUnavailableException("기준정보 서버에 연결하지 못했습니다.", ex); }
        }

        private class Envelope<T>
        {
            public bool Success { get; set; }
            public string Message { get; set; }
            public List<T> Data { get; set; }
        }
    }
}
