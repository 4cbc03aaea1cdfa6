/*
 * Keeps the agent's per-user state in the application's Settings.Default store, plus a separate
 * config.json file of print and API-server preferences. Most members are thin getters and setters,
 * and each setter persists through UserConfigMigrationHelper.SafeSaveSettings; some skip the save
 * when the value has not changed. Tokens are held in protected form: a getter unprotects the
 * stored value, re-protects one found as a plain JWT, and clears one that throws
 * CryptographicException. Reading the agent setting falls back from config.json to the
 * AgentSetting copy in Settings.Default and then to AppDefaults, repairing out-of-range fields
 * with ValidateUserConfig. Many getters first call EnsureConfigLoaded, so a settings store that
 * fails to load goes to ConfigRecoveryService before any value is read.
 */
using AgentModel.Common;
using AgentModel.Interfaces;
using AgentModel.Model;
using AgentModel.Model.API.Responses.User;
using AgentModel.Model.NamedPipe;
using AgentModel.Model.WebView2Message.vo;
using APIClient.Interfaces;
using Newtonsoft.Json;
using NLog;
using BeltaDex.Helpers;
using BeltaDex.Properties;
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Utils;

namespace BeltaDex.Providers
{
    /// <summary>
    /// Holds no state of its own apart from the logger and the config path; every value lives in
    /// Settings.Default or in config.json, so two instances see and change the same data.
    /// </summary>
    public class UserSettingProvider : IUserSettingProvider
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Location of config.json, the file read by GetAgentSetting and written by SetAgentSetting
        /// and RestoreDefaultConfig; the same JSON is also backed up as a string in
        /// Settings.Default.AgentSetting.
        /// </summary>
        private readonly string configPath = AgentModel.Common.Constants.CONFIG_JSON_PATH;

        public string GetAccessToken()
        {
            // Runs before the stored value is read, so a settings store that throws
            // ConfigurationErrorsException is recovered first rather than surfacing here.
            EnsureConfigLoaded();
            string encryptedToken = Settings.Default.AccessToken;
            if (string.IsNullOrWhiteSpace(encryptedToken))
            {
                // Null, empty and whitespace-only stored values all mean no token.
                return null;
            }

            try
            {
                // A value in JWT format is a plain token, so EnsureTokenIsProtected stores its
                // protected form and returns the plain token unchanged; any other value is taken
                // to be the protected Base64 form and is unprotected to give the token back.
                return JwtHelper.IsJwtFormat(encryptedToken)
                    ? EnsureTokenIsProtected(encryptedToken, nameof(Settings.Default.AccessToken))
                    : DpapiHelper.UnprotectFromBase64(encryptedToken);
            }
            catch (CryptographicException ex)
            {
                // A stored value that cannot be unprotected is cleared and saved, so later calls
                // return null at the emptiness check instead of failing again.
                logger.Warn(ex, "Stored access token can no longer be decrypted. Clearing the token.");
                Settings.Default.AccessToken = null;
                UserConfigMigrationHelper.SafeSaveSettings();
                return null;
            }
            catch (Exception ex)
            {
                // Any other failure returns null but leaves the stored value in place, so the same
                // error can recur on the next call.
                logger.Error(ex, $"Error getting access token: {ex.Message}");
                return null;
            }
        }

        public void SetAccessToken(string accessToken)
        {
            // Blank input is ignored with a warning, so this setter cannot clear the token; Logout
            // clears it by assigning null directly.
            SetAndProtectTokenIfNeeded(accessToken, nameof(Settings.Default.AccessToken));
        }

        /// <summary>
        /// Same read, re-protect and clear-on-failure sequence as GetAccessToken, applied to the
        /// refresh token.
        /// </summary>
        public string GetRefreshToken()
        {
            EnsureConfigLoaded();
            string encryptedToken = Settings.Default.RefreshToken;
            if (string.IsNullOrWhiteSpace(encryptedToken))
            {
                return null;
            }

            try
            {
                return JwtHelper.IsJwtFormat(encryptedToken)
                    ? EnsureTokenIsProtected(encryptedToken, nameof(Settings.Default.RefreshToken))
                    : DpapiHelper.UnprotectFromBase64(encryptedToken);
            }
            catch (CryptographicException ex)
            {
                logger.Warn(ex, "Stored refresh token can no longer be decrypted. Clearing the token.");
                Settings.Default.RefreshToken = null;
                UserConfigMigrationHelper.SafeSaveSettings();
                return null;
            }
            catch (Exception ex)
            {
                logger.Error(ex, $"Error getting refresh token: {ex.Message}");
                return null;
            }
        }

        public void SetRefreshToken(string refreshToken)
        {
            SetAndProtectTokenIfNeeded(refreshToken, nameof(Settings.Default.RefreshToken));
        }

        public bool IsLocalDrugInfoDBAvailable()
        {
            return Settings.Default.IsLocalDrugInfoDBAvailable;
        }

        /// <summary>
        /// Returns early when the flag already has the requested value, so repeated calls cause no
        /// save.
        /// </summary>
        public void SetIsLocalDrugInfoDBAvailable(bool isLocalDrugInfoDBAvailable)
        {
            if (Settings.Default.IsLocalDrugInfoDBAvailable == isLocalDrugInfoDBAvailable)
            {
                return;
            }
            Settings.Default.IsLocalDrugInfoDBAvailable = isLocalDrugInfoDBAvailable;
            UserConfigMigrationHelper.SafeSaveSettings();
        }

        public string GetUserMenuEmail()
        {
            return Settings.Default.UserMenuEmail;
        }

        /// <summary>
        /// True when at least one of the two tokens is usable. Each token counts as invalid when it
        /// is missing, when JwtHelper finds no expiration in it, or when that expiration is earlier
        /// than now in UTC.
        /// </summary>
        public bool IsUserTokenAvailable()
        {
            EnsureConfigLoaded();
            // The `is var` pattern always matches and only captures the expiration, so each line
            // reduces to: empty token, or an expiration that is null or already past. Each getter
            // is called twice here, and each call can re-protect and save a plain stored token.
            bool isAccessTokenInvalid = string.IsNullOrEmpty(GetAccessToken()) || (JwtHelper.GetTokenExpirationInUtc(GetAccessToken()) is var exp1) && (exp1 == null || exp1 < DateTime.UtcNow);
            bool isRefreshTokenInvalid = string.IsNullOrEmpty(GetRefreshToken()) || (JwtHelper.GetTokenExpirationInUtc(GetRefreshToken()) is var exp2) && (exp2 == null || exp2 < DateTime.UtcNow);

            // Example: an access token that expired an hour ago and a refresh token that is still
            // valid give isAccessTokenInvalid true and isRefreshTokenInvalid false, so the method
            // returns true; it returns false only when both are invalid.
            return !isAccessTokenInvalid || !isRefreshTokenInvalid;
        }

        public void SetUserMenuEmail(string email)
        {
            Settings.Default.UserMenuEmail = email;
            UserConfigMigrationHelper.SafeSaveSettings();
        }

        public string GetUserMenuName()
        {
            return Settings.Default.UserMenuName;
        }

        public void SetUserMenuName(string name)
        {
            Settings.Default.UserMenuName = name;
            UserConfigMigrationHelper.SafeSaveSettings();
        }

        public int GetTotalCountOfMedicineDefaultQuantity()
        {
            return Settings.Default.TotalCountOfMedicineDefaultQuantity;
        }

        public int GetTotalDosingDateDefaultQuantity()
        {
            return Settings.Default.TotalDosingDateDefaultQuantity;
        }

        public int GetNumberOfMedicineKindsDefaultQuantity()
        {
            return Settings.Default.NumberOfMedicineKindsDefaultQuantity;
        }

        public int GetTotalCountOfPowderAndSyrupsDefaultQuantity()
        {
            return Settings.Default.TotalCountOfPowderAndSyrupsDefaultQuantity;
        }

        public string GetDeviceId()
        {
            EnsureConfigLoaded();
            // The ID is produced by DeviceIdentity only while the stored value is null or empty;
            // after the first save every later call returns the persisted value.
            if (string.IsNullOrEmpty(Settings.Default.DeviceId))
            {
                Settings.Default.DeviceId = DeviceIdentity.GetDeviceId(); // Generate once and persist
                UserConfigMigrationHelper.SafeSaveSettings();
            }

            return Settings.Default.DeviceId;
        }

        /// <summary>
        /// Same read, re-protect and clear-on-failure sequence as GetAccessToken, applied to the
        /// license token.
        /// </summary>
        public string GetLicenseToken()
        {
            EnsureConfigLoaded();
            string encryptedToken = Settings.Default.LicenseToken;
            if (string.IsNullOrWhiteSpace(encryptedToken))
            {
                return null;
            }

            try
            {
                return JwtHelper.IsJwtFormat(encryptedToken)
                    ? EnsureTokenIsProtected(encryptedToken, nameof(Settings.Default.LicenseToken))
                    : DpapiHelper.UnprotectFromBase64(encryptedToken);
            }
            catch (CryptographicException ex)
            {
                logger.Warn(ex, "Stored license token can no longer be decrypted. Clearing the token.");
                Settings.Default.LicenseToken = null;
                UserConfigMigrationHelper.SafeSaveSettings();
                return null;
            }
            catch (Exception ex)
            {
                logger.Error(ex, $"Error getting license token: {ex.Message}");
                return null;
            }
        }

        public string GetPublicKey()
        {
            return Settings.Default.PublicKey;
        }

        public void SetLicenseToken(string licenseToken)
        {
            SetAndProtectTokenIfNeeded(licenseToken, nameof(Settings.Default.LicenseToken));
        }

        public int GetLicenseUpdatePeriodMin()
        {
            return Settings.Default.LicenseUpdatePeriodMin;
        }

        public int GetLicenseCheckRemainDay()
        {
            return Settings.Default.LicenseCheckRemainDay;
        }

        public string GetAdvertisementHotLineNumber()
        {
            return Settings.Default.AdvertisementHotLineNumber;
        }

        public string GetAdvertisementRemoteSupportUrl()
        {
            return Settings.Default.AdvertisementRemoteSupportUrl;
        }

        public string GetHomePageUrl()
        {
            return Settings.Default.HomePageUrl;
        }

        public string GetUserPharmName()
        {
            return Settings.Default.UserPharmName;
        }

        public void SetUserPharmName(string pharmName)
        {
            Settings.Default.UserPharmName = pharmName;
            UserConfigMigrationHelper.SafeSaveSettings();
        }

        public string GetUserMobilePhone()
        {
            return Settings.Default.UserMobilePhone;
        }

        public void SetUserMobilePhone(string mobilePhone)
        {
            Settings.Default.UserMobilePhone = mobilePhone;
            UserConfigMigrationHelper.SafeSaveSettings();
        }

        public string GetUserBizNo()
        {
            return Settings.Default.UserBizNo;
        }

        public void SetUserBizNo(string bizNo)
        {
            Settings.Default.UserBizNo = bizNo;
            UserConfigMigrationHelper.SafeSaveSettings();
        }

        public string GetUserPharmPhone()
        {
            return Settings.Default.UserPharmPhone;
        }

        public void SetUserPharmPhone(string pharmPhone)
        {
            Settings.Default.UserPharmPhone = pharmPhone;
            UserConfigMigrationHelper.SafeSaveSettings();
        }

        public void SetUserPharmAddress(string pharmAddress)
        {
            Settings.Default.UserPharmAddress = pharmAddress;
            UserConfigMigrationHelper.SafeSaveSettings();
        }
        public string GetUserPharmAddress()
        {
            return Settings.Default.UserPharmAddress;
        }
        public void SetUserPharmAddressDetail(string pharmAddressDetail)
        {
            Settings.Default.UserPharmAddressDetail = pharmAddressDetail;
            UserConfigMigrationHelper.SafeSaveSettings();
        }
        public string GetUserPharmAddressDetail()
        {
            return Settings.Default.UserPharmAddressDetail;
        }
        public void SetUserIsShowQRCode(bool isShowQRCode)
        {
            Settings.Default.UserIsShowQRCode = isShowQRCode;
            UserConfigMigrationHelper.SafeSaveSettings();
        }
        public bool GetUserIsShowQRCode()
        {
            return Settings.Default.UserIsShowQRCode;
        }
        public void SetUserIsHospital(bool isHospital)
        {
            Settings.Default.UserIsHospital = isHospital;
            UserConfigMigrationHelper.SafeSaveSettings();
        }
        public bool GetUserIsHospital()
        {
            return Settings.Default.UserIsHospital;
        }

        /// <summary>
        /// With fillMissingWithDefault false, the deserialized object is returned as stored.
        /// Otherwise every readable and writable public property that is null gets a value, so
        /// callers get no null properties back.
        /// </summary>
        public PrintOptions GetPrintOptionType(bool fillMissingWithDefault = true)
        {
            EnsureConfigLoaded();
            var storedOptionsJson = Properties.Settings.Default.PrintOptionType;
            logger.Info($"Retrieving local Print Options...");
            // An absent stored value gives the defaults from AppDefaults rather than null; only a
            // deserialization or reflection failure returns null.
            if (string.IsNullOrWhiteSpace(storedOptionsJson))
            {
                logger.Info("No local Print Option found, returning default Print Option");
                return AppDefaults.DefaultPrintOptions;
            }

            try
            {

                var printOpt = JsonConvert.DeserializeObject<PrintOptions>(storedOptionsJson);

                // 기본값 보완: 각 프로퍼티 중 null인 경우 DefaultPrintOptions 값으로 채움
                var defaults = AppDefaults.DefaultPrintOptions;
                // Newtonsoft returns null for a stored JSON literal null, and that case is also
                // answered with the defaults.
                if (printOpt == null)
                {
                    logger.Warn("Deserialized PrintOptions is null. Returning default.");
                    return defaults;
                }

                if (!fillMissingWithDefault)
                    return printOpt;

                // Properties are discovered by reflection, so a property added to PrintOptions
                // takes part in this filling without changes here.
                var properties = typeof(PrintOptions).GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);

                foreach (var prop in properties)
                {
                    // Read-only or write-only properties are skipped because they can be neither
                    // compared nor assigned.
                    if (!prop.CanRead || !prop.CanWrite)
                        continue;

                    var currentValue = prop.GetValue(printOpt);
                    var defaultValue = prop.GetValue(defaults);

                    // A non-nullable value-type property can never read as null, so only reference
                    // types and Nullable<T> properties reach either branch.
                    if (currentValue == null && defaultValue != null)
                    {
                        prop.SetValue(printOpt, defaultValue);
                    }
                    else if (currentValue == null && defaultValue == null)
                    {
                        // Reached when both the stored object and the defaults leave the property
                        // null, so a value is built from the property's type instead.
                        var propType = prop.PropertyType;
                        object newValue = null;

                        // 문자열 타입 기본값
                        if (propType == typeof(string))
                        {
                            newValue = ""; // Nullable string 기본값
                        }
                        else
                        {
                            // Enum 또는 일반 타입 처리
                            var underlyingType = Nullable.GetUnderlyingType(propType) ?? propType;

                            // For an enum, the first element returned by Enum.GetValues is used;
                            // an enum with no members falls back to Activator.CreateInstance,
                            // which gives the value zero.
                            if (underlyingType.IsEnum)
                            {
                                // Enum이면 첫 번째 값
                                var enumValues = Enum.GetValues(underlyingType);
                                newValue = enumValues.Length > 0 ? enumValues.GetValue(0) : Activator.CreateInstance(underlyingType);
                            }
                            else
                            {
                                // Gives the zero value for value types such as int or bool. A
                                // reference type without a public parameterless constructor throws
                                // here, and the catch below then makes the whole method return
                                // null.
                                newValue = Activator.CreateInstance(underlyingType);
                            }

                            // Nullable<T>이었다면 원본 타입으로 캐스팅
                            if (Nullable.GetUnderlyingType(propType) != null && !underlyingType.IsEnum)
                            {
                                // The value created from the underlying type already has that
                                // type, so this conversion keeps the value as it is before it is
                                // assigned to the Nullable<T> property.
                                newValue = Convert.ChangeType(newValue, underlyingType);
                            }
                        }

                        if (newValue != null)
                        {
                            prop.SetValue(printOpt, newValue);
                        }
                    }
                }

                // The returned instance is the one just deserialized, with the filled values
                // applied in memory; nothing here writes them back to Settings.Default.
                return printOpt;
            }
            catch (Exception e)
            {
                // Unlike the empty case, a failure yields null, so callers need a null check here
                // as well as a defaults path.
                logger.Error(e, $"Deserialize Local Print Option failed");
                return null;
            }


        }

        /// <summary>
        /// Fills null properties by the same rules as GetPrintOptionType and mutates the caller's
        /// object in place, then stores it as JSON and returns the same instance. Returns null when
        /// reflection, serialization or saving throws.
        /// </summary>
        public PrintOptions SetPrintOptionType(PrintOptions optionType)
        {
            var defaultOptions = AppDefaults.DefaultPrintOptions;
            logger.Info($"Saving local Print Option");
            try
            {
                // 1. 프로퍼티 목록 조회 (리플렉션 사용)
                var properties = typeof(PrintOptions).GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);

                // 2. 누락된 값 채우기
                foreach (var prop in properties)
                {
                    if (!prop.CanRead || !prop.CanWrite)
                        continue;

                    // The defaults object is read once per property, so a property whose default
                    // is non-null always ends up with that default rather than an empty or zero
                    // value.
                    var currentValue = prop.GetValue(optionType);
                    var defaultValue = prop.GetValue(defaultOptions);

                    if (currentValue == null && defaultValue != null)
                    {
                        prop.SetValue(optionType, defaultValue);
                    }
                    else if (currentValue == null && defaultValue == null)
                    {
                        var propType = prop.PropertyType;
                        object newValue = null;

                        // 문자열 타입 기본값
                        if (propType == typeof(string))
                        {
                            newValue = ""; // Nullable string 기본값
                        }
                        else
                        {
                            // Enum 또는 일반 타입 처리
                            var underlyingType = Nullable.GetUnderlyingType(propType) ?? propType;

                            if (underlyingType.IsEnum)
                            {
                                // Enum이면 첫 번째 값
                                var enumValues = Enum.GetValues(underlyingType);
                                newValue = enumValues.Length > 0 ? enumValues.GetValue(0) : Activator.CreateInstance(underlyingType);
                            }
                            else
                            {
                                newValue = Activator.CreateInstance(underlyingType);
                            }

                            // Nullable<T>이었다면 원본 타입으로 캐스팅
                            if (Nullable.GetUnderlyingType(propType) != null && !underlyingType.IsEnum)
                            {
                                newValue = Convert.ChangeType(newValue, underlyingType);
                            }
                        }

                        if (newValue != null)
                        {
                            prop.SetValue(optionType, newValue);
                        }
                    }
                }

                // 3. JSON 직렬화
                var json = JsonConvert.SerializeObject(optionType);
                // The whole object replaces the stored JSON; fields are not merged with the
                // previous stored value.
                Properties.Settings.Default.PrintOptionType = json;
                UserConfigMigrationHelper.SafeSaveSettings();

                logger.Info($"Local Print Option saved successfully");
                // Returning the instance lets a caller use the filled values without reading them
                // back again.
                return optionType;
            }
            catch (Exception e)
            {
                logger.Error(e, $"Saving local Print Option failed");
                return null;
            }
        }


        /// <summary>
        /// Reads the program setting JSON from Settings.Default. When nothing is stored it returns
        /// a fresh object with auto-run, keep-in-taskbar and always-save-print-options to server
        /// set to true, and on a deserialization failure it returns null.
        /// </summary>
        public ProgramSetting GetProgramSetting()
        {
            EnsureConfigLoaded();
            var programSettingJson = Properties.Settings.Default.ProgramSetting;
            logger.Info($"Retrieving local Program Settings...");
            if (string.IsNullOrWhiteSpace(programSettingJson))
            {
                logger.Info("No local Program Setting found, returning default ProgramSetting");
                return new ProgramSetting()
                {
                    AutoRunWhenWindowsStarts = true,
                    KeepInTaskbarWhenMinimizingWindow = true,
                    AlwaysSavePrintOptionsToServer = true,
                };
            }

            try
            {
                // A stored JSON literal null also deserializes to null here, with no fallback to
                // the default object.
                return JsonConvert.DeserializeObject<ProgramSetting>(Properties.Settings.Default.ProgramSetting);
            }
            catch (Exception e)
            {
                logger.Error(e, $"Deserialize Local Program Setting failed");
                return null;
            }
        }
        /// <summary>
        /// Serializes whatever is passed, including null, and replaces the stored value; failures
        /// are logged and swallowed, so the caller is not told whether the save happened.
        /// </summary>
        public void SetProgramSetting(ProgramSetting programSetting)
        {
            logger.Info($"Saving local Program Setting");
            try
            {
                var json = JsonConvert.SerializeObject(programSetting);
                Properties.Settings.Default.ProgramSetting = json;
                UserConfigMigrationHelper.SafeSaveSettings();
                logger.Info($"Local Program Setting saved successfully");
            }
            catch (Exception e)
            {
                logger.Error(e, $"Saving local Program Setting failed");
            }
        }


        public string GetUserLogoBase64Blob()
        {
            return Settings.Default.UserLogoBase64Blob;
        }
        public void SetUserLogoBase64Blob(string logoBase64Blob)
        {
            Settings.Default.UserLogoBase64Blob = logoBase64Blob;
            UserConfigMigrationHelper.SafeSaveSettings();
        }


        public string GetUserLogoETAG()
        {
            return Settings.Default.UserLogoETAG;
        }
        public void SetUserLogoETAG(string logoETAG)
        {
            if (Settings.Default.UserLogoETAG == logoETAG)
            {
                return;
            }
            Settings.Default.UserLogoETAG = logoETAG;
            UserConfigMigrationHelper.SafeSaveSettings();
        }


        public string GetUserStampBase64Blob()
        {
            return Settings.Default.UserStampBase64Blob;
        }
        public void SetUserStampBase64Blob(string stampBase64Blob)
        {
            Settings.Default.UserStampBase64Blob = stampBase64Blob;
            UserConfigMigrationHelper.SafeSaveSettings();
        }


        public string GetUserStampETAG()
        {
            return Settings.Default.UserStampETAG;
        }
        public void SetUserStampETAG(string stampETAG)
        {
            if (Settings.Default.UserStampETAG == stampETAG)
            {
                return;
            }
            Settings.Default.UserStampETAG = stampETAG;
            UserConfigMigrationHelper.SafeSaveSettings();
        }

        /// <summary>
        /// Clears the sign-in tokens and the cached profile, logo and stamp data in one batch and
        /// saves once. AuthenticationToken, DeviceId, DeviceDescription and the print and program
        /// settings are not touched.
        /// </summary>
        public void Logout()
        {
            Settings.Default.AccessToken = null;
            Settings.Default.RefreshToken = null;
            Settings.Default.LicenseToken = null;
            Settings.Default.UserMenuName = null;
            Settings.Default.UserMenuEmail = null;
            Settings.Default.UserPharmName = null;
            Settings.Default.UserMobilePhone = null;
            Settings.Default.UserBizNo = null;
            Settings.Default.UserPharmPhone = null;
            Settings.Default.UserLogoBase64Blob = null;
            Settings.Default.UserLogoETAG = null;
            Settings.Default.UserStampBase64Blob = null;
            Settings.Default.UserStampETAG = null;
            // 99 is the same value UpdateUserInfoSettings stores when the server gives no ERP
            // kind, so a signed-out user and a user without one look alike.
            Settings.Default.UserErpKind = 99;
            Settings.Default.UserPharmAddress = null;
            Settings.Default.UserPharmAddressDetail = null;
            Settings.Default.UserId = null;
            UserConfigMigrationHelper.SafeSaveSettings();
            // The server choice lives in AgentConfig rather than Settings.Default, so it is reset
            // through its own save call.
            var config = AgentConfig.GetConfig();
            // The config is written only when the selection is not already operationServer, so a
            // second Logout does not rewrite it.
            if (config.APIServerSelected != "operationServer")
            {
                config.APIServerSelected = "operationServer";
                AgentConfig.SaveConfig(JsonConvert.SerializeObject(config));
            }
        }

        public bool IsLocalPersonalDBAvailable()
        {
            return Settings.Default.IsLocalPersonalDBAvailable;
        }

        public void SetIsLocalPersonalDBAvailable(bool isLocalPersonalDBAvailable)
        {
            if (Settings.Default.IsLocalPersonalDBAvailable == isLocalPersonalDBAvailable)
            {
                return;
            }
            Settings.Default.IsLocalPersonalDBAvailable = isLocalPersonalDBAvailable;
            UserConfigMigrationHelper.SafeSaveSettings();
        }

        public string GetAuthenticationToken()
        {
            EnsureConfigLoaded();
            string encryptedToken = Settings.Default.AuthenticationToken;
            if (string.IsNullOrWhiteSpace(encryptedToken))
            {
                return null;
            }

            try
            {
                return JwtHelper.IsJwtFormat(encryptedToken)
                    ? EnsureTokenIsProtected(encryptedToken, nameof(Settings.Default.AuthenticationToken))
                    : DpapiHelper.UnprotectFromBase64(encryptedToken);
            }
            catch (CryptographicException ex)
            {
                logger.Warn(ex, "Stored authentication token can no longer be decrypted. Clearing the token.");
                Settings.Default.AuthenticationToken = null;
                UserConfigMigrationHelper.SafeSaveSettings();
                return null;
            }
            catch (Exception ex)
            {
                logger.Error(ex, $"Error getting authentication token: {ex.Message}");
                return null;
            }
        }

        public void SetAuthenticationToken(string authenticationToken)
        {
            SetAndProtectTokenIfNeeded(authenticationToken, nameof(Settings.Default.AuthenticationToken));
        }

        /// <summary>
        /// The current settings as a web view message, the state a UI change is applied against.
        /// </summary>
        public AgentModel.Model.WebViewAdapter.Webview2.WebViewMessage GetWebviewMessage()
        {
            // Data carries the full agent setting JSON string from GetAgentSetting, including any
            // repairs it made, rather than a parsed object.
            return new AgentModel.Model.WebViewAdapter.Webview2.WebViewMessage { Data = GetAgentSetting() };
        }

        /// <summary>
        /// This method retrieves the agent setting json
        /// </summary>
        /// <returns>Agent setting in json format</returns>
        public string GetAgentSetting()
        {
            // Returns the agent setting as indented JSON, repairing or restoring config.json along
            // the way. Order of fallbacks: the file if it parses, then the
            // Settings.Default.AgentSetting copy if it parses, then the AppDefaults config.
            EnsureConfigLoaded(); // Ensure config file is intact before proceeding

            var defaultConfig = AppDefaults.DefaultUserConfig;

            // Ensure config file exists (Recovery should have restored it if needed)
            if (!File.Exists(configPath))
            {
                // A missing file is recreated from the defaults, and the default JSON is returned
                // even if that write fails.
                return RestoreDefaultConfig();
            }

            string json = ""; // Variable to store raw JSON content

            try
            {
                json = File.ReadAllText(configPath);
                // A JSON literal null deserializes to null; it is turned into a JsonException so
                // it takes the same recovery path as malformed JSON.
                var parsed = JsonConvert.DeserializeObject<UserConfig>(json);

                if (parsed == null)
                    throw new JsonException("Deserialized config.json is null.");

                // Validate and apply default values where necessary
                if (ValidateUserConfig(parsed, defaultConfig))
                {
                    // ValidateUserConfig has already changed the parsed object in place, so this
                    // string is the repaired configuration.
                    string fixedJson = JsonConvert.SerializeObject(parsed, Formatting.Indented);

                    try
                    {
                        // The repaired file is written back through
                        // ConfigRecoveryService.RetryFileOperation; an IOException that still
                        // escapes only stops the write, and the in-memory repair is returned
                        // anyway.
                        ConfigRecoveryService.RetryFileOperation(() => File.WriteAllText(configPath, fixedJson), "Save repaired config.json");
                    }
                    catch (IOException ex)
                    {
                        logger.Warn(ex, "Failed to save repaired config.json. Returning in-memory repaired config.");
                    }

                    return fixedJson;
                }

                // A valid file is still re-serialized, so the caller gets indented JSON containing
                // every UserConfig property even if the file held fewer.
                return JsonConvert.SerializeObject(parsed, Formatting.Indented);
            }
            catch (IOException ioEx)
            {
                // Only read-side IOExceptions arrive here; the file is not rewritten because it
                // could not be read in the first place.
                logger.Warn(ioEx, "config.json is locked. Falling back to last saved settings.");

                // If config.json is locked, fall back to last saved settings
                if (IsValidAgentSetting(Settings.Default.AgentSetting))
                {
                    // IsValidAgentSetting repairs only its own parsed copy, so this returns the
                    // backup string exactly as stored, without those repairs.
                    return Settings.Default.AgentSetting;
                }

                // With no usable backup, the defaults are returned but not written, leaving the
                // unreadable file as it is.
                return JsonConvert.SerializeObject(defaultConfig, Formatting.Indented);
            }
            catch (JsonException jsonEx)
            {
                // The raw file content is logged so the malformed JSON can be inspected
                // afterwards.
                logger.Warn(jsonEx, "Invalid config.json. Content: {Json}", json);

                // If config.json is corrupted, restore `Settings.Default.AgentSetting`
                if (IsValidAgentSetting(Settings.Default.AgentSetting))
                {
                    try
                    {
                        // The file is overwritten with the backup in one attempt without
                        // RetryFileOperation; a failure is logged and the backup is still
                        // returned.
                        File.WriteAllText(configPath, Settings.Default.AgentSetting);
                    }
                    catch (Exception writeEx)
                    {
                        logger.Warn(writeEx, "Failed to restore AgentSetting to config.json.");
                    }

                    return Settings.Default.AgentSetting;
                }

                return RestoreDefaultConfig();
            }
            catch (Exception ex)
            {
                // Any other exception takes the same backup-then-defaults order as a JSON error,
                // but the backup is not written back to the file here.
                logger.Error(ex, "Unexpected error while reading config.json.");

                // Final fallback to handle unexpected scenarios
                if (IsValidAgentSetting(Settings.Default.AgentSetting))
                {
                    return Settings.Default.AgentSetting;
                }

                return RestoreDefaultConfig();
            }
        }

        /// <summary>
        /// This method stores the agent setting json
        /// </summary>
        public void SetAgentSetting(string agentSetting)
        {
            try
            {
                // Deserializing checks that the input is valid UserConfig JSON; malformed input
                // raises JsonException and nothing is written. ValidateUserConfig is not applied,
                // so out-of-range values are saved and are repaired on the next GetAgentSetting.
                var model = JsonConvert.DeserializeObject<UserConfig>(agentSetting);
                var formatted = JsonConvert.SerializeObject(model, Formatting.Indented);
                // The file gets the indented form of the parsed model, which drops JSON properties
                // that UserConfig does not declare.
                File.WriteAllText(configPath, formatted);
                // The backup keeps the caller's original string rather than the formatted one, so
                // the file and the backup can differ in layout and in any unknown properties.
                Settings.Default.AgentSetting = agentSetting;
                UserConfigMigrationHelper.SafeSaveSettings();
            }
            catch (JsonException jsonEx)
            {
                logger.Warn(jsonEx, "Invalid config format. Save skipped.");
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Failed to save configuration.");
            }
        }

        /// <summary>
        /// Repairs a parsed UserConfig in place and returns true when any field was changed. Each
        /// field that is out of range or not in its allowed set takes its value from defaultConfig;
        /// the only exception is A5Orientation, which can be set to landscape.
        /// </summary>
        private bool ValidateUserConfig(UserConfig current, UserConfig defaultConfig)
        {
            bool modified = false;

            // Margins must lie in 0 to 20 inclusive. Example: an A4 head margin of 25 or -1 is
            // replaced with the default, while 0 and 20 are kept.
            if (current.A4HeadMargin < 0 || current.A4HeadMargin > 20)
            {
                current.A4HeadMargin = defaultConfig.A4HeadMargin;
                modified = true;
            }

            if (current.A4FootMargin < 0 || current.A4FootMargin > 20)
            {
                current.A4FootMargin = defaultConfig.A4FootMargin;
                modified = true;
            }

            if (current.A4LeftMargin < 0 || current.A4LeftMargin > 20)
            {
                current.A4LeftMargin = defaultConfig.A4LeftMargin;
                modified = true;
            }

            if (current.A4RightMargin < 0 || current.A4RightMargin > 20)
            {
                current.A4RightMargin = defaultConfig.A4RightMargin;
                modified = true;
            }

            if (current.A5HeadMargin < 0 || current.A5HeadMargin > 20)
            {
                current.A5HeadMargin = defaultConfig.A5HeadMargin;
                modified = true;
            }

            if (current.A5FootMargin < 0 || current.A5FootMargin > 20)
            {
                current.A5FootMargin = defaultConfig.A5FootMargin;
                modified = true;
            }

            if (current.A5LeftMargin < 0 || current.A5LeftMargin > 20)
            {
                current.A5LeftMargin = defaultConfig.A5LeftMargin;
                modified = true;
            }

            if (current.A5RightMargin < 0 || current.A5RightMargin > 20)
            {
                current.A5RightMargin = defaultConfig.A5RightMargin;
                modified = true;
            }

            // Print start offsets may be negative and are kept in -20 to 20 inclusive, so -20 is
            // valid but -21 is reset.
            if (current.A5PrintStartTop < -20 || current.A5PrintStartTop > 20)
            {
                current.A5PrintStartTop = defaultConfig.A5PrintStartTop;
                modified = true;
            }

            if (current.A5PrintStartLeft < -20 || current.A5PrintStartLeft > 20)
            {
                current.A5PrintStartLeft = defaultConfig.A5PrintStartLeft;
                modified = true;
            }

            // The allowed sets are checked with the default string comparison, which is
            // case-sensitive, so "a4" is not accepted here even though it is the allowed value for
            // A5PaperSizeName below; a null value is also reset.
            if (!new[] { "A4", "A5" }.Contains(current.SelectedPaperSizeName))
            {
                current.SelectedPaperSizeName = defaultConfig.SelectedPaperSizeName;
                modified = true;
            }

            if (!new[] { "a4", "digitalPrescriptionBag" }.Contains(current.A5PaperSizeName))
            {
                current.A5PaperSizeName = defaultConfig.A5PaperSizeName;
                modified = true;
            }

            if (!new[] { "portrait", "landscape" }.Contains(current.A5Orientation))
            {
                // This check runs after A5PaperSizeName has been repaired, so a paper size that
                // was just reset to the default is what decides the orientation. With "a4" a bad
                // orientation becomes landscape; any other paper size takes the default
                // orientation.
                if (current.A5PaperSizeName == "a4")
                {
                    current.A5Orientation = "landscape";
                }
                else
                {
                    current.A5Orientation = defaultConfig.A5Orientation;
                }
                modified = true;
            }

            if (!new[] { "permanentStorage", "storageForTheLast7Days", "storageForTheLast30Days", "storageForTheLast24Hours" }.Contains(current.SavePeriod))
            {
                current.SavePeriod = defaultConfig.SavePeriod;
                modified = true;
            }

            // Exactly these two selections are allowed; GetApiHost compares "directlyInput"
            // without regard to case, but a differently cased value is reset here before that.
            if (!new[] { "directlyInput", "operationServer" }.Contains(current.APIServerSelected))
            {
                current.APIServerSelected = defaultConfig.APIServerSelected;
                modified = true;
            }

            // An empty or whitespace URL is allowed and left alone; only a non-empty value that is
            // not a well-formed absolute URI, such as a bare host name without a scheme, is
            // replaced with the default.
            if (!string.IsNullOrWhiteSpace(current.DirectlyInputAPIServerValue) &&
                !Uri.IsWellFormedUriString(current.DirectlyInputAPIServerValue, UriKind.Absolute))
            {
                current.DirectlyInputAPIServerValue = defaultConfig.DirectlyInputAPIServerValue;
                modified = true;
            }

            // True tells GetAgentSetting to write the repaired configuration back to config.json.
            return modified;
        }

        public bool IsEnglishPrint()
        {
            return Settings.Default.IsEnglishPrint;
        }

        public void SetIsEnglishPrint(bool isEnglishPrint)
        {
            if (Settings.Default.IsEnglishPrint == isEnglishPrint)
                return;

            Settings.Default.IsEnglishPrint = isEnglishPrint;
            UserConfigMigrationHelper.SafeSaveSettings();
        }

        /// <summary>
        /// Returns the code lowercased and trimmed when one is stored. When none is stored it is
        /// derived from IsEnglishPrint as the TEXT_LANGUAGE member name, whose casing is that of
        /// the member, not lowercase.
        /// </summary>
        public string GetPrintLanguageCode()
        {
            var code = Settings.Default.PrintLanguageCode;
            if (string.IsNullOrWhiteSpace(code))
            {
                return Settings.Default.IsEnglishPrint
                    ? TEXT_LANGUAGE.Eng.ToString()
                    : TEXT_LANGUAGE.Kor.ToString();
            }

            // Example: a stored " ENG " comes back as "eng"; GetPrintTextLanguage parses it
            // without regard to case, so both casings lead to the same enum member.
            return code.Trim().ToLowerInvariant();
        }

        public void SetPrintLanguageCode(string languageCode)
        {
            // Blank input selects Korean. That value is the member name as written, not
            // lowercased, but GetPrintLanguageCode lowercases it on the next read.
            var normalized = string.IsNullOrWhiteSpace(languageCode)
                ? TEXT_LANGUAGE.Kor.ToString()
                : languageCode.Trim().ToLowerInvariant();

            Settings.Default.PrintLanguageCode = normalized;
            // IsEnglishPrint is kept in step with the code so that the fallback in
            // GetPrintLanguageCode gives the same language if the code is later cleared.
            Settings.Default.IsEnglishPrint = string.Equals(normalized, TEXT_LANGUAGE.Eng.ToString(), StringComparison.OrdinalIgnoreCase);
            UserConfigMigrationHelper.SafeSaveSettings();
        }

        public TEXT_LANGUAGE GetPrintTextLanguage()
        {
            var code = GetPrintLanguageCode();
            // Enum.TryParse also accepts numeric strings, so a stored number parses to that
            // underlying value even when it names no defined member.
            if (Enum.TryParse(code, ignoreCase: true, out TEXT_LANGUAGE language))
            {
                return language;
            }

            // Any unrecognized code, such as "fr", falls back to Korean.
            return TEXT_LANGUAGE.Kor;
        }
        /// <summary>
        /// Returns the trimmed override, or an empty string when nothing is set or when the API
        /// host does not look like a non-production one.
        /// </summary>
        public string GetDrugInfoDbSourceOverride()
        {
            var value = Settings.Default.DrugInfoDbSourceOverride;
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }

            // This debug override is only intended for non-production API environments.
            if (!IsNonProductionEnvironment())
            {
                // The stored override is kept; only its use is refused, so it applies again if the
                // host setting changes.
                logger.Warn("[DrugInfoDb] DrugInfoDbSourceOverride is set but ignored on production API host.");
                return string.Empty;
            }

            return value.Trim();
        }

        /// <summary>
        /// Matches by substring on the lowercased Settings.Default.APIHost, so the fragment may
        /// appear anywhere in the host value; a null host is treated as an empty string and counts
        /// as production. It reads the stored host, not the directly entered URL chosen by
        /// GetApiHost.
        /// </summary>
        private bool IsNonProductionEnvironment()
        {
            var apiHost = (Settings.Default.APIHost ?? string.Empty).ToLowerInvariant();
            return apiHost.Contains("localhost")
                || apiHost.Contains("127.0.0.1")
                || apiHost.Contains("staging")
                || apiHost.Contains("-dev")
                || apiHost.Contains("test");
        }
        /// <summary>
        /// This method loads user info(EMAIL, USERNAME etc...)
        /// </summary>
        public async Task LoadUserInfo()
        {
            try
            {
                // The API client is looked up at call time through ServiceResolver rather than
                // injected, so it must be registered before this is called.
                var apiClient = ServiceResolver.Resolve<IRalviTraApiClient>();
                logger.Info("Querying user information");
                var userInfo = await apiClient.QueryUserInfoAsync(true);
                logger.Info("User info received");
                // The fetched values are assigned to Settings.Default in memory by
                // UpdateUserInfoSettings; exceptions from the lookup or the query are logged here
                // and not passed to the caller.
                bool updated = UpdateUserInfoSettings(userInfo);
                logger.Info("User settings updated with user information");
            }
            catch (Exception ex)
            {
                // Ignore login dependent exception
                logger.Error(ex, "Failed to load user info, but continuing execution.");
            }
        }

        /// <summary>
        /// Updates UserConfig with user info
        /// </summary>
        /// <param name="userInfo"></param>
        private bool UpdateUserInfoSettings(APIResponseQueryUserInfo userInfo)
        {
            // Copies each profile field from the server response, writing only those that differ.
            // A null response sets the string fields to null, both booleans to false and the ERP
            // kind to 99. Returns whether anything was changed.
            bool updated = false;

            // Update only if values are different
            if (Settings.Default.UserId != userInfo?.Id)
            {
                Settings.Default.UserId = userInfo?.Id;
                updated = true;
            }

            if (Settings.Default.UserMenuEmail != userInfo?.Email)
            {
                Settings.Default.UserMenuEmail = userInfo?.Email;
                updated = true;
            }

            if (Settings.Default.UserMenuName != userInfo?.DisplayName)
            {
                Settings.Default.UserMenuName = userInfo?.DisplayName;
                updated = true;
            }

            if (Settings.Default.UserPharmName != userInfo?.PharmName)
            {
                Settings.Default.UserPharmName = userInfo?.PharmName;
                updated = true;
            }

            if (Settings.Default.UserMobilePhone != userInfo?.MobilePhone)
            {
                Settings.Default.UserMobilePhone = userInfo?.MobilePhone;
                updated = true;
            }

            if (Settings.Default.UserBizNo != userInfo?.BizNo)
            {
                Settings.Default.UserBizNo = userInfo?.BizNo;
                updated = true;
            }

            if (Settings.Default.UserPharmPhone != userInfo?.PharmPhone)
            {
                Settings.Default.UserPharmPhone = userInfo?.PharmPhone;
                updated = true;
            }
            if (Settings.Default.UserPharmAddress != userInfo?.PharmAddress)
            {
                Settings.Default.UserPharmAddress = userInfo?.PharmAddress;
                updated = true;
            }
            if (Settings.Default.UserPharmAddressDetail != userInfo?.PharmAddressDetail)
            {
                Settings.Default.UserPharmAddressDetail = userInfo?.PharmAddressDetail;
                updated = true;
            }
            // Missing booleans count as false, so a null response clears both QR-code and hospital
            // flags.
            bool newShowQR = userInfo?.IsShowQRCode ?? false;
            if (Settings.Default.UserIsShowQRCode != newShowQR)
            {
                Settings.Default.UserIsShowQRCode = newShowQR;
                updated = true;
            }
            bool newIsHospital = userInfo?.IsHospital ?? false;
            if (Settings.Default.UserIsHospital != newIsHospital)
            {
                Settings.Default.UserIsHospital = newIsHospital;
                updated = true;
            }

            // 99 is the same value Logout stores, so a response without an ERP kind leaves the
            // setting as after sign-out.
            int newErpKind = userInfo?.ErpKind ?? 99;
            if (Settings.Default.UserErpKind != newErpKind)
            {
                Settings.Default.UserErpKind = newErpKind;
                updated = true;
            }
            return updated;
        }

        public int GetUserErpKind()
        {
            return Settings.Default.UserErpKind;
        }

        public void SetUserErpKind(int erpKind)
        {
            Settings.Default.UserErpKind = erpKind;
            UserConfigMigrationHelper.SafeSaveSettings();
        }

        public int GetDrugImageCacheExpiryDays()
        {
            return Settings.Default.DrugImageCacheExpiryDays;
        }

        public void SetDrugImageCacheExpiryDays(int days)
        {
            Settings.Default.DrugImageCacheExpiryDays = days;
            UserConfigMigrationHelper.SafeSaveSettings();
        }

        /// <summary>
        /// Generated from DeviceIdentity only while empty, then persisted, like GetDeviceId, but
        /// without the EnsureConfigLoaded call first.
        /// </summary>
        public string GetDeviceDescription()
        {
            if (string.IsNullOrEmpty(Settings.Default.DeviceDescription))
            {
                Settings.Default.DeviceDescription = DeviceIdentity.GetDeviceDescription(); // Generate once and persist
                UserConfigMigrationHelper.SafeSaveSettings();
            }

            return Settings.Default.DeviceDescription;
        }


        public async Task<string> GetUserId()
        {
            EnsureConfigLoaded();
            // When no user ID is cached, the profile is fetched from the server first; if that
            // fetch fails the method still returns the stored value, which may be null or empty.
            if (string.IsNullOrEmpty(Settings.Default.UserId))
            {
                await LoadUserInfo();
            }

            return Settings.Default.UserId;
        }

        public void SetUserId(string id)
        {
            Settings.Default.UserId = id;
            UserConfigMigrationHelper.SafeSaveSettings();
        }
        /// <summary>
        /// Returns the host stored in Settings.Default as it is; GetApiHost below is the variant
        /// that considers a directly entered server URL.
        /// </summary>
        public string GetAPIHost()
        {
            EnsureConfigLoaded();
            return Settings.Default.APIHost;
        }


        public string GetSignalRHubName()
        {
            EnsureConfigLoaded();
            return Settings.Default.SignalRHubName;
        }

        private string EnsureTokenIsProtected(string jwt, string settingName)
        {
            // Computes the protected Base64 form of the plain token and writes it only if it
            // differs from the stored value, then hands back the plain token so getters can return
            // it in the same call.
            var protectedToken = DpapiHelper.ProtectToBase64(jwt);
            // The setting is addressed by name through the indexer, so settingName must match a
            // Settings property name; callers pass it with nameof.
            var storedValue = Settings.Default[settingName]?.ToString();
            if (!string.Equals(storedValue, protectedToken, StringComparison.Ordinal))
            {
                Settings.Default[settingName] = protectedToken;
                UserConfigMigrationHelper.SafeSaveSettings();
            }

            return jwt;
        }
        private void SetAndProtectTokenIfNeeded(string token, string settingName)
        {
            // Null, empty and whitespace tokens are ignored with a warning and the stored value
            // stays as it was.
            if (string.IsNullOrWhiteSpace(token))
            {
                logger.Warn($"Attempted to set an empty token for setting [{settingName}].");
                return;
            }

            try
            {
                string tokenToStore = token;

                // Only JWT-format tokens are protected before storing; any other string is stored
                // unchanged.
                if (JwtHelper.IsJwtFormat(token))
                {
                    tokenToStore = DpapiHelper.ProtectToBase64(token);
                }

                // The save happens only when the value to store differs by ordinal comparison, so
                // setting the same non-JWT token again causes no write.
                var currentValue = Settings.Default[settingName]?.ToString();
                if (!string.Equals(currentValue, tokenToStore, StringComparison.Ordinal))
                {
                    Settings.Default[settingName] = tokenToStore;
                    UserConfigMigrationHelper.SafeSaveSettings();
                    logger.Info($"Updated token for [{settingName}] successfully.");
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, $"Error setting token [{settingName}]: {ex.Message}");
            }
        }

        public string GetSizeOption()
        {
            return Settings.Default.SizeOption;
        }

        /// <summary>
        /// Returns early when the stored size option already equals the new value, so unchanged
        /// values cause no save.
        /// </summary>
        public void SetSizeOption(string sizeOption)
        {
            if (Settings.Default.SizeOption == sizeOption)
            {
                return;
            }

            Settings.Default.SizeOption = sizeOption;
            UserConfigMigrationHelper.SafeSaveSettings();
        }

        public bool GetShowPrintAlert()
        {
            return Settings.Default.ShowPrintAlert;
        }

        public void SetShowPrintAlert(bool showPrintAlert)
        {
            if (Settings.Default.ShowPrintAlert == showPrintAlert)
            {
                return;
            }

            Settings.Default.ShowPrintAlert = showPrintAlert;
            UserConfigMigrationHelper.SafeSaveSettings();
        }

        public bool GetOneTimePrint()
        {
            return Settings.Default.OneTimePrint;
        }

        public void SetOneTimePrint(bool oneTimePrint)
        {
            if (Settings.Default.OneTimePrint == oneTimePrint)
            {
                return;
            }

            Settings.Default.OneTimePrint = oneTimePrint;
            UserConfigMigrationHelper.SafeSaveSettings();
        }

        public bool GetContinuousPrint()
        {
            return Settings.Default.ContinuousPrint;
        }

        public void SetContinuousPrint(bool continuousPrint)
        {
            if (Settings.Default.ContinuousPrint == continuousPrint)
            {
                return;
            }

            Settings.Default.ContinuousPrint = continuousPrint;
            UserConfigMigrationHelper.SafeSaveSettings();
        }

        /// <summary>
        /// Returns the directly entered server URL when the agent setting selects it and that URL
        /// is a well-formed absolute URI, otherwise the host stored in Settings.Default. Because it
        /// goes through GetAgentSetting, calling it can repair or restore config.json.
        /// </summary>
        public string GetApiHost()
        {
            // agentSetting (System.Configuration.Properties.Settings.Default.AgentSetting) 값 확인
            var _settingString = GetAgentSetting();

            if (string.IsNullOrEmpty(_settingString))
            {
                return Settings.Default.APIHost; // Return Agent Constants APIHost
            }
            else
            {
                // The string from GetAgentSetting is parsed again here because that method returns
                // JSON text rather than a UserConfig.
                var _setting = JsonConvert.DeserializeObject<UserConfig>(_settingString);
                var directlyInputAPIServerValue = _setting?.DirectlyInputAPIServerValue;
                // Example: APIServerSelected "DirectlyInput" with an absolute URL returns that URL
                // because the comparison ignores case; with an empty or relative URL the stored
                // host is returned instead.
                if (_setting?.APIServerSelected.Equals("directlyInput", StringComparison.OrdinalIgnoreCase) == true &&
                    !string.IsNullOrEmpty(directlyInputAPIServerValue) &&
                    Uri.IsWellFormedUriString(directlyInputAPIServerValue, UriKind.Absolute))
                {
                    return directlyInputAPIServerValue;
                }
                else
                {
                    return Settings.Default.APIHost; // Return Agent Constants APIHost
                }
            }
        }

        public bool GetTotalCountOfMedicineChecked()
        {
            return Settings.Default.TotalCountOfMedicineChecked;
        }

        /// <summary>
        /// This check flag and the other count and limit setters below skip the save when the value
        /// is unchanged.
        /// </summary>
        public void SetTotalCountOfMedicineChecked(bool value)
        {
            if (Settings.Default.TotalCountOfMedicineChecked == value)
            {
                return;
            }
            Settings.Default.TotalCountOfMedicineChecked = value;
            UserConfigMigrationHelper.SafeSaveSettings();
        }

        public bool GetTotalDosingDateChecked()
        {
            return Settings.Default.TotalDosingDateChecked;
        }

        public void SetTotalDosingDateChecked(bool value)
        {
            if (Settings.Default.TotalDosingDateChecked == value)
            {
                return;
            }
            Settings.Default.TotalDosingDateChecked = value;
            UserConfigMigrationHelper.SafeSaveSettings();
        }

        public bool GetNumberOfMedicineKindsChecked()
        {
            return Settings.Default.NumberOfMedicineKindsChecked;
        }

        public void SetNumberOfMedicineKindsChecked(bool value)
        {
            if (Settings.Default.NumberOfMedicineKindsChecked == value)
            {
                return;
            }
            Settings.Default.NumberOfMedicineKindsChecked = value;
            UserConfigMigrationHelper.SafeSaveSettings();
        }

        public bool GetTotalCountOfPowderAndSyrupsChecked()
        {
            return Settings.Default.TotalCountOfPowderAndSyrupsChecked;
        }

        public void SetTotalCountOfPowderAndSyrupsChecked(bool value)
        {
            if (Settings.Default.TotalCountOfPowderAndSyrupsChecked == value)
            {
                return;
            }
            Settings.Default.TotalCountOfPowderAndSyrupsChecked = value;
            UserConfigMigrationHelper.SafeSaveSettings();
        }

        public int GetTotalCountOfMedicineQuantityLimit()
        {
            return Settings.Default.TotalCountOfMedicineQuantityLimit;
        }

        /// <summary>
        /// No range check is made; any int, including zero or a negative number, is stored as
        /// given.
        /// </summary>
        public void SetTotalCountOfMedicineQuantityLimit(int value)
        {
            if (Settings.Default.TotalCountOfMedicineQuantityLimit == value)
            {
                return;
            }
            Settings.Default.TotalCountOfMedicineQuantityLimit = value;
            UserConfigMigrationHelper.SafeSaveSettings();
        }

        public int GetTotalDosingDateQuantityLimit()
        {
            return Settings.Default.TotalDosingDateQuantityLimit;
        }

        public void SetTotalDosingDateQuantityLimit(int value)
        {
            if (Settings.Default.TotalDosingDateQuantityLimit == value)
            {
                return;
            }
            Settings.Default.TotalDosingDateQuantityLimit = value;
            UserConfigMigrationHelper.SafeSaveSettings();
        }

        public int GetNumberOfMedicineKindsQuantityLimit()
        {
            return Settings.Default.NumberOfMedicineKindsQuantityLimit;
        }

        public void SetNumberOfMedicineKindsQuantityLimit(int value)
        {
            if (Settings.Default.NumberOfMedicineKindsQuantityLimit == value)
            {
                return;
            }
            Settings.Default.NumberOfMedicineKindsQuantityLimit = value;
            UserConfigMigrationHelper.SafeSaveSettings();
        }

        public int GetTotalCountOfPowderAndSyrupsQuantityLimit()
        {
            return Settings.Default.TotalCountOfPowderAndSyrupsQuantityLimit;
        }

        public void SetTotalCountOfPowderAndSyrupsQuantityLimit(int value)
        {
            if (Settings.Default.TotalCountOfPowderAndSyrupsQuantityLimit == value)
            {
                return;
            }
            Settings.Default.TotalCountOfPowderAndSyrupsQuantityLimit = value;
            UserConfigMigrationHelper.SafeSaveSettings();
        }

        /// <summary>
        /// Ensures that user settings are valid and triggers recovery if corrupted.
        /// </summary>
        private void EnsureConfigLoaded()
        {
            try
            {
                // Reading any property makes Settings.Default load its backing file, which throws
                // ConfigurationErrorsException when that file is corrupt; the value itself is not
                // used.
                var test = Settings.Default.DeviceId; // Access a property to trigger load
            }
            catch (ConfigurationErrorsException ex)
            {
                logger.Error(ex, "[CONFIG] Failed to load user settings. Attempting recovery.");
                // Only configuration errors trigger recovery; other exceptions from loading
                // propagate to the caller.
                ConfigRecoveryService.EnsureConfigSafe(); // Restore config if corrupted
            }
        }

        /// <summary>
        /// True when the string parses into a non-null UserConfig. The ValidateUserConfig call
        /// changes only this local copy, so the caller's string is not repaired, and any parse
        /// error gives false.
        /// </summary>
        private bool IsValidAgentSetting(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) return false;

            try
            {
                var model = JsonConvert.DeserializeObject<UserConfig>(json);
                if (model == null) return false;

                // Apply validation & modification
                var defaultConfig = AppDefaults.DefaultUserConfig;
                ValidateUserConfig(model, defaultConfig);

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Always returns the default configuration as indented JSON, whether or not writing it to
        /// config.json succeeded; a write failure is only logged.
        /// </summary>
        private string RestoreDefaultConfig()
        {
            var defaultConfig = AppDefaults.DefaultUserConfig;
            string defaultJson = JsonConvert.SerializeObject(defaultConfig, Formatting.Indented);

            try
            {
                ConfigRecoveryService.RetryFileOperation(() => File.WriteAllText(configPath, defaultJson), "Restore default config.json");
            }
            catch (Exception ex)
            {
                logger.Warn(ex, "Failed to restore default config.json.");
            }

            return defaultJson;
        }
    }
}
