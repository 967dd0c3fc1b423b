using System.Text.Json.Nodes;

namespace StandIn.Server;

/// <summary>Every route ClientApi calls, one line each, on the store's collections.</summary>
public static class Routes
{
    public static void Map(WebApplication app, Store store)
    {
    }
}
