using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Xml;
using NLog;
using BeltaDex.Properties;

namespace BeltaDex.Helpers
{
	public static class UserConfigMigrationHelper
	{
		private static readonly Logger logger = LogManager.GetCurrentClassLogger();
		private static readonly string configPath = AgentModel.Common.Constants.CONFIG_JSON_PATH;
		// Setters run on several threads at once (logo and stamp are fetched together); two saves
		// writing user.config at the same time break it.
		private static readonly object saveLock = new object();

		// userSettings/<AssemblyName><section>/setting[@name='<settingName>']/value
		// https://learn.microsoft.com/ko-kr/dotnet/framework/configure-apps/how-to-utilize-xpath-to-modify-configuration-settings
		private const string UserSettingsGroupName = "userSettings";
		private const string SettingsSectionName = "BeltaDex.Properties.Settings";

		// v1 A5 margin migration: v1 stored margins in hundredths of an inch, v2 stores mm.
		// A5PrintStartTop/Left are in -20 ~ 20 and A5*Margin are in 0 ~ 20.
		public const int A5PrintStartMin = -20;
		public const int A5PrintStartMax = 20;
		public const int A5MarginMin = 0;
		public const int A5MarginMax = 20;

		/// <summary>
		/// Holds the converted v2 values. Fields that no branch of MapV1A5Margins sets stay at 0.
		/// ClampWarnings gets one entry per value that fell outside its range.
		/// </summary>
		public sealed class A5MarginMigrationResult
		{
			public int PrintStartTop { get; set; }
			public int PrintStartLeft { get; set; }
			public int HeadMargin { get; set; }
			public int LeftMargin { get; set; }
			public int FootMargin { get; set; }
			public int RightMargin { get; set; }
			public string PrintPath { get; set; }
			public string Summary { get; set; }
			public List<string> ClampWarnings { get; } = new List<string>();
		}

		/// <summary>
		/// Builds the XPath of the value node of a setting in a user.config file.
		/// https://learn.microsoft.com/ko-kr/dotnet/framework/configure-apps/how-to-utilize-xpath-to-modify-configuration-settings
		/// </summary>
		private static string SettingValueXPath(string settingName)
		{
			return "/configuration/"
				+ UserSettingsGroupName + "/"
				+ SettingsSectionName + "/"
				+ "setting[@name='" + settingName + "']/"
				+ "value";
		}

		/// <summary>
		/// Removing the element lets the setting fall back to its Settings.settings default on the
		/// next read.
		/// </summary>
		private static void RemoveIfExists(ClientSettingsSection section, string settingName)
		{
			var element = section.Settings.Get(settingName);
			if (element != null)
			{
				section.Settings.Remove(element);
			}
		}

		/// <summary>
		/// Returns a legacy user.config from a sibling version directory of the current one.
		///
		/// v4 layout
		///   {APPLOCALDATA}\Company\ProductName_Url_{evidence-hash}\1.0.5.0\user.config
		///   {APPLOCALDATA}\Company\ProductName_Url_{evidence-hash}\1.0.9.0\user.config
		///
		/// Excludes the current version directory and returns the user.config of the first other
		/// version directory below the current version, in descending version order, that has one.
		/// </summary>
		public static string FindLegacyUserConfig(string currentUserConfigPath)
		{
			// currentUserConfigPath is the user.config file, so its directory is the current
			// version folder and that folder's parent holds the sibling versions.
			var currentDir = Path.GetDirectoryName(currentUserConfigPath);
			if (currentDir == null) return null;

			var baseDir = Directory.GetParent(currentDir)?.FullName;
			if (baseDir == null || !Directory.Exists(baseDir)) return null;

			logger.Info("[UserConfigMigrationHelper] User config base dir=\"{BaseDir}\"", baseDir);

			var currentVersion = ParseFolderVersion(currentDir);
			var legacyDirs = Directory
				.GetDirectories(baseDir)
				.Where(d => !string.Equals(d, currentDir, StringComparison.OrdinalIgnoreCase))
				.Select(d => new { Dir = d, Version = ParseFolderVersion(d) })
				.Where(x => x.Version != null && (currentVersion == null || x.Version < currentVersion))
				.OrderByDescending(x => x.Version)
				.Select(x => x.Dir)
				.ToList();

			foreach (var dir in legacyDirs)
			{
				var candidate = Path.Combine(dir, "user.config");
				if (File.Exists(candidate)) return candidate;
			}

			return null;
		}

		private static Version ParseFolderVersion(string dir)
		{
			return Version.TryParse(Path.GetFileName(dir), out var v) ? v : null;
		}

		/// <summary>
		/// Returns null when the file or the setting node is missing. XmlDocument.Load exceptions
		/// on a malformed file propagate to the caller.
		/// </summary>
		public static string ReadLegacyUserSetting(string userConfigPath, string settingName)
		{
			if (string.IsNullOrWhiteSpace(userConfigPath) || !File.Exists(userConfigPath)) return null;

			var doc = new XmlDocument();
			doc.Load(userConfigPath);
			var valueNode = doc.SelectSingleNode(SettingValueXPath(settingName));

			return valueNode?.InnerText;
		}

		/// <summary>
		/// Attempts to read the previous version of the user.config file,
		/// returning the values of legacy settings if available, or else nulls.
		/// </summary>
		public static (string MedicineTypeOption, string QuantityLimit)
			ReadLegacyMedicineTypeAndQuantity(string currentUserConfigPath)
		{
			logger.Info("[UserConfigMigrationHelper] Start reading legacy MedicineTypeOption / QuantityLimit");

			// v4 layout:
			//   {APPLOCALDATA}\Company\ProductName_Url_{evidence-hash}\{prev-version}\user.config
			var legacyConfigPath = FindLegacyUserConfig(currentUserConfigPath);

			if (legacyConfigPath == null)
			{
				logger.Info("[UserConfigMigrationHelper] Legacy user.config not found. Skip reading");
				return (null, null);
			}

			logger.Info("[UserConfigMigrationHelper] Legacy user.config found. Reading settings");
			// Any read or parse failure degrades to (null, null), the same result as "not found".
			try
			{
				var medicineTypeOption = ReadLegacyUserSetting(legacyConfigPath, "MedicineTypeOption");
				var quantityLimit = ReadLegacyUserSetting(legacyConfigPath, "QuantityLimit");

				logger.Info(
					"[UserConfigMigrationHelper] Read legacy values. MedicineTypeOption={MedicineTypeOption}, QuantityLimit={QuantityLimit}",
					medicineTypeOption,
					quantityLimit);

				return (medicineTypeOption, quantityLimit);
			}
			catch (Exception ex)
			{
				logger.Error(ex, "[UserConfigMigrationHelper] Failed to read legacy MedicineTypeOption / QuantityLimit");
				return (null, null);
			}
		}

		/// <summary>
		/// Remove migrated legacy settings so that
		/// Settings.Default.MedicineTypeOption / QuantityLimit
		/// reads from Settings.settings (defaults) instead of user.config (stale).
		/// </summary>
		public static void RemoveLegacyMedicineTypeAndQuantitySettings()
		{
			// Opens the local user.config of the running version, not the legacy one.
			var config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.PerUserRoamingAndLocal);

			var section_group = config.GetSectionGroup(UserSettingsGroupName);
			var client_section = section_group.Sections[SettingsSectionName] as ClientSettingsSection;
			if (client_section == null)
			{
				logger.Debug("[UserConfigMigrationHelper] ClientSettingsSection not found. Skip removing legacy settings");
				return;
			}

			RemoveIfExists(client_section, "MedicineTypeOption");
			RemoveIfExists(client_section, "QuantityLimit");

			// Modified mode writes only the changed sections. RefreshSection makes the next read
			// see the removal instead of the cached section.
			config.Save(ConfigurationSaveMode.Modified);
			ConfigurationManager.RefreshSection(UserSettingsGroupName);
		}

		// ----------------------------------------------------------------
		// File System Helper Methods
		// ----------------------------------------------------------------
		public static string GetUserConfigRootPath()
		{
			// C:\Users\...\AppData\Local\Company\ProductName_Url_{hash}\{version}\user.config
			var currentConfigPath = ConfigurationManager
				.OpenExeConfiguration(ConfigurationUserLevel.PerUserRoamingAndLocal)
				.FilePath;

			return Path.GetFullPath(Path.Combine(currentConfigPath, "..\\..\\"));
		}

		public static Version GetCurrentAppVersion()
		{
			return Assembly.GetExecutingAssembly().GetName().Version;
		}

		/// <summary>
		/// Folders whose names do not parse as a Version are skipped. Returns an empty list when
		/// the root is missing.
		/// </summary>
		public static IReadOnlyList<Version> GetVersionFolders(string userSettingsRoot)
		{
			if (!Directory.Exists(userSettingsRoot)) return Array.Empty<Version>();

			var list = new List<Version>();
			foreach (var dir in Directory.GetDirectories(userSettingsRoot))
			{
				var folderName = Path.GetFileName(dir);
				if (Version.TryParse(folderName, out var v))
					list.Add(v);
			}
			return list;
		}

		/// <summary>
		/// Returns the highest version strictly below currentVersion, or null when there is none.
		/// </summary>
		public static Version FindPreviousVersion(IEnumerable<Version> versions, Version currentVersion)
		{
			return versions
				.Where(v => v < currentVersion)
				.OrderByDescending(v => v)
				.FirstOrDefault();
		}

		static string ExtractConfigPath(string message)
		{
			if (string.IsNullOrEmpty(message))
				return null;

			// Takes the first drive-letter path ending in ".config" in the text. The lazy match
			// stops at the first ".config".
			var match = Regex.Match(
				message,
				@"([A-Z]:\\[^:\r\n]*?\.config)",
				RegexOptions.IgnoreCase);

			if (!match.Success)
				return null;

			return match.Value;
		}

		public static string ResolveConfigPath(Exception ex)
		{
			// 1️⃣ Walk exception chain for ConfigurationErrorsException
			for (var current = ex; current != null; current = current.InnerException)
			{
				// The innermost usable Filename is not guaranteed; the first exception in the
				// chain that carries a Filename wins.
				if (current is ConfigurationErrorsException cfgEx &&
					!string.IsNullOrEmpty(cfgEx.Filename))
				{
					return cfgEx.Filename;
				}
			}

			// 2️⃣ Fallback: scan full exception text once
			return ExtractConfigPath(ex.ToString());
		}

		/// <summary>
		/// Removes invalid XML characters (U+0000, control chars, surrogates)
		/// </summary>
		public static string SanitizeForXml(string input)
		{
			// Filtering is per UTF-16 char. Surrogate halves fall outside both ranges, so
			// characters beyond U+FFFF are dropped entirely, and U+FFFE/U+FFFF are dropped too.
			if (string.IsNullOrEmpty(input))
				return input;

			// Remove null character
			input = input.Replace("\0", "");

			// Remove invalid XML characters
			input = new string(input.Where(c =>
					c == '\t' || c == '\n' || c == '\r' ||
					(c >= 0x20 && c <= 0xD7FF) ||
					(c >= 0xE000 && c <= 0xFFFD)
				)
				.ToArray());

			return input;
		}

		public static void SafeSaveSettings()
		{
			try
			{
				// ------------------------------------------------------------
				// 1️⃣ Sanitize ALL string settings before save (cheap)
				// ------------------------------------------------------------
				foreach (SettingsProperty prop in Settings.Default.Properties)
				{
					// A cleaned value is written back only when it differs. That write marks it
					// dirty, so a sanitized setting is always included in the save below.
					if (prop.PropertyType == typeof(string))
					{
						var raw = Settings.Default[prop.Name] as string;
						if (raw != null)
						{
							var cleaned = SanitizeForXml(raw);

							if (!string.Equals(raw, cleaned, StringComparison.Ordinal))
							{
								Settings.Default[prop.Name] = cleaned;
							}
						}
					}
				}

				// ------------------------------------------------------------
				// 2️⃣ Collect ONLY changed settings (dirty)
				// ------------------------------------------------------------
				var changedProperties = Settings.Default.PropertyValues
					.Cast<SettingsPropertyValue>()
					.Where(x => x.IsDirty)
					.Select(x => x.Name)
					.ToList();

				// 변경 사항이 없으면 디스크 I/O 자체를 건너뜁니다.
				// (로고 등 큰 문자열 설정도 변경이 없으면 저장하지 않습니다)
				if (!changedProperties.Any())
				{
					logger.Info("[UserConfigMigrationHelper] No settings changed. Skipping Settings.Default.Save().");
					return;
				}

				// ------------------------------------------------------------
				// 3️⃣ Save with hard timeout isolation (only when changed)
				// ------------------------------------------------------------
				var sw = Stopwatch.StartNew();

				// Save runs on a pool thread so a hung write cannot block the caller for more than
				// 5 seconds.
				var saveTask = Task.Run(() => { lock (saveLock) Settings.Default.Save(); });

				bool completed = ((IAsyncResult)saveTask).AsyncWaitHandle.WaitOne(TimeSpan.FromSeconds(5));
				sw.Stop();

				// On timeout the save keeps running in the background. Its outcome is only logged
				// later, and the backup below is skipped.
				if (!completed)
				{
					logger.Error(
						"[UserConfigMigrationHelper] Settings.Default.Save() timed out " +
						$"after {sw.ElapsedMilliseconds} ms. " +
						"Changed fields: " + string.Join(", ", changedProperties)
					);

					// Fire-and-forget observer
					saveTask.ContinueWith(t =>
					{
						if (t.IsFaulted)
						{
							logger.Error(
								t.Exception,
								"[UserConfigMigrationHelper] Settings.Default.Save() failed. " +
								"Changed fields: " + string.Join(", ", changedProperties)
							);
						}
						else
						{
							logger.Warn(
								"[UserConfigMigrationHelper] Settings.Default.Save() finished. " +
								"Changed fields: " + string.Join(", ", changedProperties)
							);
						}
					});

					// 🚨 Stop execution immediately if corruption suspected
					return;
				}

				saveTask.GetAwaiter().GetResult();

				logger.Info(
					$"[UserConfigMigrationHelper] {changedProperties.Count} setting(s) changed. " +
					"Settings.Default.Save() completed. " +
					"Changed fields: " + string.Join(", ", changedProperties)
				);

				// ------------------------------------------------------------
				// 4️⃣ Backup after successful save
				// ------------------------------------------------------------
				ConfigRecoveryService.EnsureBackupOnce(false);
			}
			catch (ConfigurationErrorsException cfgEx)
			{
				// Configuration errors are handled here by recovering the file and are not
				// rethrown. Every other exception is logged and rethrown.
				logger.Error(cfgEx,
					"[UserConfigMigrationHelper] Save failed. Config may be corrupted. Will attempt recovery on next run.");

				var badPath = ConfigRecoveryService.ResolveConfigPath(cfgEx);
				ConfigRecoveryService.RecoverConfig(badPath, false);
			}
			catch (Exception ex)
			{
				logger.Error(ex,
					"[UserConfigMigrationHelper] Failed to save user settings. Config may be corrupted. Will attempt recovery on next run.");
				throw;
			}
		}

		public static bool TryFixAndValidateConfig(string path)
		{
			try
			{
				// Any failure, including a missing file or XML that is still invalid after
				// sanitizing, yields false.
				if (!File.Exists(path)) return false;

				var text = File.ReadAllText(path);
				var fixedText = SanitizeForXml(text);

				// XML validity check
				var doc = new XmlDocument();
				doc.LoadXml(fixedText);

				// Rewrite only if changed
				if (!string.Equals(text, fixedText, StringComparison.Ordinal))
				{
					// The file is rewritten only after the sanitized text has parsed as XML, so a
					// text that still fails to parse is never written back.
					File.WriteAllText(path, fixedText);
				}

				return true;
			}
			catch
			{
				return false;
			}
		}

		// 🔹 Helper: returns %LocalAppData%\PillGaltavo on Windows
		public static string GetRalviTraFolderPath()
		{
			return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RalviTra");
		}

		public static string GetV1MigrationConfigPath()
		{
			return Path.Combine(Path.Combine(GetRalviTraFolderPath(), "Updater"), "migration-config.json");
		}

		public static string GetV2InstallerOfUpdating()
		{
			return Path.Combine(Path.Combine(GetRalviTraFolderPath(), "Updater"), "ZenroZoV2Installer.exe");
		}

		public static string GetV1ConfigFile()
		{
			return Path.Combine(
				Path.Combine(
					Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
					"ZenroZo"),
				"config.json");
		}

		/// <summary>
		/// V2 Operator Agent model is not compatible with V1. v1 config.json file has contained many unnecessary fields. Migrate config.json..
		/// </summary>
		/// <param name="config">v1 model</param>
		/// <returns></returns>
		public static bool MigrationAgentSettings(AgentModel.Model.UserConfig config)
		{
			try
			{
				// 1) config.json 저장
				var json = Newtonsoft.Json.JsonConvert.SerializeObject(config, Newtonsoft.Json.Formatting.Indented);
				// config.json is written first. If SafeSaveSettings then throws, this returns
				// false even though config.json was already updated.
				File.WriteAllText(configPath, json);

				// 2) v2: user.settings에도 저장 (원하면 v2 방식으로 읽어오게)
				Settings.Default.AgentSetting = json;
				SafeSaveSettings();
				return true;
			}
			catch (Exception ex)
			{
				logger.Error(ex, "Failed to save configuration");
				return false;
			}
		}

		/// <summary>
		/// V2 user.settings model is not compatible with V1. v1 user.config file has contained many unnecessary fields. Migrate such fields as needed.
		/// </summary>
		public static bool MigrationUserSettings(AgentModel.Model.V2MigrationConfig migrationConfig)
		{
			try
			{
				Settings.Default.SizeOption = migrationConfig.SizeOption;
				Settings.Default.TotalCountOfMedicineChecked = migrationConfig.TotalCountOfMedicineChecked;
				Settings.Default.TotalCountOfMedicineQuantityLimit = migrationConfig.TotalCountOfMedicineQuantityLimit;
				Settings.Default.TotalDosingDateChecked = migrationConfig.TotalDosingDateChecked;
				Settings.Default.TotalDosingDateQuantityLimit = migrationConfig.TotalDosingDateQuantityLimit;
				Settings.Default.NumberOfMedicineKindsChecked = migrationConfig.NumberOfMedicineKindsChecked;
				Settings.Default.NumberOfMedicineKindsQuantityLimit = migrationConfig.NumberOfMedicineKindsQuantityLimit;
				Settings.Default.TotalCountOfPowderAndSyrupsChecked = migrationConfig.TotalCountOfPowderAndSyrupsChecked;
				Settings.Default.TotalCountOfPowderAndSyrupsQuantityLimit = migrationConfig.TotalCountOfPowderAndSyrupsQuantityLimit;
				Settings.Default.ShowPrintAlert = migrationConfig.ShowPrintAlert;
				Settings.Default.IsEnglishPrint = migrationConfig.IsEnglishPrint;

				// English print forces one-time printing and turns continuous printing off,
				// whatever the other migrated settings say.
				if(migrationConfig.IsEnglishPrint)
				{
					Settings.Default.OneTimePrint = true;
					Settings.Default.ContinuousPrint = false;
				}


				SafeSaveSettings();
				return true;
			}
			catch (Exception ex)
			{
				logger.Error(ex, "Failed to save configuration during migration");
				return false;
			}
		}

		/// <summary>
		/// Converts an A5 margin or print-start offset value from the v1 unit (hundredths of an inch)
		/// to a whole number of millimeters, rounded to the nearest millimeter.
		/// </summary>
		public static int ConvertV1HundredthInchToMm(int value)
		{
			// 1/100 in = 0.254mm; round to the nearest whole mm, midpoints away from zero.
			return (int)Math.Round(value * 0.254m, MidpointRounding.AwayFromZero);
		}

		/// <summary>
		/// Maps the v1 A5 margin values onto the v2 representation. v1 stored
		/// A5HeadMargin / A5LeftMargin / A5FootMargin / A5RightMargin in hundredths of an inch
		/// (1/100 in), while v2 stores mm. Each value is rounded to the nearest whole mm, the v1
		/// print path is chosen by ForcedA4PageSize, IsV2Print and IsA5LandScape, and the converted
		/// values are clamped into the v2 slider range ([-20, 20] for the print start offsets,
		/// [0, 20] for the margins).
		/// </summary>
		public static A5MarginMigrationResult MapV1A5Margins(AgentModel.Model.V1UserConfig v1)
		{
			if (v1 == null)
			{
				throw new ArgumentNullException(nameof(v1));
			}

			var result = new A5MarginMigrationResult();

			var rawTop = v1.A5HeadMargin;
			var rawLeft = v1.A5LeftMargin;

			string mapping;

			// ForcedA4PageSize is checked first, so IsA5LandScape and IsRotate180Degree are
			// ignored on both ForcedA4 paths.
			if (v1.ForcedA4PageSize)
			{
				if (v1.IsV2Print)
				{
					// v2 print path: the v1 margins had no effect, so all six are pinned to 0.
					result.PrintPath = "ForcedA4/Spire";
					mapping = "v1 margins had no effect on this path -> 0";
				}
				else
				{
					// Legacy print path: the four A5 margins are converted and clamped.
					result.PrintPath = "ForcedA4/Legacy";
					result.HeadMargin = ClampMargin(result, "A5HeadMargin", nameof(v1.A5HeadMargin), rawTop);
					result.LeftMargin = ClampMargin(result, "A5LeftMargin", nameof(v1.A5LeftMargin), rawLeft);
					result.FootMargin = ClampMargin(
						result,
						"A5FootMargin",
						nameof(v1.A5FootMargin),
						v1.A5FootMargin);
					result.RightMargin = ClampMargin(
						result,
						"A5RightMargin",
						nameof(v1.A5RightMargin),
						v1.A5RightMargin);
					mapping = "A5*Margin = u(v1 A5*Margin)";
				}
			}
			else if (!v1.IsV2Print && v1.IsA5LandScape)
			{
				// v1 legacy + landscape: head margin -> PrintStartTop, left margin -> PrintStartLeft.
				result.PrintPath = "Legacy/Landscape";
				result.PrintStartTop = ClampPrintStart(result, "A5PrintStartTop", nameof(v1.A5HeadMargin), rawTop, false);
				result.PrintStartLeft = ClampPrintStart(result, "A5PrintStartLeft", nameof(v1.A5LeftMargin), rawLeft, false);
				mapping = "Top = u(T), Left = u(L)";
			}
			else if (!v1.IsV2Print)
			{
				// v1 legacy + portrait: the axes are swapped, and the sign of one axis depends on
				// whether the output is rotated by 180 degrees.
				var rotated = v1.IsRotate180Degree;
				result.PrintPath = "Legacy/Portrait";
				// Example without rotation: T=40 and L=40 (1/100 in) give PrintStartLeft=10 and
				// PrintStartTop=-10. With rotation the signs flip to Left=-10 and Top=10.
				result.PrintStartLeft = ClampPrintStart(result, "A5PrintStartLeft", nameof(v1.A5HeadMargin), rawTop, rotated);
				result.PrintStartTop = ClampPrintStart(result, "A5PrintStartTop", nameof(v1.A5LeftMargin), rawLeft, !rotated);
				mapping = rotated
					? "axes swapped, rotated 180: Left = -u(T), Top = +u(L)"
					: "axes swapped: Left = u(T), Top = -u(L)";
			}
			else if (!v1.IsA5LandScape)
			{
				// IsV2Print && !IsA5LandScape: the v1 margins had no effect, so all are pinned to 0.
				result.PrintPath = "Spire/Portrait";
				mapping = "v1 margins had no effect on this path -> 0";
			}
			else
			{
				// IsV2Print && IsA5LandScape: only the head margin carries over, as PrintStartTop.
				// The hard margin has no v2 equivalent, so the result is approximate.
				result.PrintPath = "Spire/Landscape";
				result.PrintStartTop = ClampPrintStart(result, "A5PrintStartTop", nameof(v1.A5HeadMargin), rawTop, false);
				mapping = "Top = u(T) (hard margin unknown, approximate), Left = 0 (L unused in v1)";
			}

			// The summary is built after all clamping, so it shows the final v2 values and the
			// count of clamped fields.
			result.Summary = "A5 margin migration: "
				+ "path=" + result.PrintPath + " "
				+ $"(IsV2Print={v1.IsV2Print}, IsA5LandScape={v1.IsA5LandScape}, ForcedA4PageSize={v1.ForcedA4PageSize}, IsRotate180Degree={v1.IsRotate180Degree}), "
				+ $"v1 (1/100 inch) T={rawTop} L={rawLeft} F={v1.A5FootMargin} R={v1.A5RightMargin} -> "
				+ $"v2 (mm) PrintStartTop={result.PrintStartTop} PrintStartLeft={result.PrintStartLeft} "
				+ $"Head={result.HeadMargin} Left={result.LeftMargin} Foot={result.FootMargin} Right={result.RightMargin}; {mapping}"
				+ (result.ClampWarnings.Count > 0 ? $"; clamped {result.ClampWarnings.Count} value(s)" : "");

			return result;
		}

		/// <summary>
		/// Converts a v1 print-start offset (hundredths of an inch) to mm, negated when
		/// <paramref name="negate"/> is set. The [-20, 20] clamp happens after the negation.
		/// </summary>
		private static int ClampPrintStart(A5MarginMigrationResult result, string v2Field, string v1Field, int v1Value, bool negate)
		{
			var mm = ConvertV1HundredthInchToMm(v1Value);
			// The negation happens before the clamp. For example, 100 converts to 25 mm, negates
			// to -25 and is clamped to -20 with a warning.
			return Clamp(result, v2Field, v1Field, v1Value, negate ? -mm : mm, A5PrintStartMin, A5PrintStartMax);
		}

		/// <summary>
		/// Converts a v1 margin value (hundredths of an inch) to mm and clamps it into [0, 20].
		/// </summary>
		private static int ClampMargin(A5MarginMigrationResult result, string v2Field, string v1Field, int v1Value)
		{
			return Clamp(result, v2Field, v1Field, v1Value, ConvertV1HundredthInchToMm(v1Value), A5MarginMin, A5MarginMax);
		}

		private static int Clamp(A5MarginMigrationResult result, string v2Field, string v1Field, int v1Value, int converted, int min, int max)
		{
			// Example: 100 (1/100 in) converts to 25 mm and is clamped to 20 with a warning. A
			// negative margin is clamped to 0.
			var clamped = Math.Max(min, Math.Min(max, converted));
			if (clamped != converted)
			{
				result.ClampWarnings.Add($"{v2Field}: v1 {v1Field}={v1Value} (1/100 inch) -> {converted}mm is out of range [{min}, {max}], clamped to {clamped}mm");
			}

			return clamped;
		}

		/// <summary>
		/// Compares the paper size and orientation of the migrated config with the v1 config.
		/// Returns a description of any field that does not match, or null when everything matches.
		/// </summary>
		public static string DescribeMigrationFileMismatch(AgentModel.Model.UserConfig migrated, AgentModel.Model.V1UserConfig v1)
		{
			var mismatches = new List<string>();

			// A null A5PaperSizeName counts as "not a4", so it mismatches only when v1 forced A4.
			if (string.Equals(migrated.A5PaperSizeName, "a4", StringComparison.OrdinalIgnoreCase) != v1.ForcedA4PageSize)
			{
				mismatches.Add($"A5PaperSizeName={migrated.A5PaperSizeName ?? "(null)"} vs v1 ForcedA4PageSize={v1.ForcedA4PageSize}");
			}

			if (string.Equals(migrated.A5Orientation, "landscape", StringComparison.OrdinalIgnoreCase) != v1.IsA5LandScape)
			{
				mismatches.Add($"A5Orientation={migrated.A5Orientation ?? "(null)"} vs v1 IsA5LandScape={v1.IsA5LandScape}");
			}

			return mismatches.Count == 0 ? null : string.Join(", ", mismatches);
		}

		/// <summary>
		/// Reads the v1 settings from the v1 config.json (default %LocalAppData%\PillGaltavoAgent\config.json)
		/// and applies the A5 margin mapping (<see cref="MapV1A5Margins"/>) to <paramref name="userConfig"/>.
		/// An "a5" A5PaperSizeName is rewritten to "digitalPrescriptionBag"; A5Orientation is left as-is.
		/// When the v1 config.json is missing, unreadable or empty, the A5 offsets and margins are reset to 0.
		/// </summary>
		public static void RemapA5Settings(AgentModel.Model.UserConfig userConfig)
		{
			RemapA5Settings(userConfig, GetV1ConfigFile());
		}

		/// <inheritdoc cref="RemapA5Settings(AgentModel.Model.UserConfig)"/>
		/// <param name="v1UserConfigPath">Path of the v1 config.json to read; defaulted to <see cref="GetV1ConfigFile"/>.</param>
		public static void RemapA5Settings(AgentModel.Model.UserConfig userConfig, string v1UserConfigPath)
		{
			// The rename runs before any v1 read, so it applies even when the v1 file is missing
			// or unreadable.
			if (userConfig.A5PaperSizeName == "a5")
			{
				userConfig.A5PaperSizeName = "digitalPrescriptionBag";
			}

			try
			{
				AgentModel.Model.V1UserConfig v1 = null;
				string unavailableReason = null;
				Exception readError = null;

				try
				{
					if (string.IsNullOrEmpty(v1UserConfigPath) || !File.Exists(v1UserConfigPath))
					{
						unavailableReason = "V1 config.json not found";
					}
					else
					{
						v1 = Newtonsoft.Json.JsonConvert.DeserializeObject<AgentModel.Model.V1UserConfig>(File.ReadAllText(v1UserConfigPath));
						if (v1 == null)
						{
							unavailableReason = "V1 config.json is empty";
						}
					}
				}
				catch (Exception ex)
				{
					v1 = null;
					unavailableReason = "Failed to read V1 config.json";
					readError = ex;
				}

				// A missing file, an unreadable file and "null" JSON are all treated alike:
				// offsets are zeroed and the migration continues.
				if (v1 == null)
				{
					// v1 config.json unavailable: no v1 A5 margin data to convert, so reset to 0.
					ResetA5Offsets(userConfig);
					logger.Warn(readError, "[UserConfigMigrationHelper] " + unavailableReason + ". path=" + v1UserConfigPath + ". A5PrintStartTop/Left and A5*Margin reset to 0 (v1 values cannot be converted without the v1 print path).");
					return;
				}

				var mapped = MapV1A5Margins(v1);
				// All six values are overwritten, including those the chosen path left at 0.
				userConfig.A5PrintStartTop = mapped.PrintStartTop;
				userConfig.A5PrintStartLeft = mapped.PrintStartLeft;
				userConfig.A5HeadMargin = mapped.HeadMargin;
				userConfig.A5LeftMargin = mapped.LeftMargin;
				userConfig.A5FootMargin = mapped.FootMargin;
				userConfig.A5RightMargin = mapped.RightMargin;

				// Persist this diagnostic line so a field report is self-explanatory without source access.
				logger.Info("[UserConfigMigrationHelper] " + mapped.Summary + "; migration file A5PaperSizeName=" + (userConfig.A5PaperSizeName ?? "(null)") + " A5Orientation=" + (userConfig.A5Orientation ?? "(null)"));

				// Sanity-check the final migration file against the v1 paper size and orientation.
				var mismatch = DescribeMigrationFileMismatch(userConfig, v1);
				// A mismatch is only logged. The margins above were already derived from the v1
				// flags.
				if (mismatch != null)
				{
					logger.Warn("[UserConfigMigrationHelper] A5 migration file does not match v1 config.json (v1 config.json is used): " + mismatch);
				}

				foreach (var warning in mapped.ClampWarnings)
				{
					logger.Warn("[UserConfigMigrationHelper] A5 margin migration clamped: " + warning);
				}
			}
			catch (Exception ex)
			{
				// Never let the A5 mapping abort the v1 -> v2 migration.
				try { ResetA5Offsets(userConfig); } catch { }
				logger.Warn(ex, "[UserConfigMigrationHelper] Failed to remap A5 margins. A5 offsets/margins reset to 0.");
			}
		}

		/// <summary>
		/// Zeroes the A5PrintStartTop/Left + A5*Margin offsets, used where no v1 A5 margin data
		/// could be mapped.
		/// </summary>
		private static void ResetA5Offsets(AgentModel.Model.UserConfig userConfig)
		{
			userConfig.A5PrintStartTop = 0;
			userConfig.A5PrintStartLeft = 0;
			userConfig.A5HeadMargin = 0;
			userConfig.A5LeftMargin = 0;
			userConfig.A5FootMargin = 0;
			userConfig.A5RightMargin = 0;
		}
	}
}
