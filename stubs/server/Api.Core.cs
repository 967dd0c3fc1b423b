using System.Text.Json.Nodes;

namespace StandIn.Server;

/// <summary>
/// The desktop SQL channel (an operation name and its arguments in; code, message and payload out)
/// and the sign-in steps that follow the lease handshake.
/// </summary>
public static partial class Api
{
    public const string SqlChannelPath = "/api/desktop/sql";

    /// <summary>Each operation reads or writes the store's collections; later areas add one line each.</summary>
    static readonly Dictionary<string, Func<Store, JsonObject, IResult>> Operations = new(StringComparer.Ordinal)
    {
        ["desktop.menus"] = (store, _) => SqlOk(new JsonObject { ["list"] = Array(store.All("menus")) }),
        ["ticket.detail"] = (store, args) => store.Find("tickets", Long(args, "id")) is { } ticket ? SqlOk(ticket) : SqlError(404, $"tickets {Long(args, "id")} not found"),
        ["desktop_auth.login"] = (store, args) => DesktopUser(store, args),
    };

    public static IResult Sql(Store store, JsonObject body)
    {
        var operation = body["operation"]?.GetValue<string>() ?? "";
        return Operations.TryGetValue(operation, out var run)
            ? run(store, body["arguments"] as JsonObject ?? new JsonObject())
            : SqlError(404, $"unknown operation {operation}");
    }

    public static IResult SqlOk(JsonNode? payload) =>
        Results.Json(new JsonObject { ["code"] = 0, ["message"] = "ok", ["payload"] = payload });

    public static IResult SqlError(int status, string message) =>
        Results.Json(new JsonObject { ["code"] = status, ["message"] = message }, statusCode: status);

    /// <summary>The first sign-in step: the account and password must match a stored user.</summary>
    public static IResult VerifyPassword(Store store, JsonObject body) =>
        FindUser(store, body["username"]?.GetValue<string>()) is { } user && user["password"]?.GetValue<string>() == body["password"]?.GetValue<string>()
            ? Results.Json(new JsonObject { ["code"] = 0, ["success"] = true, ["data"] = new JsonObject { ["apiAccount"] = user["username"]!.GetValue<string>(), ["token"] = Guid.NewGuid().ToString("N"), ["deviceToken"] = Guid.NewGuid().ToString("N") } })
            : Results.Json(new JsonObject { ["code"] = 401, ["success"] = false, ["message"] = "wrong user name or password" }, statusCode: 401);

    /// <summary>
    /// The last sign-in step (the client's path <c>gl</c>): the user's token, names and role, and the session's menus (the
    /// stored menu tree, as <c>desktop.menus</c> lists it), which the service-archive hub reads. The server seals it with the
    /// session secret of the lease handshake, which the stand-in refuses, so it answers the contents unsealed. The user is the
    /// stand-in's signed-in user from then on (<see cref="SignedInUser"/>).
    /// </summary>
    public static IResult LoginToken(Store store, JsonObject body) =>
        FindUser(store, body["username"]?.GetValue<string>()) is { } user && user["password"]?.GetValue<string>() == body["password"]?.GetValue<string>()
            ? Results.Json(new JsonObject { ["code"] = 0, ["message"] = "ok", ["nonce"] = Guid.NewGuid().ToString("N"), ["data"] = new JsonObject { ["token"] = Guid.NewGuid().ToString("N"), ["userId"] = store.SignedInId = user["id"]!.GetValue<long>(), ["organizationId"] = store.All("organizations").FirstOrDefault()?["id"]?.GetValue<long>() ?? 0, ["realname"] = user["name"]?.GetValue<string>(), ["username"] = user["username"]!.GetValue<string>(), ["effective"] = new JsonArray(), ["cores"] = Array(store.All("menus")), ["roleId"] = user["roleId"]?.GetValue<long>() } })
            : Results.Json(new JsonObject { ["code"] = 401, ["message"] = "wrong user name or password" }, statusCode: 401);

    /// <summary>The organisation the account belongs to.</summary>
    public static IResult CloudQuery(Store store, JsonObject body) =>
        store.All("organizations").FirstOrDefault() is { } organization
            ? Results.Json(new JsonObject { ["code"] = 0, ["success"] = true, ["data"] = new JsonObject { ["organizationID"] = organization["id"]!.GetValue<long>(), ["organizationName"] = organization["name"]?.GetValue<string>(), ["route"] = organization["route"]?.GetValue<string>() } })
            : Results.Json(new JsonObject { ["code"] = 404, ["success"] = false, ["message"] = "no organisation" }, statusCode: 404);

    static IResult DesktopUser(Store store, JsonObject args) =>
        FindUser(store, args["username"]?.GetValue<string>()) is { } user
            ? SqlOk(new JsonObject { ["user"] = new JsonObject { ["id"] = user["id"]!.GetValue<long>(), ["username"] = user["username"]!.GetValue<string>(), ["realName"] = user["name"]?.GetValue<string>(), ["departmentName"] = user["departmentName"]?.GetValue<string>(), ["positionName"] = user["positionName"]?.GetValue<string>() }, ["organizationID"] = store.All("organizations").FirstOrDefault()?["id"]?.GetValue<long>() ?? 0 })
            : SqlError(404, "no such user");

    /// <summary>Pick-list entries of one kind, optionally filtered by name (REST envelope).</summary>
    public static IResult Lookups(Store store, string? kind, string? keyword) =>
        string.IsNullOrWhiteSpace(kind)
            ? Results.Json(new JsonObject { ["code"] = 400, ["message"] = "kind is required" }, statusCode: 400)
            : Ok(Array(store.All("inventoryLookups").Where(row => row["kind"]?.GetValue<string>() == kind && (string.IsNullOrEmpty(keyword) || row["name"]!.GetValue<string>().Contains(keyword, StringComparison.OrdinalIgnoreCase)))));

    /// <summary>The signed-in user: the one the last login token was answered for, else (before any sign-in) the first stored user.</summary>
    public static JsonObject SignedInUser(Store store) => store.Find("users", store.SignedInId) ?? store.All("users").First();

    static JsonObject? FindUser(Store store, string? username) =>
        store.All("users").FirstOrDefault(user => string.Equals(user["username"]?.GetValue<string>(), username, StringComparison.OrdinalIgnoreCase));

    public static long Long(JsonObject args, string name) => args[name] is JsonValue value && value.TryGetValue<long>(out var number) ? number : 0;
}
