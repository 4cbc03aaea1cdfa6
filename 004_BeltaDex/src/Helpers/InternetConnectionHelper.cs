/*
 * Reports connectivity as true only when NetworkHelper reports an available network and the given
 * API client's health check succeeds.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using APIClient.Helpers;
using APIClient.Interfaces;

namespace BeltaDex.Helpers
{
    public static class InternetConnectionHelper
    {
        public static async Task<bool> CheckInternetAvailability(IRalviTraApiClient client)
        {
            // Step 1. 인터넷 인터페이스 상태 체크
            if (!NetworkHelper.IsNetworkAvailable())
                return false;

            // A null client counts as offline instead of throwing.
            if (client == null)
                return false;

            // Step 2. 서버 Health Check
            if (!await client.HealthCheck())
                return false;                 // 서버 도달 불가

            return true;
        }
    }
}
