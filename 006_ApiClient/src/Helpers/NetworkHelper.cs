/*
 * Static facade that forwards each network check to a replaceable INetworkHelper, which starts as
 * a DefaultNetworkHelper and can be swapped through Instance.
 */
using System;
using System.Threading.Tasks;
using APIClient.Interfaces;

namespace APIClient.Helpers
{
    public static class NetworkHelper
    {
        // 인터페이스 타입의 Instance
        private static INetworkHelper _instance = new DefaultNetworkHelper();

        public static INetworkHelper Instance
        {
            get => _instance;
            // Rejecting null keeps the forwarding methods from failing on a null instance.
            set => _instance = value ?? throw new ArgumentNullException(nameof(value));
        }

        // 인스턴스 메서드 호출 위임
        public static bool IsNetworkAvailable()
            => Instance.IsNetworkAvailable();

        public static Task<bool> IsInternetAvailable(string ip, int timeout = 3000)
            => Instance.IsInternetAvailable(ip, timeout);

        public static string GetActiveIpAddress()
           => Instance.GetActiveIpAddress();
    }

}
