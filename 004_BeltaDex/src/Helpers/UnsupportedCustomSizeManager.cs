/*
 * Decides, for a printer and tray name pair, whether custom paper sizes should be treated as
 * supported, and answers false only when three checks all agree. First, the driver name (read
 * through the spooler with OpenPrinter and GetPrinter level 2) must contain the vendor token
 * tested in SupportsCustomPaperSize. Second, the tray must resolve through DeviceCapabilities to
 * the one bin ID treated as a cassette. Third, the driver name must contain a series key or model
 * string from the JSON blacklist. The first check loads the blacklist unless Load has already run,
 * and any failure makes the answer true. Tray lookups go through the port name and bin list, and
 * each result is stored per printer and tray pair in a shared static cache.
 */
using Newtonsoft.Json;
using NLog;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace BeltaDex.Helpers
{
    /// <summary>
    /// Provides a centralized manager for identifying printers and specific paper trays that do not natively support custom paper sizes.
    /// <para>
    /// This class loads a blacklist from a JSON configuration file and identifies hardware features via Win32 API calls at runtime.
    /// </para>
    /// </summary>
    public static class UnsupportedCustomSizeManager
    {
        private static Logger _logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Maps each series key to a model list. Load replaces it as a whole, and it starts empty,
        /// so a check before a successful load matches nothing. Both sides are lowercased when
        /// matching, so casing in the JSON does not matter.
        /// </summary>
        private static Dictionary<string, List<string>> _blacklist = new Dictionary<string, List<string>>();
        /// <summary>
        /// Resolved against the application base directory, so the JSON file must sit next to the
        /// executable, not in the working directory.
        /// </summary>
        private static readonly string jsonPath = Path.Combine(AppContext.BaseDirectory, "unsupported_custom_paper_models.json");
        
        /// <summary>
        /// Cache for hardware tray identification results to reduce expensive Win32 DeviceCapabilities calls.
        /// </summary>
        private static readonly Dictionary<string, bool> _trayCache = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Set only after a successful Load. While it stays false, every SupportsCustomPaperSize
        /// call retries Load, so a file added later is picked up on the next check.
        /// </summary>
        private static bool _initialized = false;

        #region Win32 API

        /// <summary>Opens a handle to a printer.</summary>
        [DllImport("winspool.drv", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool OpenPrinter(string pPrinterName, out IntPtr phPrinter, IntPtr pDefault);

        /// <summary>Retrieves printer information.</summary>
        [DllImport("winspool.drv", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool GetPrinter(IntPtr hPrinter, int Level, IntPtr pPrinter, int cbBuf, out int pcbNeeded);

        /// <summary>Closes an open printer handle.</summary>
        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool ClosePrinter(IntPtr hPrinter);

        /// <summary>
        /// Marshalable structure for retrieving Level 2 printer information.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        private struct PRINTER_INFO_2
        {
            #region Public Fields
            /// <summary>
            /// Field order and types mirror the Win32 PRINTER_INFO_2 layout because
            /// Marshal.PtrToStructure copies the buffer sequentially. Reordering, removing or
            /// retyping any field shifts every later offset, including pPortName and pDriverName,
            /// which this class reads.
            /// </summary>
            public string pServerName;
            public string pPrinterName;
            public string pShareName;
            public string pPortName;
            public string pDriverName;
            public string pComment;
            public string pLocation;
            public IntPtr pDevMode;
            public string pSepFile;
            public string pPrintProcessor;
            public string pDatatype;
            public string pParameters;
            public IntPtr pSecurityDescriptor;
            public uint Attributes;
            public uint Priority;
            public uint DefaultPriority;
            public uint StartTime;
            public uint UntilTime;
            public uint Status;
            public uint cJobs;
            public uint AveragePPM;

            #endregion

        }
        #endregion


        /// <summary>
        /// Loads the paper size support blacklist from the JSON configuration file.
        /// <para>
        /// The JSON file typically contains a dictionary where keys are model series (e.g., "SL-M2020")
        /// and values are lists of specific model strings that should be blacklisted.
        /// </para>
        /// </summary>
        /// <exception cref="FileNotFoundException">Thrown if the configuration file is missing.</exception>
        /// <exception cref="Exception">Thrown if JSON parsing fails or IO errors occur.</exception>
        public static void Load()
        {
            _logger.Info("[UnsupportedCustomSizeManager] Loading unsupported custom paper models...");
            try
            {
                //should not use substring to make sure exe and unsupported_custom_paper_models.json are put together.
                if (!File.Exists(jsonPath))
                    throw new FileNotFoundException("Unsupported custom size manager file not found: " + jsonPath);

                // A JSON body of null deserializes to null and is replaced by an empty dictionary,
                // so later iteration never meets null. A malformed body throws before the
                // assignment, which leaves both the previous blacklist and the uninitialized flag
                // as they were.
                _blacklist = JsonConvert.DeserializeObject<Dictionary<string, List<string>>>(
                    File.ReadAllText(jsonPath)) ?? new Dictionary<string, List<string>>();

                _initialized = true;
                _logger.Info("[UnsupportedCustomSizeManager] Successfully loaded unsupported custom paper models.");
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "[UnsupportedCustomSizeManager] Failed to load unsupported custom paper models.");
                // Rethrows after logging so the caller picks the fallback; SupportsCustomPaperSize
                // turns a failed load into a true answer.
                throw;
            }
        }

        /// <summary>
        /// Determines whether a specific printer and tray combination supports custom (non-standard) paper sizes.
        /// <para>
        /// The logic follows these steps:
        /// 1. Verifies the printer is a Canon model.
        /// 2. Identifies if the target tray is a cassette tray using Win32 hardware discovery.
        /// 3. Compares the detected driver name against the loaded JSON blacklist.
        /// </para>
        /// </summary>
        /// <param name="printerName">The Windows system name of the printer.</param>
        /// <param name="trayName">The friendly name of the input tray (e.g., "Tray 1", or "MP Tray 2").</param>
        /// <returns>True if custom paper is supported; False if the specific printer/tray is blacklisted.</returns>
        public static bool SupportsCustomPaperSize(string printerName, string trayName)
        {
            _logger.Info($"[UnsupportedCustomSizeManager] Checking custom paper support for printer '{printerName}', tray '{trayName}': Start");

            try
            {
                // Loads on first use. A failed load answers true and leaves the flag false, so the
                // next call reads the file again.
                if (!_initialized)
                {
                    try { Load(); }
                    catch (Exception ex)
                    {
                        _logger.Warn(ex, "[UnsupportedCustomSizeManager] Load failed, assuming custom paper size is supported by default.");
                        _logger.Info($"[UnsupportedCustomSizeManager] Checking custom paper support for printer '{printerName}', tray '{trayName}': End (assumed true due to load failure)");
                        return true;
                    }

                }

                // Empty names answer true before any spooler call is made.
                if (string.IsNullOrEmpty(printerName) || string.IsNullOrEmpty(trayName))
                {
                    _logger.Info($"[UnsupportedCustomSizeManager] Printer or tray name empty, assuming custom paper supported: End");
                    return true;
                }

                // A null driver name, from an unknown printer or a spooler failure, becomes an
                // empty string. That fails the vendor test below, so the answer is true.
                string driver = GetDriverName(printerName)?.ToLowerInvariant() ?? "";

                // Only drivers whose lowercased name contains the vendor token go on. All others
                // answer true without touching trays or the blacklist.
                if (!driver.Contains("canon"))
                {
                    _logger.Info($"[UnsupportedCustomSizeManager] Printer '{printerName}' is not Canon, custom paper supported: End");
                    return true;
                }

                // Runs the cached bin lookup. A tray that resolves to any other ID, or cannot be
                // resolved at all, answers true.
                if (!IsCanonCassetteTray(printerName, trayName))
                {
                    _logger.Info($"[UnsupportedCustomSizeManager] Tray '{trayName}' is not a Canon cassette bin, custom paper supported: End");
                    return true;
                }

                // Matches substrings of the lowercased driver name. For a key "abc-100" with
                // models ["abc-100w"], a driver named "vendor abc-100 series" matches the key
                // itself and returns false before the model list is scanned.
                foreach (var kvp in _blacklist)
                {
                    string seriesKey = kvp.Key.ToLowerInvariant();

                    if (driver.Contains(seriesKey))
                    {
                        _logger.Info($"[UnsupportedCustomSizeManager] Printer '{printerName}' is in blacklist series '{seriesKey}'. Custom paper NOT supported: End");
                        return false;
                    }

                    foreach (var model in kvp.Value)
                    {
                        if (driver.Contains(model.ToLowerInvariant()))
                        {
                            _logger.Info($"[UnsupportedCustomSizeManager] Printer '{printerName}' matches blacklist model '{model}'. Custom paper NOT supported: End");
                            return false;
                        }
                    }
                }

                _logger.Info($"[UnsupportedCustomSizeManager] Printer '{printerName}', tray '{trayName}' supports custom paper size: End");
                return true;
            }
            catch (Exception ex)
            {
                // Any unexpected exception is logged and treated as supported, so a failure in
                // this check never blocks a custom size.
                _logger.Error(ex, $"[UnsupportedCustomSizeManager] Error checking custom paper support for printer '{printerName}', tray '{trayName}'. Assuming supported: End");
                return true;
            }
        }


        /// <summary>
        /// Retrieves the internal driver name for a specified printer using the Win32 API.
        /// </summary>
        /// <param name="printerName">The name of the installed printer.</param>
        /// <returns>The driver name string if found; otherwise, null.</returns>
        public static string GetDriverName(string printerName)
        {
            _logger.Info($"[UnsupportedCustomSizeManager] Retrieving driver name for printer '{printerName}': Start");
            IntPtr hPrinter = IntPtr.Zero;

            try
            {
                // Uses this class's own winspool imports and returns null when the printer cannot
                // be opened, for example for an unknown name.
                if (!OpenPrinter(printerName, out hPrinter, IntPtr.Zero))
                {
                    _logger.Warn($"[UnsupportedCustomSizeManager] OpenPrinter failed for '{printerName}'. End");
                    return null;
                }

                // This sizing call passes a null buffer, so it fails by design. It still reports
                // in needed the bytes required for the struct plus the strings it points to, which
                // is why its return value is ignored.
                GetPrinter(hPrinter, 2, IntPtr.Zero, 0, out int needed);
                if (needed <= 0)
                {
                    _logger.Warn($"[UnsupportedCustomSizeManager] GetPrinter returned 0 bytes needed for '{printerName}'. End");
                    return null;
                }

                // The struct's string fields point into this same buffer, so PtrToStructure must
                // copy the driver name into a managed string before the finally frees it.
                IntPtr buffer = Marshal.AllocHGlobal(needed);
                try
                {
                    if (!GetPrinter(hPrinter, 2, buffer, needed, out _))
                    {
                        _logger.Warn($"[UnsupportedCustomSizeManager] GetPrinter failed filling buffer for '{printerName}'. End");
                        return null;
                    }
                    var info = Marshal.PtrToStructure<PRINTER_INFO_2>(buffer);

                    _logger.Info($"[UnsupportedCustomSizeManager] Retrieved driver name for printer '{printerName}': {info.pDriverName}. End");
                    return info.pDriverName;
                }
                finally
                {
                    Marshal.FreeHGlobal(buffer);
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, $"[UnsupportedCustomSizeManager] Exception while retrieving driver name for printer '{printerName}'. End (assumed null)");
                return null;
            }
            finally
            {
                // Closes the handle on every path once it is open, including the null returns
                // inside the try.
                if (hPrinter != IntPtr.Zero)
                {
                    ClosePrinter(hPrinter);
                    _logger.Info($"[UnsupportedCustomSizeManager] Closed printer handle for '{printerName}'. End");
                }
            }
        }


        /// <summary>
        /// Checks if the specific tray is cassette.
        /// </summary>
        /// <param name="printerName">Windows printer name.</param>
        /// <param name="trayName">Paper source name (e.g., "Tray 1").</param>
        public static bool IsCanonCassetteTray(string printerName, string trayName)
        {
            // Joins printer and tray with "||". The cache ignores case, so "Tray 1" and "TRAY 1"
            // share one entry.
            string cacheKey = $"{printerName}||{trayName}";
            // A cache hit skips the spooler entirely. Entries never expire, so a driver or tray
            // change during the process lifetime is not seen.
            if (_trayCache.TryGetValue(cacheKey, out bool cached))
            {
                return cached;
            }

            IntPtr hPrinter = IntPtr.Zero;
            bool isCassette = false;

            try
            {
                // Opens through Win32Native, not this class's imports. A failed open answers
                // false, and the finally caches that false.
                if (!Win32Native.OpenPrinter(printerName, out hPrinter, IntPtr.Zero))
                {
                    return false;
                }

                string portName = GetPrinterPortName(hPrinter);
                if (string.IsNullOrEmpty(portName))
                {
                    return false;
                }

                // -1 means the bins could not be read or no bin name equals trayName, ignoring
                // case.
                short trayId = GetTrayId(printerName, portName, trayName);
                if (trayId == -1)
                {
                    return false;
                }

                // Only bin ID 267 counts as a cassette; every other resolved ID answers false.
                isCassette = (trayId == 267);
                return isCassette;
            }
            catch
            {
                // Exceptions answer false and, like every early return, are cached as false by the
                // finally.
                return false;
            }
            finally
            {
                if (hPrinter != IntPtr.Zero)
                {
                    Win32Native.ClosePrinter(hPrinter);
                }

                // Runs after every return above, so every outcome is stored, failures included;
                // isCassette is true only when the ID matched.
                _trayCache[cacheKey] = isCassette;
            }
        }

        /// <summary>
        /// Retrieves the low-level port name (e.g., LPT1, USB001) associated with an opened printer handle.
        /// </summary>
        /// <param name="hPrinter">Handle to the printer.</param>
        /// <returns>Port name or null on failure.</returns>
        private static string GetPrinterPortName(IntPtr hPrinter)
        {
            _logger.Info("[UnsupportedCustomSizeManager] Retrieving printer port name: Start");

            // A zero handle is rejected before any native call.
            if (hPrinter == IntPtr.Zero)
            {
                _logger.Warn("[UnsupportedCustomSizeManager] Printer handle is null. End (return null)");
                return null;
            }

            IntPtr pInfo = IntPtr.Zero;

            try
            {
                int needed = 0;

                try
                {
                    // Same two-call sizing pattern as GetDriverName: this first call only fills
                    // needed.
                    Win32Native.GetPrinter(hPrinter, 2, IntPtr.Zero, 0, out needed);
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "[UnsupportedCustomSizeManager] GetPrinter initial call failed. End (return null)");
                    return null;
                }

                if (needed <= 0)
                {
                    _logger.Warn("[UnsupportedCustomSizeManager] GetPrinter returned 0 bytes needed for port name. End");
                    return null;
                }

                pInfo = Marshal.AllocHGlobal(needed);
                if (pInfo == IntPtr.Zero)
                {
                    _logger.Warn("[UnsupportedCustomSizeManager] Failed to allocate memory for PRINTER_INFO_2. End (return null)");
                    return null;
                }

                try
                {
                    if (!Win32Native.GetPrinter(hPrinter, 2, pInfo, needed, out _))
                    {
                        _logger.Warn("[UnsupportedCustomSizeManager] GetPrinter failed while retrieving port name. End");
                        return null;
                    }

                    PRINTER_INFO_2 printerInfo;

                    if (pInfo == IntPtr.Zero)
                    {
                        _logger.Warn("[UnsupportedCustomSizeManager] pInfo pointer is null after allocation. End");
                        return null;
                    }

                    try
                    {
                        // The copy turns pPortName into a managed string here, before the finally
                        // frees pInfo.
                        printerInfo = Marshal.PtrToStructure<PRINTER_INFO_2>(pInfo);
                    }
                    catch (Exception ex)
                    {
                        _logger.Error(ex, "[UnsupportedCustomSizeManager] PtrToStructure failed. End (return null)");
                        return null;
                    }

                    _logger.Info($"[UnsupportedCustomSizeManager] Successfully retrieved port name: {printerInfo.pPortName}. End");
                    return printerInfo.pPortName;
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "[UnsupportedCustomSizeManager] Exception occurred during GetPrinter data processing. End (return null)");
                    return null;
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "[UnsupportedCustomSizeManager] Unexpected exception in GetPrinterPortName. End (return null)");
                return null;
            }
            finally
            {
                // Frees the buffer on every exit, including the returns from the nested catches.
                if (pInfo != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(pInfo);
                }
            }
        }

        /// <summary>
        /// Resolves a user-friendly tray name to its hardware ID using DeviceCapabilities.
        /// </summary>
        /// <param name="printerName">Windows printer name.</param>
        /// <param name="portName">Low-level port name.</param>
        /// <param name="trayName">Friendly tray name.</param>
        /// <returns>Hardware tray ID or -1.</returns>
        private static short GetTrayId(string printerName, string portName, string trayName)
        {
            _logger.Info($"[UnsupportedCustomSizeManager] Starting GetTrayId for printer '{printerName}', port '{portName}', tray '{trayName}'...");

            // The finally frees both native buffers, whichever step fails.
            IntPtr hBins = IntPtr.Zero;
            IntPtr hNames = IntPtr.Zero;

            try
            {
                int binsCount = 0;
                short[] binIds;

                // --- Get bin count ---
                try
                {
                    // DC_BINS with a null output buffer returns how many bins the driver reports.
                    // The port name from GetPrinterPortName is passed as the device port.
                    binsCount = Win32Native.DeviceCapabilities(printerName, portName, 6, IntPtr.Zero, IntPtr.Zero);
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "[UnsupportedCustomSizeManager] DeviceCapabilities(DC_BINS) failed. Ending GetTrayId.");
                    return -1;
                }

                if (binsCount <= 0)
                {
                    _logger.Warn("[UnsupportedCustomSizeManager] No bins found. Ending GetTrayId.");
                    return -1;
                }

                // --- Retrieve bin IDs ---
                try
                {
                    // Each bin ID is a 16-bit WORD, so the buffer holds 2 bytes per bin: 5 bins
                    // need 10 bytes. The second DC_BINS call then fills it.
                    hBins = Marshal.AllocHGlobal(2 * binsCount);
                    Win32Native.DeviceCapabilities(printerName, portName, 6, hBins, IntPtr.Zero);
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "[UnsupportedCustomSizeManager] Failed to get bin IDs. Ending GetTrayId.");
                    return -1;
                }

                binIds = new short[binsCount];
                try
                {
                    // Copies binsCount shorts, not bytes, so index i in binIds lines up with the
                    // i-th name read below.
                    Marshal.Copy(hBins, binIds, 0, binsCount);
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "[UnsupportedCustomSizeManager] Failed to copy bin IDs. Ending GetTrayId.");
                    return -1;
                }

                // --- Match name ---
                try
                {
                    // DC_BINNAMES (12) returns one fixed 24-character UTF-16 slot per bin, 48
                    // bytes each, in the same order as the bin IDs.
                    int nameBuffer = 48; // 24 wchar safety
                    hNames = Marshal.AllocHGlobal(binsCount * nameBuffer);
                    Win32Native.DeviceCapabilities(printerName, portName, 12, hNames, IntPtr.Zero);
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "[UnsupportedCustomSizeManager] Failed to get bin names. Ending GetTrayId.");
                    return -1;
                }

                for (int i = 0; i < binsCount; i++)
                {
                    string trayCandidate = null;
                    try
                    {
                        // Slot i starts at byte i * 48, so the third bin (i = 2) begins at byte
                        // 96. PtrToStringUni stops at the first null character.
                        trayCandidate = Marshal.PtrToStringUni(IntPtr.Add(hNames, i * 24 * 2));
                    }
                    catch (Exception ex)
                    {
                        _logger.Warn(ex, "[UnsupportedCustomSizeManager] Failed to read tray name, skipping tray.");
                        continue;
                    }
                    _logger.Info($"[UnsupportedCustomSizeManager] Found tray '{trayCandidate}' with ID {binIds[i]}");

                    // The first name equal to trayName (ignoring case) wins, and the ID at the
                    // same index is returned. Later duplicates are never reached.
                    if (!string.IsNullOrEmpty(trayCandidate) && trayCandidate.Equals(trayName, StringComparison.OrdinalIgnoreCase))
                    {
                        _logger.Info($"[UnsupportedCustomSizeManager] Matching tray found. ID={binIds[i]}. Ending GetTrayId.");
                        return binIds[i];
                    }
                }

                _logger.Warn("[UnsupportedCustomSizeManager] No matching tray found. Ending GetTrayId.");
                return -1;
            }
            catch (Exception ex)
            {
                _logger.Error(ex, $"[UnsupportedCustomSizeManager] Unexpected exception in GetTrayId for tray '{trayName}'. Ending GetTrayId.");
                return -1;
            }
            finally
            {
                if (hBins != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(hBins);
                }
                if (hNames != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(hNames);
                }
            }
        }

    }
}
