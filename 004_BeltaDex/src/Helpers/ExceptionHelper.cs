/*
 * Sorts exceptions into categories so callers can decide whether to ignore, report or tell the
 * user, and adds diagnostic extras to Sentry events. Most checks walk the InnerException chain
 * from the outer exception inward. IsIgnoredException and IsIgnoredMessage both match against the
 * case-insensitive substring list built by GetIgnoreMessages. ShouldNotify is the only member that
 * keeps state: it throttles repeated notifications per key through the shared _lastShown
 * dictionary, guarded by _lock. ShouldIgnoreSentryException and AddSentryDiagnostics work
 * independently; the first decides whether an event is dropped and the second enriches an event
 * that is kept.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using System.Diagnostics;
using AgentModel.Model.API.Responses.Errors;
using Autofac.Core;
using Microsoft.Data.Sqlite;
using BeltaDex.Common;
using Sentry;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace BeltaDex.Helpers
{
    /// <summary>
    /// 예외 처리 및 분석 유틸리티
    /// </summary>
    public static class ExceptionHelper
    {
        /// <summary>
        /// Maps a notification key to the local time it was last allowed; entries are never
        /// removed, so it grows by one per distinct key.
        /// </summary>
        private static readonly Dictionary<string, DateTime> _lastShown = new Dictionary<string, DateTime>();
        /// <summary>
        /// Serialises all reads and writes of _lastShown, since notifications can come from several
        /// threads.
        /// </summary>
        private static readonly object _lock = new object();

        /// <summary>
        /// Returns true if ex or any exception in its InnerException chain is T or derives from T;
        /// a null ex returns false.
        /// </summary>
        public static bool HasInnerException<T>(Exception ex) where T : Exception
        {
            while (ex != null)
            {
                if (ex is T)
                    return true;
                ex = ex.InnerException;
            }
            return false;
        }

        /// <summary>
        /// Checks every IOException in the chain, first by HResult and then by message text, so
        /// wrapped disk-full errors are also found.
        /// </summary>
        public static bool IsDiskFullException(Exception ex)
        {
            while (ex != null)
            {
                if (ex is IOException ioEx)
                {
                    // Compares against two specific HResult values; unchecked is needed because
                    // both constants exceed int.MaxValue as literals.
                    if (ioEx.HResult == unchecked((int)0x80070070) ||
                        ioEx.HResult == unchecked((int)0x80070027))
                        return true;

                    // The message is lowercased so the English patterns match regardless of case;
                    // a null message becomes empty and matches nothing.
                    var msg = ioEx.Message?.ToLowerInvariant() ?? string.Empty;
                    if (msg.Contains("not enough space") ||
                        msg.Contains("disk full") ||
                        msg.Contains("공간이 부족") ||
                        msg.Contains("디스크 공간"))
                        return true;
                }
                ex = ex.InnerException;
            }
            return false;
        }

        /// <summary>
        /// 종료 중 COM/UI에서 발생하는 예외인지 확인
        /// </summary>
        public static bool IsShutdownRelatedException(Exception ex)
        {
            if (ex == null) return false;

            // Only the outer exception is checked here; a COMException wrapped inside another
            // exception is not examined.
            if (ex is COMException comEx)
            {
                // HResult is reinterpreted as uint so it can be compared with the hex constants,
                // which are above int.MaxValue.
                uint code = unchecked((uint)comEx.HResult);
                // 0x800706BA = RPC 서버를 사용할 수 없음
                // 0x8001010D = 입력 동기 호출 중 외부 호출 불가
                return code == 0x80070270 || code == 0x800706BA || code == 0x8001010D;
            }

            // 종료 중이면서 InvalidOperationException (컨트롤 핸들 disposed 등)
            if (AppState.IsShuttingDown && ex is InvalidOperationException)
                return true;

            return false;
        }

        /// <summary>
        /// SQLite 잠금 예외인지 확인
        /// </summary>
        public static bool IsDatabaseLockedException(Exception ex)
        {
            // Only the outer exception is tested, and only for error code 5; other SQLite codes,
            // or a lock error wrapped in another exception, return false.
            return ex is SqliteException sqliteEx
                && sqliteEx.SqliteErrorCode == 5; // SQLITE_BUSY
        }

        /// <summary>
        /// 무시해야 할 예외인지 확인 (공용 메시지 목록 사용)
        /// </summary>
        public static bool IsIgnoredException(Exception ex)
        {
            if (ex == null) return false;
            // A fresh array is built on every call, so the list is read on each check rather than
            // cached.
            var ignoreMessages = GetIgnoreMessages();

            // The first exception at any depth whose message contains a pattern makes the whole
            // exception ignored; e.g. an AggregateException wrapping "Connection refused" matches
            // "connection refused".
            while (ex != null)
            {
                string message = ex.Message;
                if (!string.IsNullOrEmpty(message))
                {
                    foreach (var pattern in ignoreMessages)
                    {
                        if (message.IndexOf(pattern, StringComparison.OrdinalIgnoreCase) >= 0)
                            return true;
                    }
                }
                ex = ex.InnerException;
            }

            return false;
        }

        /// <summary>
        /// 중복 알림 방지 확인
        /// </summary>
        public static bool ShouldNotify(string key, TimeSpan interval)
        {
            // The check and the timestamp update happen under one lock, so two threads cannot both
            // pass for the same key in the same interval.
            lock (_lock)
            {
                if (_lastShown.TryGetValue(key, out var lastTime))
                {
                    // With interval 5s, a key last shown 3s ago returns false and keeps its old
                    // timestamp; at 6s it returns true and restarts the window.
                    if ((DateTime.Now - lastTime) < interval)
                        return false;
                }
                // The first call for a key always returns true and records the time.
                _lastShown[key] = DateTime.Now;
                return true;
            }
        }

        /// <summary>
        /// Each branch adds extras for one exception kind; several branches can apply to one
        /// exception, e.g. a TargetInvocationException whose chain holds a Win32Exception.
        /// </summary>
        public static void AddSentryDiagnostics(SentryEvent sentryEvent, Exception ex)
        {
            if (ex == null) return;

            // Reflection calls hide the real error inside InnerException, so its type, message and
            // stack trace are recorded separately.
            if (ex is TargetInvocationException tie && tie.InnerException != null)
            {
                sentryEvent.SetExtra("InnerExceptionType", tie.InnerException.GetType().FullName);
                sentryEvent.SetExtra("InnerExceptionMessage", tie.InnerException.Message);
                sentryEvent.SetExtra("InnerExceptionStackTrace", tie.InnerException.StackTrace ?? string.Empty);
            }

            if (ex is NullReferenceException)
            {
                sentryEvent.SetExtra("NullReferenceTargetSite", ex.TargetSite?.ToString() ?? "UNKNOWN");
                sentryEvent.SetExtra("NullReferenceStackTrace", ex.StackTrace ?? string.Empty);
                sentryEvent.SetExtra("ThreadId", Thread.CurrentThread.ManagedThreadId);
                sentryEvent.SetExtra("IsShuttingDown", AppState.IsShuttingDown);
                sentryEvent.SetExtra("IsUiThread", Application.MessageLoop);
                sentryEvent.SetExtra("ExceptionSource", ex.Source ?? "UNKNOWN");
                sentryEvent.SetExtra("InnerException", ex.InnerException != null ? ex.InnerException.GetType().FullName + ": " + ex.InnerException.Message : "NONE");
            }

            if (ex is System.AccessViolationException)
            {
                sentryEvent.SetExtra("AccessViolation", "Possible unmanaged/native memory access violation.");
                sentryEvent.SetExtra("TargetSite", ex.TargetSite?.ToString() ?? "UNKNOWN");
                sentryEvent.SetExtra("StackTrace", ex.StackTrace ?? "EMPTY");

                // Process is IDisposable; the using block releases its handle after the memory and
                // thread counts are read. Sizes are reported in whole megabytes.
                using (var process = Process.GetCurrentProcess())
                {
                    sentryEvent.SetExtra("ProcessMemoryMB", process.PrivateMemorySize64 / 1024 / 1024);
                    sentryEvent.SetExtra("WorkingSetMB", process.WorkingSet64 / 1024 / 1024);
                    sentryEvent.SetExtra("HandleCount", process.HandleCount);
                    sentryEvent.SetExtra("ThreadCount", process.Threads.Count);
                }

                sentryEvent.SetExtra("ThreadId", Thread.CurrentThread.ManagedThreadId);
                sentryEvent.SetExtra("Is64BitProcess", Environment.Is64BitProcess);
                sentryEvent.SetExtra("Is64BitOS", Environment.Is64BitOperatingSystem);
                sentryEvent.SetExtra("ProcessorCount", Environment.ProcessorCount);
                sentryEvent.SetExtra("OSVersion", Environment.OSVersion.ToString());
                sentryEvent.SetExtra("CLRVersion", Environment.Version.ToString());
                sentryEvent.SetExtra("IsShuttingDown", AppState.IsShuttingDown);
                sentryEvent.SetExtra("IsUiThread", Application.MessageLoop);
            }

            // A direct Win32Exception is recorded at once; otherwise the innermost exception is
            // used, and the codes are recorded only if that innermost one is a Win32Exception.
            if (ex is Win32Exception winEx)
            {
                sentryEvent.SetExtra("Win32ErrorCode", winEx.NativeErrorCode);
                sentryEvent.SetExtra("Win32ErrorMessage", winEx.Message);
            }
            else if (HasInnerException<Win32Exception>(ex))
            {
                var inner = ex.GetBaseException() as Win32Exception;
                if (inner != null)
                {
                    sentryEvent.SetExtra("Win32ErrorCode", inner.NativeErrorCode);
                    sentryEvent.SetExtra("Win32ErrorMessage", inner.Message);
                }
            }

            if (ex is System.Runtime.InteropServices.SEHException)
            {
                using (var process = Process.GetCurrentProcess())
                {
                    sentryEvent.SetExtra("SEHException", true);
                    sentryEvent.SetExtra("ProcessMemoryMB", process.PrivateMemorySize64 / 1024 / 1024);
                    sentryEvent.SetExtra("WorkingSetMB", process.WorkingSet64 / 1024 / 1024);
                    sentryEvent.SetExtra("Is64BitProcess", Environment.Is64BitProcess);
                    sentryEvent.SetExtra("ThreadId", Thread.CurrentThread.ManagedThreadId);
                    sentryEvent.SetExtra("SEHStackTrace", ex.StackTrace ?? string.Empty);
                }
            }

            // Matches the text used for concurrent use of one data context and records thread,
            // task and UI-thread state to show where the overlap came from.
            if (ex is InvalidOperationException
                && ex.Message.IndexOf("A second operation started on this context", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                sentryEvent.SetExtra("DbContextConcurrency", true);
                sentryEvent.SetExtra("StackTrace", ex.StackTrace ?? string.Empty);
                sentryEvent.SetExtra("TargetSite", ex.TargetSite?.ToString() ?? "UNKNOWN");
                sentryEvent.SetExtra("ThreadId", Thread.CurrentThread.ManagedThreadId);
                sentryEvent.SetExtra("TaskId", Task.CurrentId?.ToString() ?? "NONE");
                sentryEvent.SetExtra("IsUiThread", Application.MessageLoop);
                sentryEvent.SetExtra("IsShuttingDown", AppState.IsShuttingDown);
            }

            // Only the deepest inner exception is recorded, because intermediate resolution
            // wrappers do not show the failure that started the chain.
            if (ex is DependencyResolutionException)
            {
                // Autofac 의존성 문제는 최초 예외를 찾기 위해 InnerException 체인을 끝까지 추적
                Exception root = ex;
                while (root.InnerException != null)
                    root = root.InnerException;
                sentryEvent.SetExtra("RootExceptionType", root.GetType().FullName);
                sentryEvent.SetExtra("RootExceptionMessage", root.Message);
                sentryEvent.SetExtra("RootExceptionStackTrace", root.StackTrace ?? "EMPTY");
            }
        }

        /// <summary>
        /// 무시해야 할 예외 문자열(오류 메시지) 패턴 확인
        /// </summary>
        public static bool IsIgnoredMessage(string message)
        {
            // Checks a single message string, unlike IsIgnoredException, which walks an exception
            // chain.
            if (string.IsNullOrEmpty(message)) return false;
            var ignoreMessages = GetIgnoreMessages();
            foreach (var pattern in ignoreMessages)
            {
                if (message.IndexOf(pattern, StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// 무시해야 하는 예외 메시지(공용)
        /// </summary>
        public static string[] GetIgnoreMessages()
        {
            // Patterns are matched as case-insensitive substrings, so entries can be written in
            // any case and can be partial phrases in English or Korean.
            return new[]
            {
                "notmodified",
                "offlineexception",
                "health check failed",
                "unable to verify internet connectivity",
                "인터넷 연결이 없습니다",
                "network is unreachable",
                "request canceled",
                "connection refused",
                "request failed with status code", // e.g. 400 Bad Request, 404 Not Found, etc.
                "응답 상태 코드가 성공을 나타내지 않습니다", // Korean version of the above
                "failed to start connection",
                "error getting negotiation response",
                "invalid user or session expired",
                "no license token found for refresh",
                "a second operation started on this context before a previous operation completed",
                "targetclosedexception",
                "failed to launch browser",
                "failed to create connection",
                "puppeteersharp 연결 생성 실패",
                "cannot enterfrom in state disposed",
                "transactnamedpipe",
                "chromium process exited",
                "chromium verification failed after retry",
                "재시도 후에도 chromium 검증 실패로 실행 중단",
                "1차 시도 중 chromium 검증 재시도 후 실패 오류 발생",
                "error occurred during PDF generation attempt",
                "newpageasync timeout",
                "cannot enterfrom in state dispose",
                "notification platform is unavailable",
                "알림 플랫폼을 사용할 수 없습니다",
                // WebView2 브라우저 프로세스 크래시로 인스턴스가 무효화된 경우
                "the instance of corewebview2 is no longer valid because the browser process crashed"
            };
        }

        /// <summary>
        /// Sentry에서 무시해야 할 예외인지 확인
        /// (네트워크, 취소, 타임아웃 등)
        /// </summary>
        public static bool ShouldIgnoreSentryException(Exception ex)
        {
            if (ex == null) return false;
            // For an AggregateException, nested aggregates are flattened first; if any inner
            // exception is a network, cancel, timeout or OfflineException type, the whole
            // aggregate is dropped.
            if (ex is AggregateException aggregateException)
            {
                var flattened = aggregateException.Flatten();
                if (flattened.InnerExceptions.Any(e =>
                    e is OperationCanceledException ||
                    e is TimeoutException ||
                    e is System.Net.Http.HttpRequestException ||
                    e is System.Net.Sockets.SocketException ||
                    e.GetType().Name == "OfflineException"))
                {
                    return true;
                }

                // Otherwise the remaining checks run on the first inner exception only; e.g.
                // [ArgumentException, SocketException] is already dropped above, while
                // [ArgumentException, NullReferenceException] continues with the
                // ArgumentException. An empty aggregate keeps itself.
                ex = flattened.InnerExceptions.FirstOrDefault() ?? ex;
            }

            // Division by zero anywhere in the chain is never sent.
            if (ex is DivideByZeroException || HasInnerException<DivideByZeroException>(ex))
                return true;

            // 네트워크/취소/타임아웃 관련은 Sentry에 보내지 않음 (예외 타입 이름까지 확인)
            if (ex is OperationCanceledException ||
                ex is TimeoutException ||
                ex is System.Net.Http.HttpRequestException ||
                ex is System.Net.Sockets.SocketException ||
                ex.GetType().Name == "OfflineException")
            {
                return true;
            }

            // 최하위 내부 예외도 같은 기준으로 체크
            if (ex.InnerException != null)
            {
                // Only the outermost and innermost exceptions are tested against these types;
                // middle links of a longer chain are not.
                var root = ex;
                while (root.InnerException != null)
                    root = root.InnerException;
                if (root is OperationCanceledException ||
                    root is TimeoutException ||
                    root is System.Net.Http.HttpRequestException ||
                    root is System.Net.Sockets.SocketException ||
                    root.GetType().Name == "OfflineException")
                    return true;

            }

            // Puppeteer 특정 NullReferenceException (무시)
            if (ex is NullReferenceException)
            {
                // A NullReferenceException is dropped only when its stack trace or target site
                // mentions PuppeteerHost.GetBrowserAsync; any other null reference is still
                // reported.
                var stackTrace = ex.StackTrace ?? string.Empty;
                var targetSite = ex.TargetSite?.ToString() ?? string.Empty;
                if (stackTrace.IndexOf("PuppeteerHost.GetBrowserAsync", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    targetSite.IndexOf("PuppeteerHost.GetBrowserAsync", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// 서버 오류(500번대)인지 확인
        /// </summary>
        public static bool IsServerError(APIResponseException ex)
        {
            // A StatusCode of null counts as not a server error; otherwise any code from 500
            // through 599 inclusive returns true, e.g. 503 is true and 499 is false.
            if (ex.StatusCode != null)
            {
                if ((int)ex.StatusCode >= 500 && (int)ex.StatusCode <= 599)
                    return true;
            }

            return false;
        }
    }
}
