/*
 * Repeats every UserConfig member with the same names, types and defaults, then adds a size
 * option, four checked/limit pairs, a print-alert flag and an English-print flag.
 */
namespace AgentModel.Model
{
    public class V2MigrationConfig
    {
        public bool IsPrintByPrinter { get; set; }
        public string A4SelectedPrinterName { get; set; } = "";
        public string A4TrayName { get; set; } = "";
        public string A5SelectedPrinterName { get; set; } = "";
        public string A5TrayName { get; set; } = "";

        /// <summary>
        /// Only the printer, tray and PDF path strings start empty; SizeOption and the other
        /// strings start null.
        /// </summary>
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
        public string SizeOption { get; set; }
        /// <summary>
        /// Each bool ...Checked property is paired with an int ...QuantityLimit; all start at false
        /// and 0, and nothing in this class ties a flag to its limit.
        /// </summary>
        public bool TotalCountOfMedicineChecked { get; set; }
        public int TotalCountOfMedicineQuantityLimit { get; set; }
        public bool TotalDosingDateChecked { get; set; }
        public int TotalDosingDateQuantityLimit { get; set; }
        public bool NumberOfMedicineKindsChecked { get; set; }
        public int NumberOfMedicineKindsQuantityLimit { get; set; }
        public bool TotalCountOfPowderAndSyrupsChecked { get; set; }
        public int TotalCountOfPowderAndSyrupsQuantityLimit { get; set; }
        /// <summary>
        /// The two trailing flags have no initializer and start false.
        /// </summary>
        public bool ShowPrintAlert { get; set; }
        public bool IsEnglishPrint { get; set; }
    }
}
