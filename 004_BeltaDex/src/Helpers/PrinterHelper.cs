/*
 * Keeps in-memory caches of installed printer names and of each printer's named paper sources, so
 * callers can read them without querying the spooler. StartAutoReload starts a one-off snapshot of
 * the printer names and a loop that reloads names and every printer's trays at each interval (five
 * seconds by default) until StopAutoReload cancels it. Each cache has its own lock. The printer
 * list is replaced whole and returned as a copy, while tray lists are returned as the cached
 * instances themselves.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Printing;
using System.Threading;
using System.Threading.Tasks;
using NLog;

namespace BeltaDex.Helpers
{
    public class PrinterHelper
    {
        /// <summary>
        /// Only ever replaced whole under _printerLock, never changed in place, so copying it under
        /// the lock gives a consistent snapshot.
        /// </summary>
        static List<string> _printerCache = new List<string>();
        static readonly object _printerLock = new object();

        /// <summary>
        /// Keyed by printer name with the default case-sensitive comparer. No entry is ever
        /// removed, so a printer that disappears keeps its last tray list.
        /// </summary>
        static readonly Dictionary<string, List<PaperSource>> _paperSourceCache =
            new Dictionary<string, List<PaperSource>>();
        static readonly object _paperSourceLock = new object();
        static CancellationTokenSource _reloadCts;
        static Task _reloadTask;

        /// <summary>
        /// Ensures the background printer + source-list refresh loop is running (configurable interval).
        /// Creates an initial snapshot asynchronously so callers don't block waiting for the first interval.
        /// </summary>
        public static void StartAutoReload(TimeSpan? interval = null)
        {
            // A second call while the loop is still running returns here, and its interval is
            // ignored.
            if (_reloadTask != null && !_reloadTask.IsCompleted)
            {
                // already running
                return;
            }

            _reloadCts = new CancellationTokenSource();
            var reloadInterval = interval ?? TimeSpan.FromSeconds(5);

            // Kick off an immediate background snapshot so we don't block waiting for the first interval.
            _ = Task.Run(() =>
            {
                try
                {
                    var initial = LoadInstalledPrinters();
                    lock (_printerLock)
                    {
                        _printerCache = initial;
                    }
                }
                catch
                {
                }
            });

            _reloadTask = Task.Run(() => AutoReloadLoop(reloadInterval, _reloadCts.Token));
        }

        public static void StopAutoReload()
        {
            try
            {
                _reloadCts?.Cancel();
                // Cancellation also interrupts the loop's Task.Delay, but a tray load already in
                // progress can outlast the two-second wait; any exception is swallowed.
                _reloadTask?.Wait(2000);
            }
            catch
            {
            }
        }

        public static List<string> GetInstalledPrinters()
        {
            lock (_printerLock)
            {
                // Returning a copy lets callers change their list without touching the cache.
                return new List<string>(_printerCache);
            }
        }

        static List<string> LoadInstalledPrinters()
        {
            var list = new List<string>();

            foreach (string p in PrinterSettings.InstalledPrinters)
            {
                list.Add(p);
            }

            return list;
        }

        static List<PaperSource> LoadPaperSourceList(string printerName)
        {
            var list = new List<PaperSource>();

            if (string.IsNullOrWhiteSpace(printerName))
            {
                return list;
            }

            try
            {
                var settings = new PrinterSettings { PrinterName = printerName };

                // An invalid printer, like any exception below, yields an empty list, so empty
                // means either no trays or a failed lookup.
                if (!settings.IsValid)
                {
                    return list;
                }

                foreach (PaperSource source in settings.PaperSources)
                {
                    // Sources with blank names are dropped.
                    if (!string.IsNullOrWhiteSpace(source.SourceName))
                    {
                        list.Add(source);
                    }
                }
            }
            catch (Exception)
            {
            }

            return list;
        }

        /// <summary>
        /// On a hit, the shared cached list itself is returned. On a miss, the load runs outside
        /// the lock, so two callers may both load and the later write wins. Empty results from
        /// failures are cached too, until the loop refreshes them. A null printerName makes the
        /// dictionary lookup throw ArgumentNullException.
        /// </summary>
        public static List<PaperSource> LoadPaperSourceListCached(string printerName)
        {
            lock (_paperSourceLock)
            {
                if (_paperSourceCache.TryGetValue(printerName, out var cached) 
                    && cached != null)
                {
                    return cached;
                }
            }

            var list = LoadPaperSourceList(printerName);
            lock (_paperSourceLock)
            {
                _paperSourceCache[printerName] = list;
            }

            return list;
        }

        static async Task AutoReloadLoop(TimeSpan interval, CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    var printerList = LoadInstalledPrinters();
                    lock (_printerLock)
                    {
                        _printerCache = printerList;
                    }

                    foreach (var printerName in printerList)
                    {
                        // Checking between printers lets a stop request end a long refresh without
                        // loading the remaining printers.
                        if (token.IsCancellationRequested)
                        {
                            break;
                        }

                        var trays = LoadPaperSourceList(printerName);
                        lock (_paperSourceLock)
                        {
                            _paperSourceCache[printerName] = trays;
                        }
                    }
                }
                catch
                {
                }

                try
                {
                    // On cancellation, Delay throws TaskCanceledException, which is swallowed
                    // here; the while condition then ends the loop.
                    await Task.Delay(interval, token);
                }
                catch
                {
                }
            }
        }
    }
}
