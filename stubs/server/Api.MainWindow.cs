/*
 * Serves the signed-in user's profile, avatar upload and lookup, password change, latest client
 * and server releases and server update requests from the Store. Avatars live only in a
 * process-wide dictionary guarded by a lock, and each release is the highest parsed version among
 * the rows of its product.
 */
using System.Text.Json.Nodes;

namespace StandIn.Server;

/// <summary>
/// The main window's answers: the profile of the signed-in user (SignedInUser), avatars
/// kept in memory as uploaded, the software releases of seed/shell.json (an update is available
/// when a release's version is above the version it reports as current) and the server update
/// requests, kept as rows.
/// </summary>
public static partial class Api
{
    static readonly Dictionary<string, (byte[] Bytes, string Type)> Avatars = new(StringComparer.OrdinalIgnoreCase);

    static JsonObject ProfileUser(Store store) => SignedInUser(store);

    public static JsonObject Profile(Store store)
    {
        var user = ProfileUser(store);
        return new JsonObject
        {
            ["id"] = Long(user, "id"), ["username"] = Str(user, "username"), ["realName"] = Str(user, "name"),
            ["departmentName"] = Str(user, "departmentName"), ["positionName"] = Str(user, "positionName"),
            ["roleName"] = Str(user, "roleName"), ["status"] = user["status"]?.ToString() ?? "", ["email"] = Str(user, "email"),
            ["phone"] = Str(user, "phone"), ["employeeId"] = Str(user, "employeeId"), ["entryDate"] = Str(user, "entryDate"),
            ["avatar"] = Str(user, "avatar"), ["miniBound"] = user["miniBound"]?.GetValue<bool>() ?? false
        };
    }

    public static async Task<IResult> SaveAvatar(Store store, HttpRequest request)
    {
        var form = await request.ReadFormAsync();
        if (form.Files.FirstOrDefault() is not { Length: > 0 } file)
            return Results.Json(new JsonObject { ["code"] = 400, ["message"] = "no file" }, statusCode: 400);
        using var buffer = new MemoryStream();
        await file.CopyToAsync(buffer);
        var user = ProfileUser(store);
        var name = $"{Long(user, "id")}-{Guid.NewGuid():N}{Path.GetExtension(file.FileName)}";
        lock (Avatars)
            Avatars[name] = (buffer.ToArray(), string.IsNullOrEmpty(file.ContentType) ? "application/octet-stream" : file.ContentType);
        store.Update("users", Long(user, "id"), new JsonObject { ["avatar"] = name });
        return Ok(Profile(store));
    }

    public static IResult Avatar(Store store, string name)
    {
        lock (Avatars)
            return Avatars.TryGetValue(name, out var avatar) ? Results.Bytes(avatar.Bytes, avatar.Type) : NotFound("avatars", 0);
    }

    public static IResult ChangePassword(Store store, JsonObject body)
    {
        var user = ProfileUser(store);
        if (Str(user, "password") != Str(body, "current"))
            return Results.Json(new JsonObject { ["code"] = 400, ["message"] = "the current password does not match" }, statusCode: 400);
        store.Update("users", Long(user, "id"), new JsonObject { ["password"] = Str(body, "password") });
        return Ok(null);
    }

    public static JsonObject SoftwareUpdates(Store store)
    {
        JsonObject? Release(string product) => store.All("softwareReleases").Where(row => Str(row, "product") == product)
            .OrderByDescending(row => Version.Parse(Str(row, "version"))).FirstOrDefault() is { } row
            ? new JsonObject
            {
                ["product"] = product, ["version"] = Str(row, "version"), ["notes"] = Str(row, "notes"), ["sha256"] = Str(row, "sha256"),
                ["size"] = Long(row, "size"), ["uploadedAt"] = Str(row, "uploadedAt"), ["currentVersion"] = Str(row, "currentVersion"),
                ["updateAvailable"] = Version.Parse(Str(row, "version")) > Version.Parse(Str(row, "currentVersion"))
            }
            : null;
        return new JsonObject { ["client"] = Release("client"), ["server"] = Release("server"), ["list"] = Array(store.All("softwareUpdateItems")) };
    }

    public static IResult ReleaseFile(Store store, string name) =>
        store.All("softwareUpdateItems").FirstOrDefault(row => Str(row, "fileName") == name) is { } row
            ? Results.Bytes(Convert.FromBase64String(Str(row, "content")), "application/octet-stream")
            : NotFound("softwareUpdateItems", 0);

    public static IResult RequestServerUpdate(Store store)
    {
        var server = SoftwareUpdates(store)["server"];
        if (server?["updateAvailable"]?.GetValue<bool>() != true)
            return Results.Text("no server update", statusCode: 409);
        store.Add("serverUpdateRequests", new JsonObject { ["version"] = server["version"]!.GetValue<string>(), ["requestedAt"] = DateTime.Now.ToString("s") });
        return Results.Ok();
    }
}
