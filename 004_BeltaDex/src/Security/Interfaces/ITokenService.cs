using System.Threading.Tasks;

namespace BeltaDex.Security.Interfaces
{
    public interface ITokenService
    {
        void InitializeAccessTokenRefresh();
        Task<bool> InitializeLicense();
        Task<bool> RefreshLicense();
        bool IsLicenseValid();
        double GetRemainingDays();
        string GetLicenseStatus();
        bool IsLicenseExpired();
        void InitializeAuthenticationTokenRefresh();
    }
}
