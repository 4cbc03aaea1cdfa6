// STAND-IN SERVER: not the vendor's servers. It answers, on 127.0.0.1 only, what the program asks of
// its API (006_ApiClient), its drug-database files, its SignalR hub and HIRA's portal (010_HiraClient),
// from the small data under data/ and what it is sent.
// Start: dotnet run --project stubs/StandInServer -- --urls http://127.0.0.1:5080
namespace StandInServer;

public static class Program
{
    public static void Main(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        if (string.IsNullOrEmpty(builder.Configuration["urls"]))
            builder.WebHost.UseUrls("http://127.0.0.1:5080");
        ApiStandIn.AddServices(builder.Services);
        var app = builder.Build();
        ApiStandIn.Map(app);
        HiraStandIn.Map(app);
        // --parentPid N: stop when the process that started this one (the tests) has ended
        if (int.TryParse(builder.Configuration["parentPid"], out var parentPid))
            _ = Task.Run(async () =>
            {
                try { await System.Diagnostics.Process.GetProcessById(parentPid).WaitForExitAsync(); } catch { }
                app.Lifetime.StopApplication();
            });
        app.Run();
    }
}
