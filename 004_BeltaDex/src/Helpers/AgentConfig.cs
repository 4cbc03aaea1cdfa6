/*
 * Holds the agent's user configuration as a lazily loaded, process-wide cache. The first GetConfig
 * or ReadConfigJson call loads the stored JSON through the resolved IUserSettingProvider. It falls
 * back to built-in defaults when the app is shutting down, no provider is registered, loading
 * fails, or nothing is stored; in the last case the defaults are also written back. SaveConfig
 * persists new JSON first and then replaces the cache. SeedDigitalBagReceiptOptions is a separate
 * one-time migration that fills digital-bag receipt options from their shared counterparts in the
 * server's print options.
 */
using AgentModel.Interfaces;
using AgentModel.Model;
using AgentModel.Model.WebView2Message.vo;
using AgentModel.Common;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;
using BeltaDex.Common;
using System.Text.Json;
using System;

namespace BeltaDex.Helpers
{
    public static class AgentConfig
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Volatile so the unlocked null check in EnsureInitialized sees an instance fully assigned
        /// by another thread; null means not loaded yet.
        /// </summary>
        private static volatile UserConfig userConfig;

        private static readonly object _lock = new object();

        /// <summary>
        /// 설정값 초기화여부를 체크하고, 초기화가 되지 않았다면 초기화합니다.
        /// </summary>
        private static void EnsureInitialized()
        {
            // Fast path without the lock; the second check inside the lock keeps two threads that
            // both saw null from loading twice.
            if (userConfig != null) return;

            lock (_lock)
            {
                if (userConfig != null) return;
                // 앱 종료 중에는 설정 저장소에 접근하지 않고 기본값으로 폴백한다.
                if (AppState.IsShuttingDown)
                {
                    // The default is cached, so later reads keep returning defaults instead of
                    // retrying the store until SaveConfig replaces them.
                    userConfig = CreateDefaultConfig();
                    return;
                }
                try
                {
                    var userSetting = ServiceResolver.Resolve<IUserSettingProvider>();
                    if (userSetting == null)
                    {
                        userConfig = CreateDefaultConfig();
                        return;
                    }
                    string config = userSetting.GetAgentSetting();

                    if (!string.IsNullOrEmpty(config))
                    {
                        userConfig = JsonConvert.DeserializeObject<UserConfig>(config);
                    }
                    else
                    {
                        userConfig = CreateDefaultConfig();

                        // Writing the defaults back means the next start finds stored settings and
                        // takes the deserialize branch.
                        string json = JsonConvert.SerializeObject(userConfig, Formatting.Indented);
                        userSetting.SetAgentSetting(json);
                    }
                }
                catch (Exception ex)
                {
                    logger.Error(ex, "EnsureInitialized failed");
                    // Any failure, including malformed stored JSON, leaves defaults in the cache;
                    // the stored value is not overwritten here.
                    userConfig = CreateDefaultConfig();
                }
            }
        }

        /// <summary>
        /// 기본 설정 생성
        /// </summary>
        /// <returns></returns>
        private static UserConfig CreateDefaultConfig()
        {
            return new UserConfig
            {
                IsPrintByPrinter = true,
                SelectedPaperSizeName = "A4",
                // A4
                A4SelectedPrinterName = "",
                A4TrayName = "",
                A4HeadMargin = 0,
                A4FootMargin = 0,
                A4LeftMargin = 0,
                A4RightMargin = 0,
                // A5
                A5SelectedPrinterName = "",
                A5TrayName = "",
                A5HeadMargin = 0,
                A5FootMargin = 0,
                A5LeftMargin = 0,
                A5RightMargin = 0,
                A5PrintStartTop = 0,
                A5PrintStartLeft = 0,
                A5PaperSizeName = "a4",
                // 공통 
                IsRotate180Degree = false,
                A5Orientation = "portrait",
                PDFSavePath = "",
                IsSaveAsPDF = false,
                SavePeriod = "permanentStorage",
                APIServerSelected = "operationServer",
                DirectlyInputAPIServerValue = ""
            };
        }

        /// <summary>
        /// 현재 설정값 가져오기
        /// </summary>
        /// <returns></returns>
        public static UserConfig GetConfig()
        {
            EnsureInitialized();

            return userConfig;
        }

        /// <summary>
        /// 현재 설정값 JSON(Indented) 문자열 반환
        /// </summary>
        public static string ReadConfigJson()
        {
            EnsureInitialized();
            return JsonConvert.SerializeObject(userConfig, Formatting.Indented);
        }

        /// <summary>
        /// 설정값 저장
        /// </summary>
        /// <param name="config"></param>
        public static void SaveConfig(string config)
        {
            // 앱 종료 중에는 저장하지 않는다.
            if (AppState.IsShuttingDown) return;

            try
            {
                var userSetting = ServiceResolver.Resolve<IUserSettingProvider>();
                if (userSetting == null) return;
                // The store is written before the cache is refreshed. If deserialization then
                // throws, the new text stays persisted, the cache keeps the previous object, and
                // the error is only logged.
                userSetting.SetAgentSetting(config);
                userConfig = JsonConvert.DeserializeObject<UserConfig>(config);
            }
            catch (Exception ex)
            {
                logger.Error(ex, "SaveConfig failed");
            }
        }

        /// <summary>
        /// 1회 로그인 후 로컬 전자가방 옵션이 없을 때 서버 Print Options를 기존 영수증 항목으로 보조 채움
        /// </summary>
        /// <param name="raw">서버에서 받은 DB 원본 Print Options JSON</param>
        /// <returns>보조 채움을 반영한 Print Options; 원본이 없거나 실패하면 null</returns>
        public static PrintOptions SeedDigitalBagReceiptOptions(string raw)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(raw))
                {
                    AgentConfig.logger.Info("No stored Print Options from server. Skip");
                    return null;
                }

                // A JObject lets individual keys be read and written in place, and its text keeps
                // every key when saved back, not just those PrintOptions models.
                var root = JObject.Parse(raw);

                var rootElement = JsonDocument.Parse(raw).RootElement;
                System.Text.Json.JsonSerializer.Serialize(rootElement, new JsonSerializerOptions
                {
                    WriteIndented = true
                });

                // Counts copied values; a nonzero count is what makes the settings get rewritten.
                var seeded = 0;
                // Example: with three split keys where one digital-bag key is missing or JSON null
                // and its shared key holds a value, that value is copied across, seeded ends at 1
                // and the merged JSON is saved. A bag key that already has any non-null value is
                // left untouched, even if the shared value differs.
                foreach (var key in ReceiptOptionKeys.SplitKeys)
                {
                    var bagKey = ReceiptOptionKeys.ToDigitalBagKey(key);
                    var bagValue = root[bagKey];

                    // 전자가방 키 값이 없을 때만 공통 키 값을 복사한다.
                    if (bagValue == null || bagValue.Type == JTokenType.Null)
                    {
                        var plainValue = root[key];
                        if (plainValue != null && plainValue.Type != JTokenType.Null)
                        {
                            // A deep copy is stored under the bag key; the shared key keeps its
                            // own value.
                            root[bagKey] = plainValue.DeepClone();
                            seeded++;
                        }
                    }
                }

                if (seeded == 0)
                {
                    AgentConfig.logger.Info("No migration print options needed after the first login");
                }
                else
                {
                    // Saved in compact form and only when something was copied, so later logins
                    // with complete options don't rewrite the settings.
                    Properties.Settings.Default.PrintOptionType = root.ToString(Formatting.None);
                    UserConfigMigrationHelper.SafeSaveSettings();

                    AgentConfig.logger.Info($"Seeded {seeded} digital-bag receipt options from shared values after the first login");
                }
                // The merged object is returned whether or not anything was seeded; null comes
                // only from blank input or an exception such as unparsable JSON.
                return JsonConvert.DeserializeObject<PrintOptions>(root.ToString());
            }
            catch (Exception ex)
            {
                AgentConfig.logger.Error(ex, "Unexpected error while seeding digital-bag receipt options after the first login");
                return null;
            }
        }
    }
}
