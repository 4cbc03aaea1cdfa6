namespace AgentModel.Model.DrugInfo
{
    /// <summary>
    /// A record with pill images, giving the file name of each processed image.
    /// </summary>
    public interface IRaltavelImage
    {
        string GetBase64FileName();
        string GetResizeFileName();
        string GetRemoveBgFileName();
        string GetCropFileName();
        string GetConfirmFileName();
    }
}
