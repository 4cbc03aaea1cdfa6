/*
 * Logger provider that gives each category a new MaskingLogger and has nothing to dispose.
 */
using Microsoft.Extensions.Logging;

namespace SignalRClientCore.Providers
{
    public class MaskingLoggerProvider : ILoggerProvider
    {
        public ILogger CreateLogger(string categoryName)
        {
            return new MaskingLogger(categoryName);
        }

        public void Dispose() { }
    }
}
