/*
 * Holds three window and startup flags; auto-run defaults to on, the others to off.
 */
namespace AgentModel.Model
{
    public class ProgramSetting
    {
        public bool KeepInTaskbarWhenMinimizingWindow { get; set; }
        public bool AutoRunWhenWindowsStarts { get; set; } = true;
        public bool AlwaysSavePrintOptionsToServer { get; set; }
    }
}
