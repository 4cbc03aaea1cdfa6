/*
 * Answers network questions from the local machine: whether any interface reports connectivity,
 * whether a host answers a ping in time, and which IPv4 address the first active non-loopback
 * interface holds. Each check catches its exceptions and returns false or the loopback address
 * instead.
 */
using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading.Tasks;
using APIClient.Interfaces;

namespace APIClient.Helpers
{
    public class DefaultNetworkHelper : INetworkHelper
    {

        public bool IsNetworkAvailable()
        {
            return NetworkInterface.GetIsNetworkAvailable();
        }

        /// <summary>
        /// The timeout is in milliseconds and goes straight to SendPingAsync; an invalid host or
        /// any other failure yields false.
        /// </summary>
        public async Task<bool> IsInternetAvailable(string ip, int timeout = 3000)
        {
            try
            {
                using (var ping = new System.Net.NetworkInformation.Ping())
                {
                    var reply = await ping.SendPingAsync(ip, timeout);
                    return reply.Status == IPStatus.Success;
                }
            }
            catch
            {
                return false;
            }
        }
        public string GetActiveIpAddress()
        {
            try
            {
                foreach (var ni in NetworkInterface.GetAllNetworkInterfaces())
                {
                    // 활성화된 네트워크 인터페이스만 검사
                    if (ni.OperationalStatus == OperationalStatus.Up
                        && ni.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                    {
                        var ipProps = ni.GetIPProperties();
                        // Only IPv4 addresses count, so an IPv6-only interface is skipped, and the
                        // enumeration order decides which address wins.
                        var addr = ipProps.UnicastAddresses.FirstOrDefault(a =>
                            a.Address.AddressFamily == AddressFamily.InterNetwork);
                        if (addr != null)
                            return addr.Address.ToString();
                    }
                }
                // 못 찾으면 로컬 루프백 반환
                return "127.0.0.1";
            }
            catch
            {
                return "127.0.0.1";
            }
        }
    }
}
