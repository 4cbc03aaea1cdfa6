using System.Threading.Tasks;
using AgentModel.Model;
using AgentModel.Model.NamedPipe;
using AgentModel.Model.WebView2Message.vo;

namespace AgentModel.Interfaces
{
    /// <summary>
    /// The user's settings and tokens (implemented by the program's UserSettingProvider); the members its callers use.
    /// </summary>
    public interface IUserSettingProvider
    {
        string GetAccessToken();
        void SetAccessToken(string accessToken);
        string GetRefreshToken();
        void SetRefreshToken(string refreshToken);
        bool IsLocalDrugInfoDBAvailable();
        void SetIsLocalDrugInfoDBAvailable(bool isLocalDrugInfoDBAvailable);
        string GetUserMenuEmail();
        string GetUserMenuName();
        int GetTotalCountOfMedicineDefaultQuantity();
        int GetTotalDosingDateDefaultQuantity();
        int GetNumberOfMedicineKindsDefaultQuantity();
        int GetTotalCountOfPowderAndSyrupsDefaultQuantity();
        string GetDeviceId();
        string GetLicenseToken();
        string GetPublicKey();
        void SetLicenseToken(string licenseToken);
        int GetLicenseUpdatePeriodMin();
        int GetLicenseCheckRemainDay();
        string GetAdvertisementHotLineNumber();
        string GetAdvertisementRemoteSupportUrl();
        string GetHomePageUrl();
        string GetUserPharmName();
        string GetUserBizNo();
        string GetUserPharmPhone();
        string GetUserPharmAddress();
        string GetUserPharmAddressDetail();
        bool GetUserIsShowQRCode();
        bool GetUserIsHospital();
        PrintOptions GetPrintOptionType(bool fillMissingWithDefault = true);
        PrintOptions SetPrintOptionType(PrintOptions optionType);
        ProgramSetting GetProgramSetting();
        void SetProgramSetting(ProgramSetting programSetting);
        string GetUserLogoBase64Blob();
        void SetUserLogoBase64Blob(string logoBase64Blob);
        string GetUserLogoETAG();
        void SetUserLogoETAG(string logoETAG);
        string GetUserStampBase64Blob();
        void SetUserStampBase64Blob(string stampBase64Blob);
        string GetUserStampETAG();
        void SetUserStampETAG(string stampETAG);
        void Logout();
        bool IsLocalPersonalDBAvailable();
        void SetIsLocalPersonalDBAvailable(bool isLocalPersonalDBAvailable);
        string GetAuthenticationToken();
        void SetAuthenticationToken(string authenticationToken);
        string GetAgentSetting();
        AgentModel.Model.WebViewAdapter.Webview2.WebViewMessage GetWebviewMessage();
        int GetDrugImageCacheExpiryDays();
        void SetAgentSetting(string agentSetting);
        string GetPrintLanguageCode();
        void SetPrintLanguageCode(string languageCode);
        TEXT_LANGUAGE GetPrintTextLanguage();
        string GetDrugInfoDbSourceOverride();
        Task LoadUserInfo();
        int GetUserErpKind();
        string GetAPIHost();
        string GetSignalRHubName();
        string GetSizeOption();
        void SetSizeOption(string sizeOption);
        bool GetShowPrintAlert();
        void SetShowPrintAlert(bool showPrintAlert);
        bool GetOneTimePrint();
        void SetOneTimePrint(bool oneTimePrint);
        bool GetContinuousPrint();
        void SetContinuousPrint(bool continuousPrint);
        string GetApiHost();
        int GetTotalCountOfMedicineQuantityLimit();
        void SetTotalCountOfMedicineQuantityLimit(int value);
        int GetTotalDosingDateQuantityLimit();
        void SetTotalDosingDateQuantityLimit(int value);
        int GetNumberOfMedicineKindsQuantityLimit();
        void SetNumberOfMedicineKindsQuantityLimit(int value);
        int GetTotalCountOfPowderAndSyrupsQuantityLimit();
        void SetTotalCountOfPowderAndSyrupsQuantityLimit(int value);
        bool IsUserTokenAvailable();
        bool GetTotalCountOfMedicineChecked();
        void SetTotalCountOfMedicineChecked(bool value);
        bool GetTotalDosingDateChecked();
        void SetTotalDosingDateChecked(bool value);
        bool GetNumberOfMedicineKindsChecked();
        void SetNumberOfMedicineKindsChecked(bool value);
        bool GetTotalCountOfPowderAndSyrupsChecked();
        void SetTotalCountOfPowderAndSyrupsChecked(bool value);
    }
}
