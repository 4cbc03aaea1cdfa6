using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using HiraClient;
using HiraClient.Models;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace Tests
{
    /// <summary>Starts stubs/StandInServer on 127.0.0.1:5080 (or $STANDIN_PORT) unless something already listens there.</summary>
    public sealed class StandInServerFixture : IDisposable
    {
        public static readonly string Port = Environment.GetEnvironmentVariable("STANDIN_PORT") ?? "5080";
        public static readonly string HiraBaseUrl = $"http://127.0.0.1:{Port}/hira";
        private readonly Process _server;

        public StandInServerFixture()
        {
            if (IsUp()) return;
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!Directory.Exists(Path.Combine(dir.FullName, "stubs", "StandInServer"))) dir = dir.Parent;
            var project = Path.Combine(dir.FullName, "stubs", "StandInServer");
            var dll = Path.Combine(project, "bin", "Debug", "net10.0", "StandInServer.dll");
            if (!File.Exists(dll)) Process.Start(new ProcessStartInfo("dotnet", $"build \"{project}\"") { UseShellExecute = false }).WaitForExit();
            _server = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" --urls http://127.0.0.1:{Port}") { UseShellExecute = false });
            for (int i = 0; i < 150 && !IsUp(); i++) Thread.Sleep(200);
        }

        private static bool IsUp()
        {
            try { using (new TcpClient("127.0.0.1", int.Parse(Port))) return true; }
            catch (SocketException) { return false; }
        }

        public void Dispose()
        {
            if (_server != null && !_server.HasExited) _server.Kill();
        }
    }

    public class HiraTests : IClassFixture<StandInServerFixture>
    {
        // tests/data/hira: a self-made test certificate (CN=TEST-PHARMACY-0001), key encrypted with PBES2/SEED, password test1234!
        private static HiraCertificateMaterial TestCertificate(string password)
        {
            var dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "hira");
            return new HiraCertificateMaterial
            {
                CertType = HiraCertTypes.DerKey,
                CertFile = Convert.ToBase64String(File.ReadAllBytes(Path.Combine(dir, "signCert.der"))),
                KeyFile = Convert.ToBase64String(File.ReadAllBytes(Path.Combine(dir, "signPri.key"))),
                Password = password,
            };
        }

        private static HiraApiClient Client() =>
            new HiraApiClient(NullLogger<HiraApiClient>.Instance, 30) { BaseUrl = StandInServerFixture.HiraBaseUrl };

        [Fact]
        public async Task Login_ThenQueries_GiveTheRowsOfThePeriodAsked()
        {
            using (var session = await Client().LoginAsync(TestCertificate("test1234!")))
            {
                Assert.Equal("99350001", session.InstitutionNo);
                var receipts = await session.SearchReceiptsAsync(new HiraReceiptRequest { StartDate = "20261101", EndDate = "20261130" });
                Assert.Equal(new[] { "R2026111201", "R2026112001" }, receipts.Details.Select(d => d.MsupRcvNo));
                var progress = await session.SearchClaimProgressAsync("202611");
                Assert.Equal(58600m, progress.Rows.Single(r => r.Status == "반송").TotalAmount);
                var unclaimed = await session.SearchUnclaimedAsync("202610", "202612");
                Assert.True(unclaimed.IsSuccess);
                Assert.Equal((2, 1, 2), (unclaimed.UnclaimedNotes.Count, unclaimed.Returned.Count, unclaimed.Unpayable.Count));
            }
        }

        [Fact]
        public async Task WrongPassword_IsRefusedWithTheCertificateCode()
        {
            var result = await new HiraCertificateVerifier(Client(), NullLogger<HiraCertificateVerifier>.Instance)
                .VerifyAsync(TestCertificate("wrong-password"));

            Assert.False(result.IsSuccess);
            Assert.Equal(HiraFailureCodes.Certificate, result.FailureCode);
        }
    }
}
