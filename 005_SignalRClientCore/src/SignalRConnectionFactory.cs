/*
 * Builds a HubConnection for the URL and adds a bearer Authorization header only when a token is
 * given. It replaces all logging providers with MaskingLoggerProvider, enables automatic reconnect
 * with the library's default schedule, and wraps the result in SignalRConnectionAdapter.
 */
using Microsoft.AspNetCore.Http.Connections.Client;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Logging;
using SignalRClientCore.Interfaces;
using SignalRClientCore.Providers;

namespace SignalRClientCore
{
    public class SignalRConnectionFactory : ISignalRConnectionFactory
    {
        public ISignalRConnection Create(string url, string token)
        {
            var connection = new HubConnectionBuilder()
                .WithUrl(url, options =>
                {
                    if (!string.IsNullOrEmpty(token))
                    {
                        options.Headers.Add("Authorization", $"Bearer {token}");
                    }
                })
                .ConfigureLogging(logging =>
                {
                    logging.ClearProviders();
                    // Below Information nothing reaches MaskingLogger, so its Debug and Trace
                    // mapping is unused for these connections.
                    logging.SetMinimumLevel(LogLevel.Information);
                    logging.AddProvider(new MaskingLoggerProvider());
                })
                .WithAutomaticReconnect()
                .Build();

            return new SignalRConnectionAdapter(connection);
        }
    }
}
