/*
 * Builds one multi-section text report about a print job and writes it as a single Info entry
 * through the supplied NLog logger. The report covers the printer, the document's page settings,
 * the driver DEVMODE, supported paper sizes and trays, installed printers and the slice of user
 * configuration that applies to the job. LogPrinterInfo fills a StringBuilder and hands the
 * DEVMODE section to AppendDevModeInfo, which reads the native block behind a global memory handle
 * and then releases it. The driver-name, borderless and DEVMODE probes each catch their own
 * failures, so one failed probe does not lose the rest of the report. Other exceptions become an
 * Error entry, and a failure while logging that error is swallowed, so exceptions do not reach the
 * caller.
 */
using System;
using System.Drawing.Printing;
using System.Runtime.InteropServices;
using System.Text;
using AgentModel.Model;
using Newtonsoft.Json;
using NLog;

namespace BeltaDex.Helpers
{
    /// <summary>
    /// Keeps no state between calls; each report is built in its own StringBuilder.
    /// </summary>
    public static class PrintDebugLogger
    {
        /// <summary>
        /// The kernel32 global-memory functions pin and release the DEVMODE block returned by
        /// PrinterSettings.GetHdevmode, a handle the caller owns and must free.
        /// </summary>
        [DllImport("kernel32.dll")]
        private static extern IntPtr GlobalLock(IntPtr hMem);

        [DllImport("kernel32.dll")]
        private static extern bool GlobalUnlock(IntPtr hMem);

        [DllImport("kernel32.dll")]
        private static extern IntPtr GlobalFree(IntPtr hMem);

        /// <summary>
        /// isA4 chooses which part of config is serialized: A4 printer, tray and margins, or the A5
        /// settings. title only labels the header. Because config is first read at the very end, a
        /// null config throws after the whole report is built, and only the error entry is logged.
        /// </summary>
        public static void LogPrinterInfo(
            ILogger logger,
            PrintDocument printDocument,
            UserConfig config,
            bool isA4,
            string title = "Print Debug")
        {
            try
            {
                var sb = new StringBuilder();
                // PrinterSettings describes the device, while DefaultPageSettings is the
                // document's page setup that the job will use; the Selected flags below compare
                // the two.
                var printerSettings = printDocument.PrinterSettings;
                var pageSettings = printDocument.DefaultPageSettings;

                sb.AppendLine("============================================================");
                sb.AppendLine("                    PRINTER DEBUG INFO");
                sb.AppendLine("============================================================");
                sb.AppendLine($"Title                    : {title}");
                sb.AppendLine($"Time                     : {DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}");
                sb.AppendLine();

                sb.AppendLine("[Printer]");
                sb.AppendLine($"PrinterName              : {printerSettings.PrinterName}");
                sb.AppendLine($"IsValid                  : {printerSettings.IsValid}");
                sb.AppendLine($"IsDefaultPrinter         : {printerSettings.IsDefaultPrinter}");
                sb.AppendLine($"SupportsColor            : {printerSettings.SupportsColor}");
                sb.AppendLine($"MaximumCopies            : {printerSettings.MaximumCopies}");
                sb.AppendLine($"CanDuplex                : {printerSettings.CanDuplex}");
                sb.AppendLine($"Duplex                   : {printerSettings.Duplex}");

                // A driver-name lookup failure is recorded as a DriverInfo line carrying the
                // exception message, and the report continues.
                try
                {
                    var driverName = UnsupportedCustomSizeManager.GetDriverName(printerSettings.PrinterName);
                    sb.AppendLine($"DriverName               : {driverName}");
                }
                catch (Exception ex)
                {
                    sb.AppendLine($"DriverInfo               : Failed ({ex.Message})");
                }

                sb.AppendLine();
                sb.AppendLine("[Current Page Settings]");
                sb.AppendLine($"Landscape                : {pageSettings.Landscape}");
                sb.AppendLine($"Color                    : {pageSettings.Color}");
                // System.Drawing reports margins, hard margins and the printable area in
                // hundredths of an inch, so L=100 means one inch.
                sb.AppendLine($"Margins                  : " +
                              $"L={pageSettings.Margins.Left}, " +
                              $"R={pageSettings.Margins.Right}, " +
                              $"T={pageSettings.Margins.Top}, " +
                              $"B={pageSettings.Margins.Bottom}");
                sb.AppendLine($"HardMarginX              : {pageSettings.HardMarginX}");
                sb.AppendLine($"HardMarginY              : {pageSettings.HardMarginY}");
                sb.AppendLine($"PrintableArea            : " +
                              $"X={pageSettings.PrintableArea.X}, " +
                              $"Y={pageSettings.PrintableArea.Y}, " +
                              $"W={pageSettings.PrintableArea.Width}, " +
                              $"H={pageSettings.PrintableArea.Height}");

                // A failed borderless check is swallowed, so the IsBorderless line is simply
                // absent from the report.
                try
                {
	                var isBorderless = PdfUtils.IsBorderlessSet(pageSettings);
                    sb.AppendLine($"IsBorderless             : {isBorderless}");
                }
                catch
                {
                }

                // With no resolution available, the resolution line is omitted.
                if (pageSettings.PrinterResolution != null)
                {
                    sb.AppendLine($"PrinterResolution        : " +
                                  $"{pageSettings.PrinterResolution.X} x {pageSettings.PrinterResolution.Y}");
                }

                sb.AppendLine();
                // AppendDevModeInfo ends its section with its own blank line, or a failure line
                // followed by a blank line, so no separator is added here.
                AppendDevModeInfo(sb, printerSettings);

                sb.AppendLine("[Current Paper Size]");
                // With no paper size set, the header is still printed with an empty body, and
                // every Selected flag below is false.
                if (pageSettings.PaperSize != null)
                {
                    sb.AppendLine($"PaperName                : {pageSettings.PaperSize.PaperName}");
                    sb.AppendLine($"Kind                     : {pageSettings.PaperSize.Kind}");
                    sb.AppendLine($"RawKind                  : {pageSettings.PaperSize.RawKind}");
                    sb.AppendLine($"Width                    : {pageSettings.PaperSize.Width}");
                    sb.AppendLine($"Height                   : {pageSettings.PaperSize.Height}");
                }

                sb.AppendLine();
                sb.AppendLine("[Current Paper Source / Tray]");
                if (pageSettings.PaperSource != null)
                {
                    sb.AppendLine($"SourceName               : {pageSettings.PaperSource.SourceName}");
                    sb.AppendLine($"Kind                     : {pageSettings.PaperSource.Kind}");
                    sb.AppendLine($"RawKind                  : {pageSettings.PaperSource.RawKind}");
                }

                sb.AppendLine();
                sb.AppendLine("[Supported Paper Sizes]");
                // Selected matches by name, ignoring case, so two listed sizes that share a name
                // both show Selected=True even when their dimensions differ.
                foreach (PaperSize paperSize in printerSettings.PaperSizes)
                {
                    bool isSelected = pageSettings.PaperSize != null &&
                                      paperSize.PaperName.Equals(
                                          pageSettings.PaperSize.PaperName,
                                          StringComparison.OrdinalIgnoreCase);

                    sb.AppendLine(
                        $"- Name='{paperSize.PaperName}' " +
                        $"| Kind={paperSize.Kind} " +
                        $"| RawKind={paperSize.RawKind} " +
                        $"| W={paperSize.Width} " +
                        $"| H={paperSize.Height} " +
                        $"| Selected={isSelected}");
                }

                sb.AppendLine();
                sb.AppendLine("[Supported Paper Sources / Trays]");
                // Trays are matched by SourceName in the same case-insensitive way.
                foreach (PaperSource paperSource in printerSettings.PaperSources)
                {
                    bool isSelected = pageSettings.PaperSource != null &&
                                      paperSource.SourceName.Equals(
                                          pageSettings.PaperSource.SourceName,
                                          StringComparison.OrdinalIgnoreCase);

                    sb.AppendLine(
                        $"- Name='{paperSource.SourceName}' " +
                        $"| Kind={paperSource.Kind} " +
                        $"| RawKind={paperSource.RawKind} " +
                        $"| Selected={isSelected}");
                }

                sb.AppendLine();
                sb.AppendLine("[Installed Printers]");
                // The installed-printer list is read fresh from the spooler here rather than from
                // PrinterHelper's cache.
                foreach (string printerName in PrinterSettings.InstalledPrinters)
                {
                    bool isSelected = printerName.Equals(
                        printerSettings.PrinterName,
                        StringComparison.OrdinalIgnoreCase);

                    sb.AppendLine($"- {printerName} | Selected={isSelected}");
                }

                sb.AppendLine();
                sb.AppendLine("[UserConfig]");
                object configForLog;
                // The A4 layout logs the A4 printer, the tray and all four margins.
                if (isA4)
                {
                    configForLog = new
                    {
                        config.IsPrintByPrinter,
                        config.SelectedPaperSizeName,
                        Data = new
                        {
                            config.A4SelectedPrinterName,
                            config.A4TrayName,
                            Margins = new
                            {
	                            config.A4LeftMargin,
	                            config.A4RightMargin,
	                            config.A4HeadMargin,
	                            config.A4FootMargin
                            }
                        }
                    };
                }
                else
                {
                    // The comparison is ordinal and case-sensitive: "a4" logs the A5 margins,
                    // while "A4" or any other name falls to the branch that logs the print-start
                    // offset instead of margins.
                    if (config.A5PaperSizeName == "a4")
                    {
                        configForLog = new
                        {
                            config.IsPrintByPrinter,
                            config.SelectedPaperSizeName,
                            Data = new
                            {
                                config.A5SelectedPrinterName,
                                config.A5TrayName,
                                config.A5PaperSizeName,
                                config.A5Orientation,
                                Margins = new
                                {
                                    config.A5LeftMargin,
                                    config.A5RightMargin,
                                    config.A5HeadMargin,
                                    config.A5FootMargin
                                },
                                config.IsRotate180Degree
                            }
                        };
                    }
                    else
                    {
                        // A5PrintStartLeft and A5PrintStartTop appear in the JSON renamed as
                        // A5PrintStart.Left and A5PrintStart.Top.
                        configForLog = new
                        {
                            config.IsPrintByPrinter,
                            config.SelectedPaperSizeName,
                            Data = new
                            {
                                config.A5SelectedPrinterName,
                                config.A5TrayName,
                                config.A5PaperSizeName,
                                config.A5Orientation,
                                A5PrintStart = new
                                {
                                    Left = config.A5PrintStartLeft,
                                    Top = config.A5PrintStartTop
                                },
                                config.IsRotate180Degree
                            }
                        };
                    }
                }

                // The anonymous objects serialize with property names taken from the config
                // members, so the JSON keys match UserConfig's names.
                sb.AppendLine(JsonConvert.SerializeObject(configForLog, Formatting.Indented));
                sb.AppendLine();

                sb.AppendLine("============================================================");
                // A single Info call keeps the report contiguous in the log, even when other
                // threads log at the same time.
                logger.Info(sb.ToString());
            }
            catch (Exception ex)
            {
                // This inner guard keeps a failing logger from throwing out of the error path.
                try
                {
                    logger.Error(ex, "[PrintDebugLogger] Failed to log printer info.");
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// GetHdevmode allocates a fresh DEVMODE copy. It is locked to get a pointer, copied into
        /// the managed DEVMODE struct, then unlocked and freed through nested finally blocks, so
        /// the unlock always comes before the free. Any exception, for example from an invalid
        /// printer name, produces a "[DEVMODE] Failed" line instead of the section.
        /// </summary>
        private static void AppendDevModeInfo(StringBuilder sb, PrinterSettings printerSettings)
        {
            try
            {
                IntPtr hDevMode = printerSettings.GetHdevmode();

                try
                {
                    IntPtr ptr = GlobalLock(hDevMode);

                    try
                    {
                        // PtrToStructure copies the bytes into a managed struct, so the fields
                        // stay usable after the block is unlocked and freed.
                        DEVMODE devMode = Marshal.PtrToStructure<DEVMODE>(ptr);

                        sb.AppendLine("[DEVMODE]");
                        sb.AppendLine($"dmDeviceName             : {devMode.dmDeviceName}");
                        // dmFields is a bit mask of which DEVMODE members the driver filled in, so
                        // it is printed in hex.
                        sb.AppendLine($"dmFields                 : 0x{devMode.dmFields:X}");
                        sb.AppendLine($"dmOrientation            : {devMode.dmOrientation} " +
                                      $"({GetOrientationName(devMode.dmOrientation)})");
                        sb.AppendLine($"dmPaperSize              : {devMode.dmPaperSize}");
                        sb.AppendLine($"dmPaperWidth             : {devMode.dmPaperWidth}");
                        sb.AppendLine($"dmPaperLength            : {devMode.dmPaperLength}");
                        sb.AppendLine($"dmDefaultSource          : {devMode.dmDefaultSource}");
                        sb.AppendLine($"dmPrintQuality           : {devMode.dmPrintQuality}");
                        sb.AppendLine($"dmYResolution            : {devMode.dmYResolution}");
                        sb.AppendLine($"dmFormName               : {devMode.dmFormName}");
                        sb.AppendLine();
                    }
                    finally
                    {
                        GlobalUnlock(hDevMode);
                    }
                }
                finally
                {
                    // The handle is freed even when GlobalLock or the marshalling fails, because
                    // GetHdevmode's copy belongs to this method.
                    GlobalFree(hDevMode);
                }
            }
            catch (Exception ex)
            {
                sb.AppendLine($"[DEVMODE] Failed : {ex.Message}");
                sb.AppendLine();
            }
        }

        /// <summary>
        /// The values 1 and 2 follow DEVMODE's portrait and landscape constants; 0 or any other
        /// value prints "Unknown".
        /// </summary>
        private static string GetOrientationName(short orientation)
        {
            switch (orientation)
            {
                case 1:
                    return "Portrait";
                case 2:
                    return "Landscape";
                default:
                    return "Unknown";
            }
        }
    }
}
