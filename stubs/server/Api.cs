using System.Text.Json.Nodes;

namespace StandIn.Server;

/// <summary>The answers the routes give, in the shapes ClientApi reads.</summary>
public static partial class Api
{
    public const string RefusalMessage = "licence refused: this server does not issue leases";

    public static IResult Refuse(Store store) =>
        Results.Json(new { code = 403, message = store.Settings["licenceRefusal"]?.GetValue<string>() ?? RefusalMessage }, statusCode: 403);

    public static IResult NotFound(string collection, long id) =>
        Results.Json(new { code = 404, message = $"{collection} {id} not found" }, statusCode: 404);

    /// <summary>The common envelope: code 0, a message and the data.</summary>
    public static IResult Ok(JsonNode? data) =>
        Results.Json(new JsonObject { ["code"] = 0, ["message"] = "ok", ["data"] = data });

    public static JsonArray Array(IEnumerable<JsonObject> rows) => new(rows.Select(row => (JsonNode)row).ToArray());
}
