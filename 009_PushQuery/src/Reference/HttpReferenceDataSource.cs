using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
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
        /// <summary>한 요청에 묻는 보험코드 수.</summary>
        private const int CodesPerRequest = 200;

        private readonly Func<ApiEndpoint> _endpoint;
        private readonly Func<HttpClient> _httpClient;

        public HttpReferenceDataSource(Func<ApiEndpoint> endpoint, Func<HttpClient> httpClient)
        {
            _endpoint = endpoint;
            _httpClient = httpClient;
        }

        public async Task<IReadOnlyList<ReferencePrice>> GetPricesAsync(IReadOnlyCollection<string> ediCodes, DateTime fromDate, CancellationToken ct = default)
        {
            var prices = new List<ReferencePrice>();
            if (ediCodes == null) return prices;

            // 코드가 수백 개일 수 있어 주소 길이를 넘지 않게 나눠 묻는다.
            var codes = ediCodes.Distinct().ToList();
            for (int i = 0; i < codes.Count; i += CodesPerRequest)
            {
                var path = "api/reference/price-history?ediCodes=" + Uri.EscapeDataString(string.Join(",", codes.Skip(i).Take(CodesPerRequest)))
                           + "&fromDate=" + fromDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                prices.AddRange(await SendAsync<ReferencePrice>(path, ct).ConfigureAwait(false));
            }
            return prices;
        }

        public Task<IReadOnlyList<ReferenceRecall>> GetRecallsAsync(int months, CancellationToken ct = default)
        {
            var path = "api/reference/recalls" + (months > 0 ? "?months=" + months.ToString(CultureInfo.InvariantCulture) : "");
            return SendAsync<ReferenceRecall>(path, ct);
        }

        private async Task<IReadOnlyList<T>> SendAsync<T>(string path, CancellationToken ct)
        {
            var endpoint = _endpoint();
            if (string.IsNullOrWhiteSpace(endpoint?.ApiHost))
                throw new ReferenceUnavailableException("기준정보 서버 주소를 알 수 없습니다.");

            var request = new HttpRequestMessage(HttpMethod.Get, new Uri(endpoint.ApiHost.TrimEnd('/') + "/" + path));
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
