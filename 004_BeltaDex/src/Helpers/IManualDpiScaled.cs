namespace BeltaDex.Helpers
{
    /// <summary>
    /// Marks a container that scales its own children for DPI; DpiHelper only moves it.
    /// </summary>
    public interface IManualDpiScaled
    {
    }
}
