/*
 * Routes Microsoft.Extensions.Logging output into NLog under the same category name. Any http,
 * https, ws or wss URL in the text is rewritten so that only the scheme, the last two host labels,
 * the path and a masked query remain. Each call formats the message, masks it, then maps the level
 * onto an NLog method. One SignalR client error, a failed argument binding for ReceiveSyncMessage,
 * is written as a warning instead.
 */
using Microsoft.Extensions.Logging;
using NLog;
using ILogger = Microsoft.Extensions.Logging.ILogger;
using LogLevel = Microsoft.Extensions.Logging.LogLevel;
using System;
using System.Text.RegularExpressions;

namespace SignalRClientCore.Providers
{
    public class MaskingLogger : ILogger
    {
        private readonly string _category;
        private readonly NLog.Logger _nlogLogger;

        public MaskingLogger(string categoryName)
        {
            _category = categoryName;
            _nlogLogger = LogManager.GetLogger(categoryName);
        }

        /// <summary>
        /// Scopes are not supported, and callers receive null.
        /// </summary>
        public IDisposable BeginScope<TState>(TState state) => null;

        /// <summary>
        /// Every level reports as enabled, so filtering depends on the minimum level set where the
        /// provider is registered and on NLog's own rules.
        /// </summary>
        public bool IsEnabled(LogLevel logLevel) => true;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception,
            Func<TState, Exception, string> formatter)
        {
            var message = formatter(state, exception);

            if (!string.IsNullOrEmpty(message))
            {
                message = MaskValue(message);
            }

            // This check runs after masking, which only rewrites URLs, so the two substrings can
            // still match.
            if (logLevel == LogLevel.Error &&
                _category == "Microsoft.AspNetCore.SignalR.Client.HubConnection" &&
                !string.IsNullOrEmpty(message) &&
                message.Contains("Failed to bind arguments received in invocation") &&
                message.Contains("ReceiveSyncMessage"))
            {
                _nlogLogger.Warn(message);
                return;
            }

            // Debug and Trace are written at NLog Info. LogLevel.None matches no case and is
            // dropped.
            switch (logLevel)
            {
                case LogLevel.Debug:
                case LogLevel.Trace:
                case LogLevel.Information:
                    _nlogLogger.Info(message);
                    break;
                case LogLevel.Warning:
                    _nlogLogger.Warn(message);
                    break;
                case LogLevel.Error:
                    _nlogLogger.Error(message);
                    break;
                case LogLevel.Critical:
                    _nlogLogger.Fatal(message);
                    break;
            }
        }

        private string MaskValue(string msg)
        {
            if (string.IsNullOrEmpty(msg))
                return msg;

            // The pattern is case-sensitive, so only lowercase schemes match. Each match runs up
            // to the next whitespace, so trailing punctuation becomes part of the URL.
            msg = Regex.Replace(
                msg,
                @"(wss?|https?)://\S+",
                m => MaskUrl(m.Value)
            );

            return msg;
        }

        private string MaskUrl(string url)
        {
            if (string.IsNullOrWhiteSpace(url))
                return url;

            try
            {
                var uri = new Uri(url);

                // domain
                var parts = uri.Host.Split('.');
                string maskedDomain;
                if (parts.Length > 1)
                {
                    maskedDomain = "***." + string.Join(".", parts, parts.Length - 2, 2);
                }
                else
                {
                    maskedDomain = "***";
                }

                // query
                var query = string.IsNullOrEmpty(uri.Query)
                    ? ""
                    : uri.Query.Contains("'")
                        ? "?***'"
                        : "?***";

                // A non-empty query becomes ?***, or ?***' when it contains an apostrophe, so a
                // URL wrapped in single quotes keeps its closing quote.
                return $"{uri.Scheme}://{maskedDomain}{uri.AbsolutePath}{query}";
            }
            catch
            {
                // Text that the Uri constructor rejects is replaced entirely.
                return "***";
            }
        }
    }
}
