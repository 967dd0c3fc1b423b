using System.Text.Json.Nodes;

namespace StandIn.Server;

/// <summary>
/// The main window: the signed-in user's profile (the REST helpers' hidden paths under the inventory
/// area: "Ig" read, "RW" avatar upload, "Name" the password change), the avatars, the software
/// update list with its release files, and the server update request ("gk").
/// </summary>
public static partial class Routes
{
    static void MapMainWindow(WebApplication app, Store store)
    {
        const string area = "/api/desktop/inventory";
        app.MapGet(area + "Ig", () => Api.Ok(Api.Profile(store)));
        app.MapPost(area + "RW", (HttpRequest request) => Api.SaveAvatar(store, request));
        app.MapPut(area + "Name", (JsonObject body) => Api.ChangePassword(store, body));
        app.MapGet("/uploads/avatars/{name}", (string name) => Api.Avatar(store, name));
        app.MapGet("/api/public/software-updates", () => Results.Json(Api.SoftwareUpdates(store)));
        app.MapGet("/downloads/{name}", (string name) => Api.ReleaseFile(store, name));
        app.MapPost("/gk", () => Api.RequestServerUpdate(store));
    }
}
