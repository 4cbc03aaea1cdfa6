namespace BeltaDex.Helpers
{
    /// <summary>
    /// Marks a container that scales its own content. DpiHelper.ScaleControlTree moves it but
    /// leaves its size, font and children alone.
    /// </summary>
    public interface IManualDpiScaled
    {
    }
}
