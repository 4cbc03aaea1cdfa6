using NLog;
using NLog.Config;
using NLog.Layouts;
using NLog.Targets;
using BeltaDex.Helpers;
using Sentry;

namespace BeltaDex.NlogTarget
{
    /// <summary>
    /// NLog configuration refers to this target by the name SentrySdk.
    /// </summary>
    [Target("SentrySdk")]
    public class SentrySdkTarget : TargetWithLayout
    {
        #region Lifecycle
        /// <summary>
        /// The filters run in order: level first, then the exception, then the rendered text. The
        /// layout is rendered only for events that pass the first two checks.
        /// </summary>
        protected override void Write(LogEventInfo logEvent)
        {
            // Sentry 는 Error 이상만 전송
            if (logEvent.Level < LogLevel.Error) return;

            // 무시 대상(소켓 차단 등) — 공용 헬퍼가 판정
            if (ExceptionHelper.IsIgnoredException(logEvent.Exception))
                return;

            // 메시지를 먼저 렌더해 무시 대상 메시지(소켓 끊김 등)는 송출을 생략한다
            string rendered = Layout.Render(logEvent);
            if (ExceptionHelper.IsIgnoredMessage(rendered))
                return;

            // 예외가 있으면 예외로 전송 (스택/메시지 풍부하게)
            if (logEvent.Exception != null)
            {
                // When an exception is present, only the exception is sent. The rendered message
                // is used for filtering and is not attached.
                SentrySdk.CaptureException(logEvent.Exception);
            }
            else
            {
                // Messages without an exception still keep their NLog severity, Error or Fatal.
                SentrySdk.CaptureMessage(rendered, ToSentryLevel(logEvent.Level));
            }
        }
        #endregion

        #region Logic
        private static SentryLevel ToSentryLevel(LogLevel level)
        {
            if (level == LogLevel.Debug) return SentryLevel.Debug;
            if (level == LogLevel.Info) return SentryLevel.Info;
            if (level == LogLevel.Warn) return SentryLevel.Warning;
            if (level == LogLevel.Error) return SentryLevel.Error;
            // Every level not matched above, including Trace, falls through to Fatal. Write only
            // ever passes Error or Fatal here.
            return SentryLevel.Fatal;
        }
        #endregion
    }
}
