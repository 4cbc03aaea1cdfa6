/*
 * Holds a flat set of print settings with one general set of margins and a separate A5 set, plus
 * device ID, PDF, tray, paper-switch and print-kind options.
 */
namespace AgentModel.Model
{
    public class V1UserConfig
    {
        public string DeviceUID { get; set; }
        public string SelectedPrinterName { get; set; } = "";
        /// <summary>
        /// Defaults set here, such as index 3, threshold 70, scale 100 and OnlyA5, apply to every
        /// new instance and to any property a deserializer leaves unset.
        /// </summary>
        public int PdfSavePreidIndex { get; set; } = 3;
        public string A4TrayName { get; set; } = "";
        /// <summary>
        /// ForcedA5PageSize is an int, while ForcedA4PageSize is a bool.
        /// </summary>
        public int ForcedA5PageSize { get; set; } = 0;
        public bool ForcedA4PageSize { get; set; } = false;
        public bool IsA5LandScape { get; set; } = false;
        public bool IsV2Print { get; set; } = false;
        public string TrayName { get; set; } = "";
        public bool IsRotate180Degree { get; set; } = false;
        public bool IsPDFSave { get; set; } = false;
        public string PDFSavePath { get; set; } = "";
        public bool allowPrintingNotify { get; set; } = true;
        public int A5ScaleFactor { get; set; } = 100;
        public bool IsPrinting { get; set; }
        /// <summary>
        /// All eight margins start at 1, not at 0 as in UserConfig.
        /// </summary>
        public int HeadMargin { get; set; } = 1;
        public int FootMargin { get; set; } = 1;
        public int LeftMargin { get; set; } = 1;
        public int RightMargin { get; set; } = 1;
        public string A5SelectedPrinterName { get; set; } = "";
        public int A5HeadMargin { get; set; } = 1;
        public int A5FootMargin { get; set; } = 1;
        public int A5LeftMargin { get; set; } = 1;
        public int A5RightMargin { get; set; } = 1;
        public PrintOption A5PrintOption { get; set; }
        public PrintKind SelectedPrintKind { get; set; } = PrintKind.OnlyA5;
        public int PaperSwitchTypeSelectIndex { get; set; }
        public int PaperSwitchThreshold { get; set; } = 70;

    }
}
