/*
 * Contract for the network checks that NetworkHelper forwards to, implemented by
 * DefaultNetworkHelper.
 */
using System.Threading.Tasks;

namespace APIClient.Interfaces
{
    public interface INetworkHelper
    {
        bool IsNetworkAvailable();
        Task<bool> IsInternetAvailable(string ip, int timeout = 3000);
        string GetActiveIpAddress();

    }
}
