namespace AgentModel.Enums
{
    /// <summary>
    /// Names of the page's window.callbackHandler functions that the program calls with a result.
    /// </summary>
    public enum CallBackType
    {
        GetPrintOptionInfo,
        SavePrintOptionInfo,
        SearchDrugInfo,
        GetPreviewPrescriptionGuide,
    }
}
