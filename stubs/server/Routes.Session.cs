using System.Text.Json.Nodes;

namespace StandIn.Server;

/// <summary>Sign-in and the desktop channel: branding, the sign-in steps after the lease handshake, and the SQL channel.</summary>
public static partial class Routes
{
    static void MapSession(WebApplication app, Store store)
    {
        app.MapGet("/api/public/branding", () => Results.Json(store.All("branding").FirstOrDefault() ?? new JsonObject()));
        app.MapPost("/api/desktop/login", (JsonObject body) => Api.VerifyPassword(store, body));
        app.MapPost("/api/cloud/query", (JsonObject body) => Api.CloudQuery(store, body));
        app.MapPost(Api.SqlChannelPath, (JsonObject body) => Api.Sql(store, body));
        app.MapPost("/gl", (JsonObject body) => Api.LoginToken(store, body));
    }
}
