using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading;

namespace Tests
{
    // Starts the stand-in server (stubs/StandInServer, built by the solution) once for the test run,
    // unless one already answers on its address.
    public static class StandInServerFixture
    {
        // STANDIN_URL picks another port, e.g. for two checkouts testing side by side
        public static readonly string BaseUrl = Environment.GetEnvironmentVariable("STANDIN_URL") ?? "http://127.0.0.1:5080";
        private static readonly object Gate = new object();
        private static Process _server;

        public static string RepoRoot
        {
            get
            {
                var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
                while (dir != null && !File.Exists(Path.Combine(dir.FullName, "BeltaDex.sln"))) dir = dir.Parent;
                return dir?.FullName ?? throw new InvalidOperationException("BeltaDex.sln not found");
            }
        }

        public static string EnsureStarted()
        {
            lock (Gate)
            {
                if (IsUp()) return BaseUrl;
                var dll = Path.Combine(RepoRoot, "stubs", "StandInServer", "bin", "Debug", "net10.0", "StandInServer.dll");
                if (!File.Exists(dll))
                    throw new InvalidOperationException("build the solution first: " + dll);
                _server = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" --urls {BaseUrl} --parentPid {Process.GetCurrentProcess().Id}")
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    WorkingDirectory = Path.GetDirectoryName(dll),
                });
                _server.OutputDataReceived += (s, e) => { };
                _server.ErrorDataReceived += (s, e) => { };
                _server.BeginOutputReadLine();
                _server.BeginErrorReadLine();
                AppDomain.CurrentDomain.ProcessExit += (s, e) => { try { _server.Kill(); } catch { } };
                for (var i = 0; i < 150 && !IsUp(); i++) Thread.Sleep(200);
                if (!IsUp()) throw new InvalidOperationException("the stand-in server did not start");
                return BaseUrl;
            }
        }

        private static bool IsUp()
        {
            try
            {
                using (var http = new HttpClient { Timeout = TimeSpan.FromSeconds(2) })
                    return http.GetStringAsync(BaseUrl + "/api/health").Result == "OK";
            }
            catch { return false; }
        }
    }
}
