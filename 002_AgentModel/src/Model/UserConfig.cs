/*
 * Holds the user's print and server settings: printer and tray names for A4 and A5, per-side
 * margins, A5 paper size, start offset and orientation, rotation, PDF saving, save period and the
 * API server choice.
 */
namespace AgentModel.Model
{
    public class UserConfig
    {
        public bool IsPrintByPrinter { get; set; }
        /// <summary>
        /// The printer, tray and PDF path strings start empty rather than null, while the other
        /// strings start null and the margins start at 0.
        /// </summary>
        public string A4SelectedPrinterName { get; set; } = "";
        public string A4TrayName { get; set; } = "";
        public string A5SelectedPrinterName { get; set; } = "";
        public string A5TrayName { get; set; } = "";

        public string SelectedPaperSizeName { get; set; }
        public int A4HeadMargin { get; set; }
        public int A4FootMargin { get; set; }
        public int A4LeftMargin { get; set; }
        public int A4RightMargin { get; set; }
        public int A5HeadMargin { get; set; }
        public int A5FootMargin { get; set; }
        public int A5LeftMargin { get; set; }
        public int A5RightMargin { get; set; }
        public string A5PaperSizeName { get; set; }
        public int A5PrintStartTop { get; set; }
        public int A5PrintStartLeft { get; set; }
        public string A5Orientation { get; set; }
        public bool IsRotate180Degree { get; set; }
        public bool IsSaveAsPDF { get; set; }
        public string PDFSavePath { get; set; } = "";
        public string SavePeriod { get; set; }
        public string APIServerSelected { get; set; }
        public string DirectlyInputAPIServerValue { get; set; }
    }
}
