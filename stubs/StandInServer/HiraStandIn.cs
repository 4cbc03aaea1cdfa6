namespace StandInServer;

// HIRA's portal: SSV login and queries (issue 4).
public static class HiraStandIn
{
    public static void Map(WebApplication app) { }
}
