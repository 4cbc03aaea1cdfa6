/*
 * Holds the process-wide ProgramSetting, loaded once in the static constructor from the resolved
 * IUserSettingProvider. When nothing is stored, defaults are created (autorun on, keep-in-taskbar
 * off, always-save-to-server off) and written back. When resolving or loading throws, equal
 * defaults are used in memory only. SaveConfig persists through the provider before replacing the
 * cached instance, and GetConfig hands out that shared instance.
 */
using System;
using Newtonsoft.Json;
using AgentModel.Model;

namespace BeltaDex.Helpers
{
    public static class ProgramSettingConfig
    {
        static ProgramSetting _config;

        static ProgramSettingConfig()
        {
            try
            {
                var settingProvider = ServiceResolver.Resolve<AgentModel.Interfaces.IUserSettingProvider>();

                var programSetting = settingProvider.GetProgramSetting();

                if (programSetting != null)
                {
                    _config = programSetting;
                }
                else
                {
                    _config = new ProgramSetting
                    {
                        AutoRunWhenWindowsStarts = true,
                        KeepInTaskbarWhenMinimizingWindow = false,
                        AlwaysSavePrintOptionsToServer = false
                    };

                    // If this write-back throws, the catch replaces _config with a separate but
                    // equal default object.
                    settingProvider.SetProgramSetting(_config);
                }
            }
            catch (Exception)
            {
                _config = new ProgramSetting
                {
                    AutoRunWhenWindowsStarts = true,
                    KeepInTaskbarWhenMinimizingWindow = false,
                    AlwaysSavePrintOptionsToServer = false
                };
            }
        }
        public static string ReadConfigJson()
        {
            return JsonConvert.SerializeObject(_config, Newtonsoft.Json.Formatting.Indented);
        }

        public static void SaveConfig(ProgramSetting config)
        {
            var settingProvider = ServiceResolver.Resolve<AgentModel.Interfaces.IUserSettingProvider>();
            settingProvider.SetProgramSetting(config);
            // Runs only after a successful save, so a throwing provider leaves the cached setting
            // unchanged.
            _config = config;
        }

        public static ProgramSetting GetConfig()
        {
            return _config;
        }
    }
}
