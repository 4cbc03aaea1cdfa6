/*
 * Prints medication-guide PDFs through System.Drawing printing and builds those PDFs from HTML in
 * headless Chromium. PrintPdf reshapes the PDF bytes to match the paper setup: it either turns the
 * pages with RotatePdfStream or redraws A5 pages onto A4 with ConvertA5ToA4WithBitmap. It then
 * loads the result into PdfiumViewer, and a PrintPage handler draws one page per call through one
 * of three CalculatePrintArea methods. GeneratePdfByPuppeteerSharp renders each HTML string to PDF
 * on one reused page and merges the outputs with PdfSharpCore. Before each capture it waits for
 * images with WaitForImagesLoadAsync and reports the outcome to PuppeteerHost. The only shared
 * state is the class logger; everything else is local to each call.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

using NLog;

using PdfiumViewer;
using PdfSharpCore.Pdf.IO;

using PuppeteerSharp;
using PuppeteerSharp.Media;
using System.IO;
using System.Drawing;
using System.Drawing.Printing;

using AgentModel.MedicationGuide.Extension;

namespace BeltaDex.Helpers
{
    public static class PdfUtils
    {
        /// <summary>
        /// One NLog logger shared by all methods. The printing and PDF paths write their progress
        /// and failures here instead of throwing.
        /// </summary>
        private static readonly NLog.Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Builds a save-folder file name from the local time, formatted invariantly as
        /// yy-MM-ddHHmmss, an underscore and the first 16 characters of a new GUID. The GUID's
        /// default hyphenated format puts two hyphens inside those 16 characters.
        /// </summary>
        private static string GetFileName()
        {
            var guid = Guid.NewGuid();
            string timestamp = DateTime.Now.ToString("yy-MM-ddHHmmss", System.Globalization.CultureInfo.InvariantCulture);
            return timestamp + "_" + guid.ToString().Substring(0, 16) + ".pdf";
        }

        /// <summary>
        /// The printer, tray, paper size, orientation, duplex and render path are all chosen from
        /// the guide type and config. Failures are logged and never rethrown; false tells the caller nothing was printed.
        /// </summary>
        public static bool PrintPdf(byte[] memory,
            AgentModel.Model.UserConfig config,
            AgentModel.Model.MedicationGuideType medicationGuideType,
            AgentModel.Model.WebView2Message.vo.PrintOptions printOptions,
            AgentModel.Model.NamedPipe.RalvitraRequest ralvitraRequest,
            bool showPrintAlert)

        {
            // Declared outside the try so the catch block can still log which printer was in use.
            var printerName = "";
            try
            {
                string trayName;
                // The guide type picks A4 or A5. Every check below that is not A4 falls back to
                // the A5 printer and tray settings.
                bool isA5 = MedicationGuideTypeHelper.IsA5(medicationGuideType);
                bool isA4 = MedicationGuideTypeHelper.IsA4(medicationGuideType);

                printerName = isA4
                        ? config.A4SelectedPrinterName
                        : config.A5SelectedPrinterName;

                trayName = isA4
                        ? config.A4TrayName
                        : config.A5TrayName;

                // Stops early with a toast naming the patient when no printer is configured or the
                // configured name is not installed. The name match is case-insensitive.
                if (string.IsNullOrEmpty(printerName) || !IsPrinterInstalled(printerName))
                {
                    ToastNotificationManager.ShowError(isA4 ? $"프린터 설정에서 A4 용지용 프린터가 설정되지 않아 {ralvitraRequest?.PatientName}님의 복약안내 출력작업에 실패했습니다." : $"프린터 설정에서 전산약봉투용 프린터가 설정되지 않아 {ralvitraRequest?.PatientName}님의 복약안내 출력작업에 실패했습니다.", 3000);
                    logger.Warn(string.IsNullOrEmpty(printerName) ? "No printer selected." : $"Printer '{printerName}' is not installed on this system.");
                    return false;
                }

                var currentPage = 0;

                MemoryStream rotateMS;

                int rotationDegrees = 0;
                // These three flags pick one of three layouts: the digital bag in landscape, the
                // digital bag in portrait, or an A5 guide printed on A4 paper. The same flags are
                // used again in the PrintPage handler and in the paper-size choice below.
                var isLandscapeDigitalA5 = isA5
                    && config.A5PaperSizeName == "digitalPrescriptionBag"
                    && config.A5Orientation.Equals("landscape");
                var isPortraitDigitalA5 = isA5
                    && config.A5PaperSizeName == "digitalPrescriptionBag"
                    && config.A5Orientation.Equals("portrait");
                var isA5UsingA4Paper = isA5
                    && config.A5PaperSizeName == "a4";

                // A5 on A4 paper is rasterised and redrawn onto A4 pages. The 180-degree option is
                // applied inside that conversion, so the rotation logic in the other branch is not
                // used here.
                if (isA5UsingA4Paper)
                {
                    // 복사 모드 + 180 회전 통합 처리
                    rotateMS = ConvertA5ToA4WithBitmap(memory, config.IsRotate180Degree);
                }
                else
                {
                    // 1. 출력 방향에 따라 회전 설정
                    if (isPortraitDigitalA5) {
                        // Rotations add up modulo 360. Portrait with the 180 option gives (270 +
                        // 180) % 360 = 90, and landscape with the option gives 180.
                        rotationDegrees = 270; // 세로 인쇄용 A5, 출력방향 확보 위해 270도 회전
                    }

                    // 추가 180도 회전 적용
                    if ((isPortraitDigitalA5 || isLandscapeDigitalA5 || isA5UsingA4Paper) && config.IsRotate180Degree)
                    {
                        rotationDegrees = (rotationDegrees + 180) % 360;
                    }

                    // 회전이 필요한 경우에만 수행
                    if (rotationDegrees != 0)
                    {
                        // Sets the rotation in each page's /Rotate entry rather than redrawing
                        // content. Pdfium then honours that entry when rendering.
                        rotateMS = RotatePdfStream(memory, rotationDegrees);
                    }
                    else
                    {
                        // Without rotation, the original bytes are wrapped directly and no PDF
                        // rewrite happens.
                        rotateMS = new MemoryStream(memory);
                    }

                }


                // The loaded document is captured by the print event handlers. It must stay alive
                // until p.Print() returns, which it does because both usings end with the method.
                using var document = PdfiumViewer.PdfDocument.Load(rotateMS);

                using var p = document.CreatePrintDocument();

                // currentPage is a local captured by all three handlers. Resetting it here means a
                // second print of the same PrintDocument starts again from page 0.
                p.BeginPrint += (s, e) =>
                {
                    //initialize to prevent overprint issue
                    currentPage = 0;

                    logger.Info("[BeginPrint] Print job started.");
                };

                p.EndPrint += (s, e) =>
                {
                    logger.Info($"[EndPrint] Print job finished. " + $"Pages printed successfully: {currentPage}/{document.PageCount}");
                };

                // Called once per physical page. Each call renders the page at currentPage and
                // then tells the print system whether another call is needed.
                p.PrintPage += (object sender, PrintPageEventArgs e) =>
                {
                    try
                    {
                        int pageNumberForLog = currentPage + 1;
                        logger.Info($"[PrintPage] Start page {pageNumberForLog}/{document.PageCount}");

                        // Guards against an extra callback after the last page, and against an
                        // empty document: with 0 pages the first call ends the job without
                        // drawing.
                        if (currentPage >= document.PageCount)
                        {
                            e.HasMorePages = false;
                            logger.Info($"[PrintPage] No more pages — HasMorePages = false");
                            return;
                        }

                        // Gives every page a white background before the PDF is drawn over it.
                        e.Graphics.Clear(System.Drawing.Color.White);

                        // --- 출력 영역 계산 ---
                        if (isLandscapeDigitalA5 || isPortraitDigitalA5) {
                            // Chooses the placement rule from the layout flags: the digital bag
                            // uses PrintStart offsets with centring, and the other two layouts use
                            // margin differences.
                            CalculatePrintAreaForDigitalA5(document, currentPage, e.Graphics, e.PageSettings, config);
                        }
                        else if (isA5UsingA4Paper)
                        {
                            CalculatePrintAreaForA5UsingA4Paper(document, currentPage, e.Graphics, e.PageSettings, config);
                        }
                        else
                        {
                            CalculatePrintAreaForA4(document, currentPage, e.Graphics, e.PageSettings, config);
                        }

                        // --- 페이지 카운트 갱신 ---
                        currentPage++;
                        // Example: with 3 pages, the calls leave currentPage at 1, 2 and 3, giving
                        // HasMorePages true, true, false.
                        e.HasMorePages = currentPage < document.PageCount;

                        // --- 로그 ---
                        logger.Info($"[PrintPage] Completed page {pageNumberForLog}. " + $"NextPage={currentPage}, HasMorePages={e.HasMorePages}");
                    }
                    catch (Exception ex)
                    {
                        // Any failure on a page ends the job at that page instead of propagating.
                        // PrintPdf can therefore still return true with fewer pages printed, and
                        // EndPrint logs the count actually reached.
                        try { logger.Error(ex, "Failed to log print page information"); } catch { /* ignore logging losing errors */ }

                        e.HasMorePages = false;
                    }
                };

                // The printer must be set before PaperSources and PaperSizes are read, because
                // those collections come from the selected printer's driver.
                p.PrinterSettings.PrinterName = printerName;
                var printerSettings = p.PrinterSettings;

                //set TrayName to 'Tray Name' 
                if (!string.IsNullOrEmpty(trayName))
                {
                    // Matches the configured tray to a driver paper source by name, ignoring case.
                    // If nothing matches, the driver's default source stays in effect.
                    PaperSource targetSource = null;
                    foreach (PaperSource src in printerSettings.PaperSources)
                    {
                        if (src.SourceName.Equals(trayName, StringComparison.OrdinalIgnoreCase))
                        {
                            targetSource = src;
                            break;
                        }
                    }

                    if (targetSource != null)
                    {
                        p.DefaultPageSettings.PaperSource = targetSource;
                    }
                }

                // PaperSize dimensions are in hundredths of an inch, so 610x827 is 6.10 x 8.27
                // inches. Landscape applies to the landscape digital bag and to the
                // LandscapePrintOut guide type.
                PaperSize setPaperSize = null;
                var setLandscape = isLandscapeDigitalA5
                                || medicationGuideType== AgentModel.Model.MedicationGuideType.LandscapePrintOut;

                var sizes = printerSettings.PaperSizes;

                // Uses a driver size with exactly 610x827 if one exists. Otherwise it builds a
                // custom size with those dimensions.
                if (isA5 && config.A5PaperSizeName == "digitalPrescriptionBag")
                {
                    foreach (PaperSize paperSize in sizes)
                    {
                        //Prioritize 'Bongto'
                        if (paperSize.Width == 610 && paperSize.Height == 827)
                        {
                            setPaperSize = paperSize;
                            break;
                        }
                    }

                    if (setPaperSize == null)
                    {
                        foreach (PaperSize paperSize in sizes)
                        {
                            if (paperSize.Width == 610 && paperSize.Height == 827)
                            {
                                setPaperSize = paperSize;
                                break;
                            }
                        }
                    }

                    //Create a custom paper size if not found
                    if (setPaperSize == null)
                    {
                        // RawKind for the custom size depends on whether the driver name contains
                        // a certain substring, compared in lower case. A missing driver name
                        // counts as empty and gets 256.
                        var driverName = UnsupportedCustomSizeManager.GetDriverName(printerName) ?? "";
                        int rawKind = driverName.ToLowerInvariant().Contains("brother") ? 0 : 256;

                        if (isLandscapeDigitalA5)
                        {
                            // The landscape bag keeps 610x827 like the driver size, and the
                            // Landscape flag set later turns it. The portrait bag keeps 610x827.
                            setPaperSize = new PaperSize("Bongto", 610, 827) { RawKind = rawKind };
                            logger.Info($"[PaperSize] '{setPaperSize.PaperName}' {setPaperSize.Width}x{setPaperSize.Height}, Printer='{printerName}', RawKind={rawKind}");
                        }
                        else
                        {
                            setPaperSize = new PaperSize("Bongto", 610, 827) { RawKind = rawKind };
                            logger.Info($"[PaperSize] '{setPaperSize.PaperName}' {setPaperSize.Width}x{setPaperSize.Height}, Printer='{printerName}', RawKind={rawKind}");
                        }
                    }
                }
                else
                {
                    // a. 드라이버 표준 A4
                    foreach (PaperSize paperSize in sizes)
                    {
                        // For A4 and for A5-on-A4, the preference order is the driver's
                        // PaperKind.A4 entry, then any entry measuring 8.27 x 11.69 inches, then a
                        // new custom size.
                        if (paperSize.Kind == PaperKind.A4)
                        {
                            setPaperSize = paperSize;
                            break;
                        }
                    }

                    // b. 커스텀 A4 fallback
                    if (setPaperSize == null)
                    {
                        foreach (PaperSize paperSize in sizes)
                        {
                            // Catches drivers that list an A4-sized sheet under a custom or
                            // non-standard kind.
                            if (paperSize.Width == 827 && paperSize.Height == 1169)
                            {
                                setPaperSize = paperSize;
                                break;
                            }
                        }
                    }

                    // c. 최종 fallback
                    if (setPaperSize == null)
                    {
                        var driverName = UnsupportedCustomSizeManager.GetDriverName(printerName) ?? "";
                        int rawKind = driverName.ToLowerInvariant().Contains("brother") ? 0 : 256;

                        logger.Info($"[PaperSize] A4 {827}x{1169}, Printer='{printerName}', RawKind={rawKind}");
                        setPaperSize = new PaperSize("A4", 827, 1169) { RawKind = rawKind };
                    }
                }

                // Writes the size and orientation into both the document defaults and the
                // printer's defaults, so the PageSettings given to each PrintPage event carry
                // them.
                if (setPaperSize != null)
                {
                    p.DefaultPageSettings.PaperSize = setPaperSize;
                    p.DefaultPageSettings.Landscape = setLandscape;
                    p.PrinterSettings.DefaultPageSettings.PaperSize = setPaperSize;
                    p.PrinterSettings.DefaultPageSettings.Landscape = setLandscape;
                }


                var pageCount = document.PageCount;
                // Duplex is only requested for A4 jobs with the double-sided option on and more
                // than one page. A null option counts as off.
                if (isA4 && (printOptions.양면인쇄여부 ?? false) && pageCount > 1)
                {
                    if (printerSettings.CanDuplex)
                    {
                        printerSettings.Duplex = System.Drawing.Printing.Duplex.Vertical;
                    }
                    else
                    {
                        if (showPrintAlert)
                        {
                            ToastNotificationManager.ShowWarning("단면 인쇄로 출력 작업을 계속하겠습니다.", 3000);
                        }
                        logger.Info($"The printer {printerName} does not support double-sided printing. The print job will continue with single-sided printing.");
                        // A printer that cannot duplex still prints. The toast only appears when
                        // showPrintAlert is true, while the log entry is always written.
                        printerSettings.Duplex = System.Drawing.Printing.Duplex.Simplex;
                    }
                }
                else
                {
                    // Every other job is forced to simplex explicitly, so nothing is left to the
                    // driver's default.
                    printerSettings.Duplex = System.Drawing.Printing.Duplex.Simplex;
                }

                // StandardPrintController sends the job without the status dialog shown by the
                // default controller.
                void printAction()
                {
                    p.PrintController = new StandardPrintController();
                    p.Print();
                }

                // Print() runs the BeginPrint, PrintPage and EndPrint handlers synchronously. true
                // means the job was submitted and the handlers ran, not that every page succeeded.
                printAction();
                return true;
            }
            catch (Exception ex)
            {
                // Exceptions from loading, rotating, converting or configuring all end here. The
                // input size is logged as 0 when memory is null.
                logger.Error(ex, $"Print failed. MemorySize={memory?.Length ?? 0}, Printer={printerName}, GuideType={medicationGuideType}");
                return false;
            }
        }



        /// <summary>
        /// Renders one page at its natural size in device pixels. The page is shifted right by
        /// (left minus right) margin and down by (head minus foot) margin, then shrunk slightly.
        /// Example: a 595x842 pt page at 600 dpi is 4958.3 x 7016.7 px, ceiled to 4959 x 7017. At
        /// 0.99 that becomes 4909 x 6946. Margins of 5 mm left and 3 mm right give 118 − 71 = 47 px
        /// of X offset.
        /// </summary>
        private static void CalculatePrintAreaForA4(PdfiumViewer.PdfDocument document, int currentPage, Graphics graphics, PageSettings defaultPageSettings, AgentModel.Model.UserConfig config)
        {
            var size = document.PageSizes[currentPage];
            float dpiX = graphics.DpiX;
            float dpiY = graphics.DpiY;

            // PDF sizes are in points at 72 per inch, so points / 72 × dpi gives device pixels.
            float pagePixelWidth = (size.Width / 72f) * dpiX;
            float pagePixelHeight = (size.Height / 72f) * dpiY;

            // Convert mm margins to pixels (Y is vertically shifted)
            int leftMarginPx = (int)Math.Round(MmToPx(config.A4LeftMargin, dpiX));
            int rightMarginPx = (int)Math.Round(MmToPx(config.A4RightMargin, dpiX));
            int topMarginPx = (int)Math.Round(MmToPx(config.A4HeadMargin, dpiY));
            int bottomMarginPx = (int)Math.Round(MmToPx(config.A4FootMargin, dpiY));

            // X is just adjusted by the difference between left and right margins
            int adjustedX = leftMarginPx - rightMarginPx;

            // Y is shifted downward by (head - foot)
            int adjustedY = topMarginPx - bottomMarginPx;

            // Calculate print area size
            int width = (int)Math.Ceiling(pagePixelWidth);
            int height = (int)Math.Ceiling(pagePixelHeight);

            // Scale down if the printer is borderless
            float scaleFactor = IsBorderlessSet(defaultPageSettings)
                ? 0.96f
                : 0.99f;

            // The scale is applied after ceiling and truncated by the int cast. The rectangle
            // keeps its top-left at the margin offset, so the shrink trims the right and bottom
            // edges rather than centring.
            width = (int)(width * scaleFactor);
            height = (int)(height * scaleFactor);

            // Render area - X center aligned, Y includes custom vertical shift
            Rectangle printArea = new Rectangle(adjustedX, adjustedY, width, height);

            document.Render(
                currentPage,
                graphics,
                dpiX,
                dpiY,
                printArea,
                PdfRenderFlags.ForPrinting | PdfRenderFlags.Annotations);
        }

        /// <summary>
        /// Same placement rule as the A4 version but driven by the A5 margin settings. It places
        /// the pages produced by ConvertA5ToA4WithBitmap, which are already A4-sized.
        /// </summary>
        private static void CalculatePrintAreaForA5UsingA4Paper(PdfiumViewer.PdfDocument document, int currentPage, Graphics graphics, PageSettings defaultPageSettings, AgentModel.Model.UserConfig config)
        {
            var size = document.PageSizes[currentPage];
            float dpiX = graphics.DpiX;
            float dpiY = graphics.DpiY;

            float pagePixelWidth = (size.Width / 72f) * dpiX;
            float pagePixelHeight = (size.Height / 72f) * dpiY;

            // Convert mm margins to pixels (Y is vertically shifted)
            int leftMarginPx = (int)Math.Round(MmToPx(config.A5LeftMargin, dpiX));
            int rightMarginPx = (int)Math.Round(MmToPx(config.A5RightMargin, dpiX));
            int topMarginPx = (int)Math.Round(MmToPx(config.A5HeadMargin, dpiY));
            int bottomMarginPx = (int)Math.Round(MmToPx(config.A5FootMargin, dpiY));

            // X is just adjusted by the difference between left and right margins
            int adjustedX = leftMarginPx - rightMarginPx;

            // Y is shifted downward by (head - foot)
            int adjustedY = topMarginPx - bottomMarginPx;

            // Calculate print area size
            int width = (int)Math.Ceiling(pagePixelWidth);
            int height = (int)Math.Ceiling(pagePixelHeight);

            // Scale down if the printer is borderless
            float scaleFactor = IsBorderlessSet(defaultPageSettings)
                ? 0.96f
                : 0.99f;

            width = (int)(width * scaleFactor);
            height = (int)(height * scaleFactor);

            // Render area - X center aligned, Y includes custom vertical shift
            Rectangle printArea = new Rectangle(adjustedX, adjustedY, width, height);

            document.Render(
                currentPage,
                graphics,
                dpiX,
                dpiY,
                printArea,
                PdfRenderFlags.ForPrinting | PdfRenderFlags.Annotations);
        }

        /// <summary>
        /// Places a page from the configured print-start position. The page is shrunk to 97% only
        /// when the printer looks borderless, and the freed space is split evenly on both sides.
        /// Example: a 420x595 pt page at 600 dpi is 3500 x 4958.3 px. At 0.97 that becomes 3395 x
        /// 4810, so start-left grows by (3500 − 3395) / 2 = 52 px and start-top by 74 px.
        /// </summary>
        private static void CalculatePrintAreaForDigitalA5(PdfiumViewer.PdfDocument document, int currentPage, Graphics graphics, PageSettings defaultPageSettings, AgentModel.Model.UserConfig config)
        {
            var size = document.PageSizes[currentPage];
            float dpiX = graphics.DpiX;
            float dpiY = graphics.DpiY;

            float pagePixelWidth = (size.Width / 72f) * dpiX;
            float pagePixelHeight = (size.Height / 72f) * dpiY;

            // 출력 시작 위치 (PrintStart)
            int startLeftPx = (int)Math.Round(MmToPx(config.A5PrintStartLeft, dpiX));
            int startTopPx = (int)Math.Round(MmToPx(config.A5PrintStartTop, dpiY));

            // borderless 프린터 스케일
            float scaleFactor = IsBorderlessSet(defaultPageSettings)
                ? 0.97f
                : 1.00f;

            // 실제 출력 크기
            int width = (int)Math.Round(pagePixelWidth * scaleFactor);
            int height = (int)Math.Round(pagePixelHeight * scaleFactor);

            // --- 중앙값 보정 (Center Fit) ---
            // 기본 위치는 PrintStart 기준
            // 폭 축소된 만큼 중앙으로 이동시키기
            startLeftPx += (int)((pagePixelWidth - width) / 2f);
            // With a non-borderless printer the scale is 1.00. The rounding difference is then
            // under a pixel, so the added offsets are 0.
            startTopPx += (int)((pagePixelHeight - height) / 2f);

            // Rectangle 생성 (left, top, width, height)
            Rectangle printArea = new Rectangle(startLeftPx, startTopPx, width, height);

            document.Render(
                currentPage,
                graphics,
                dpiX,
                dpiY,
                printArea,
                PdfRenderFlags.ForPrinting | PdfRenderFlags.Annotations);
        }



        /// <summary>
        /// 25.4 mm per inch. Example: 5 mm at 600 dpi is 118.1 px.
        /// </summary>
        private static float MmToPx(float mm, float dpi)
        {
            return (mm * dpi) / 25.4f;
        }

        /// <summary>
        /// Adds rotationDegrees to each page's existing /Rotate value modulo 360, so a page already
        /// at 90 with 270 added ends at 0. The returned stream is rewound to 0 and owned by the
        /// caller.
        /// </summary>
        public static MemoryStream RotatePdfStream(byte[] inputBytes, int rotationDegrees)
        {
            using var inputStream = new MemoryStream(inputBytes);
            // Modify mode lets the loaded pages be changed and saved into a new stream. The input
            // array itself is not changed.
            var document = PdfReader.Open(inputStream, PdfDocumentOpenMode.Modify);

            foreach (var page in document.Pages)
            {
                page.Rotate = (page.Rotate + rotationDegrees) % 360;
            }

            MemoryStream outputStream = new MemoryStream();
            document.Save(outputStream);
            outputStream.Position = 0;

            return outputStream;
        }

        /// <summary>
        /// A5.pdf를 A4 PDF로 변환 (복사 방식, 회전 적용)
        /// </summary>
        public static MemoryStream ConvertA5ToA4WithBitmap(byte[] a5PdfBytes, bool isRotate180Degree = false)
        {
            using var inputStream = new MemoryStream(a5PdfBytes);
            using var document = PdfiumViewer.PdfDocument.Load(inputStream);

            float dpi = 300f;
            int pageCount = document.PageCount;
            var a4Document = new PdfSharpCore.Pdf.PdfDocument();
            a4Document.PageLayout = PdfSharpCore.Pdf.PdfPageLayout.SinglePage;

            for (int i = 0; i < pageCount; i++)
            {
                SizeF a5Size = document.PageSizes[i];
                // Example: a 420x595 pt page at 300 dpi becomes a 1750 x 2479 px bitmap.
                int width = (int)((a5Size.Width / 72f) * dpi);
                int height = (int)((a5Size.Height / 72f) * dpi);

                using var image = document.Render(i, width, height, dpi, dpi, PdfRenderFlags.ForPrinting);
                // Copying into a new Bitmap gives a separate bitmap for RotateFlip to work on, and
                // it is the copy that gets saved.
                using var bmp = new Bitmap(image);

                // 회전 처리: isRotate180Degree이면 Bitmap을 180도 회전
                if (isRotate180Degree)
                {
                    bmp.RotateFlip(RotateFlipType.Rotate180FlipNone);
                }

                // XImage in this code loads from a path, so each page goes through its own temp
                // file. The file is deleted after drawing, and any delete failure is ignored.
                string tempPath = Path.GetTempFileName();
                bmp.Save(tempPath, System.Drawing.Imaging.ImageFormat.Png);

                var a4Page = a4Document.AddPage();
                var a4Size = PdfSharpCore.PageSizeConverter.ToSize(PdfSharpCore.PageSize.A4);
                a4Page.Width = a4Size.Width;
                a4Page.Height = a4Size.Height;

                // A5를 A4 중앙에 배치
                using (var gfx = PdfSharpCore.Drawing.XGraphics.FromPdfPage(a4Page))
                using (var xImage = PdfSharpCore.Drawing.XImage.FromFile(tempPath))
                {
                    // 비율 유지하며 배치
                    double scalePoint = Math.Min((double)a4Page.Width / width, (double)a4Page.Height / height);
                    double imgW = width * scalePoint;
                    double imgH = height * scalePoint;
                    double offsetX = ((double)a4Page.Width - imgW) / 2d;
                    // The image is centred across the width but pinned to the top edge, so any
                    // spare height is left at the bottom.
                    double offsetY = 0;

                    gfx.DrawImage(xImage, offsetX, offsetY, imgW, imgH);
                }

                try { File.Delete(tempPath); } catch { }
            }

            var outputStream = new MemoryStream();
            a4Document.Save(outputStream, false);
            outputStream.Position = 0;

            return outputStream;
        }

        /// <summary>
        /// Compares lower-cased names, so a configured name differing only in case still counts as
        /// installed.
        /// </summary>
        private static bool IsPrinterInstalled(string printerName)
        {
            var lower = printerName.ToLowerInvariant();
            foreach (var p in System.Drawing.Printing.PrinterSettings.InstalledPrinters)
            {
                if (((string)p).ToLowerInvariant() == lower)
                    return true;
            }
            return false;
        }
        /// <summary>
        /// Treats a page as borderless when both hard margins are at most 2, in the hundredths of
        /// an inch that PageSettings uses, including the exact-zero case. This flag picks the
        /// 0.96/0.99 or 0.97/1.00 scale in the print-area methods.
        /// </summary>
        public static bool IsBorderlessSet(PageSettings defaultPageSettings)
        {
            try
            {
                float hardMarginX = defaultPageSettings.HardMarginX;
                float hardMarginY = defaultPageSettings.HardMarginY;

                if (hardMarginX == 0 && hardMarginY == 0)
                    return true;

                // allow light margins up to 0.02 inch
                if (hardMarginX <= 2 && hardMarginY <= 2)
                    return true;

                return false;
            }
            catch (DivideByZeroException ex)
            {
                logger.Warn(ex, "Failed to retrieve hard margins for printer '{PrinterName}'. Assuming printer is not borderless.", defaultPageSettings.PrinterSettings?.PrinterName);
                return false;
            }
        }

        /// <summary>
        /// Renders each HTML page in the shared headless Chromium and joins the results into one
        /// PDF of the guide's paper size (A4 for A4 guides, A5 otherwise), without margins. A
        /// closed target is reported to PuppeteerHost, so repeated failures restart Chromium.
        /// </summary>
        public static async Task<byte[]> GeneratePdfByPuppeteerSharp(
            List<string> htmlPages,
            AgentModel.Model.MedicationGuideType medicationGuideType,
            AgentModel.Model.NamedPipe.RalvitraRequest ralvitraRequest,
            bool landscape,
            bool isInternetAvailable,
            bool printBackground)
        {
            // Zero margins let the HTML layout alone control where content sits on the sheet. The
            // same options are used for every HTML page, so all pages share one format and
            // orientation.
            var pdfOptions = new PdfOptions
            {
                Format = MedicationGuideTypeHelper.IsA4(medicationGuideType) ? PaperFormat.A4 : PaperFormat.A5,
                Landscape = landscape,
                PrintBackground = printBackground,
                MarginOptions = new PuppeteerSharp.Media.MarginOptions { Top = "0", Bottom = "0", Left = "0", Right = "0" }
            };

            // The browser comes from PuppeteerHost and is not disposed here. Only the page created
            // below is closed.
            var browser = await PuppeteerHost.GetBrowserAsync(isInternetAvailable, logger);
            IPage page = null;
            try
            {
                // One page is reused for every HTML string. Creating it fails with
                // PuppeteerException if Chromium does not answer within 10 seconds.
                page = await CreatePageWithTimeoutAsync(browser, 10000);

                using var merged = new PdfSharpCore.Pdf.PdfDocument();
                foreach (var html in htmlPages)
                {
                    // Each HTML string replaces the page content, and its image wait and PDF
                    // capture finish before the next string is loaded. The order of htmlPages is
                    // therefore the page order of the merged document.
                    await page.SetContentAsync(html);
                    await WaitForImagesLoadAsync(page);
                    byte[] pagePdf = await page.PdfDataAsync(pdfOptions);

                    using var pageStream = new MemoryStream(pagePdf);
                    // Import mode is needed so PdfSharpCore can copy these pages into another
                    // document. A single HTML string may produce several PDF pages, and all of
                    // them are appended.
                    using var pageDocument = PdfReader.Open(pageStream, PdfDocumentOpenMode.Import);
                    foreach (var pdfPage in pageDocument.Pages)
                    {
                        merged.AddPage(pdfPage);
                    }
                }

                using var outputStream = new MemoryStream();
                merged.Save(outputStream, false);
                // Success is reported before the optional save to disk. A failure while writing
                // the file still propagates to the caller as an exception.
                PuppeteerHost.ReportSuccess();
                // With save-as-PDF on, every generated guide is also kept in the chosen folder.
                var config = AgentConfig.GetConfig();
                // The saved file uses GetFileName, so each guide gets a timestamped name with a
                // GUID fragment, and concurrent saves do not overwrite each other.
                if (config.IsSaveAsPDF && !string.IsNullOrEmpty(config.PDFSavePath))
                {
                    File.WriteAllBytes(Path.Combine(config.PDFSavePath, GetFileName()), outputStream.ToArray());
                }
                logger.Info($"PDF generated for {ralvitraRequest?.PatientName}: {htmlPages.Count} HTML page(s), {merged.PageCount} PDF page(s), {pdfOptions.Format}");
                return outputStream.ToArray();
            }
            catch (TargetClosedException)
            {
                // Only a closed target is reported to PuppeteerHost before rethrowing. Other
                // exceptions, such as the page-creation timeout, propagate without reporting.
                PuppeteerHost.ReportTargetClosed(logger);
                throw;
            }
            finally
            {
                if (page != null)
                {
                    try
                    {
                        // Closing in finally frees the tab after success or failure. A close error
                        // is only logged, so it never replaces the original exception or result.
                        await page.CloseAsync();
                    }
                    catch (Exception ex)
                    {
                        logger.Warn(ex, "Failed to close the PDF page.");
                    }
                }
            }
        }

        /// <summary>
        /// Returns immediately when the content has no img elements. Otherwise it waits until every
        /// image has loaded or failed, or until timeoutMs elapses, whichever comes first. It never
        /// throws for slow images because every failure here is swallowed.
        /// </summary>
        public static async Task WaitForImagesLoadAsync(IPage page, int timeoutMs = 5000)
        {
            var imgEls = await page.QuerySelectorAllAsync("img");
            if (imgEls == null || imgEls.Length == 0)
            {
                // 이미지가 없으면 바로 종료
                return;
            }
            // 이미지가 있는 경우 기존 로직 수행
            try
            {
                // The one-second selector wait is a short extra check whose timeout is ignored.
                // The image promise below does the real waiting.
                await page.WaitForSelectorAsync("img", new WaitForSelectorOptions
                {
                    Timeout = 1000 // 짧게
                });
            }
            catch (TimeoutException)
            {
            }

            // 모든 이미지 load 또는 타임아웃 대기
            try
            {
                // An image that errors also resolves its promise, so one broken image cannot block
                // the capture. The outer timer resolves anyway after timeoutMs, 5000 ms by
                // default.
                await page.EvaluateFunctionAsync(@"(timeout) => {
                    return new Promise((resolve) => {
                        const timer = setTimeout(resolve, timeout); // fallback timeout

                        Promise.all(
                            Array.from(document.images).map(img => {
                                if (img.complete) return Promise.resolve();
                                return new Promise(res => {
                                    img.addEventListener('load', res, { once: true });
                                    img.addEventListener('error', res, { once: true });
                                });
                            })
                        ).then(() => {
                            clearTimeout(timer);
                            resolve();
                        });
                    });
                }", timeoutMs);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Races browser.NewPageAsync against a delay. On timeout it throws a PuppeteerException
        /// without waiting for, or cancelling, the pending page request.
        /// </summary>
        private static async Task<IPage> CreatePageWithTimeoutAsync(IBrowser browser, int timeoutMs)

        {
            using var cts = new CancellationTokenSource();

            var pageTask = browser.NewPageAsync();
            var timeoutTask = Task.Delay(timeoutMs, cts.Token);

            var completed = await Task.WhenAny(pageTask, timeoutTask);

            if (completed == pageTask)
            {
                // Cancelling the token ends the delay early once the page has arrived. Disposing
                // the CancellationTokenSource at method exit then finishes the cleanup.
                cts.Cancel(); // delay task 정리
                return await pageTask;
            }

            throw new PuppeteerException("NewPageAsync timeout");
        }
    }
}
