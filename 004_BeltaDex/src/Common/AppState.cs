namespace BeltaDex.Common
{
    /// <summary>
    /// Process-wide state. IsShuttingDown is set once the program starts to close, so background
    /// work and saves stop instead of touching disposed services.
    /// </summary>
    public static class AppState
    {
        private static volatile bool _isShuttingDown;

        public static bool IsShuttingDown
        {
            get => _isShuttingDown;
            set => _isShuttingDown = value;
        }
    }
}
