/*
 * Carries ProgramSetting's three flags plus the two API server fields also held by UserConfig;
 * auto-run again defaults to true.
 */
namespace AgentModel.Model.WebView2Message
{
    public class ProgramSettingFromWebMessage
    {
        public bool KeepInTaskbarWhenMinimizingWindow { get; set; }
        public bool AlwaysSavePrintOptionsToServer { get; set; }
        public string APIServerSelected { get; set; }
        public string DirectlyInputAPIServerValue { get; set; }
        public bool AutoRunWhenWindowsStarts { get; set; } = true;

    }
}
