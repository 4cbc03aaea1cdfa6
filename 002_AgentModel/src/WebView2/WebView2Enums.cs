namespace AgentModel.WebView2
{
    public enum WebMessageType
    {
        ReactIsReady,
        GetPrintOptionInfo,
        SavePrintOptionInfo,
        GetPreviewPrescriptionGuide,
        SearchDrugInfo,
        RefreshPage,
        UpdateProgramSetting,
        Exit,
        OpenDebugFolder,
        OpenDebugLog,
        OpenUpdateHistory,
        OpenSettingsConfig,
        SendLog,
        OpenUrl,
        SwitchMenuTab,
        ForceLogout,
        Logout,
        SelectPdfSavePath,
        OpenWindowsPrintSettings,
        SelectPaperNamesBySettingInfo,
        LoadPrintSettings,
        EnglishModeChanged
    }

    public enum AdWebMessageType
    {
        ClickEvent,
        InformationRequest
    }

    public enum PathType
    {
    }

    public enum RouteType
    {
    }

    public enum WebLayerType
    {
    }
}
