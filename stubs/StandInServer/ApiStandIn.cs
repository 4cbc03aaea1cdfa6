namespace StandInServer;

// The program's API, drug-database files and SignalR hub (issue 6).
public static class ApiStandIn
{
    public static void AddServices(IServiceCollection services) { }

    public static void Map(WebApplication app) { }
}
