using System.Globalization;
using System.Text.Json.Nodes;

namespace StandIn.Server;

/// <summary>
/// The wire form of the request-builder family (ClientApi.CustomerManagement: customers, industries, departments,
/// positions, system configuration). Its reads take the answer itself, a bare list or object, not
/// the common envelope; a single record comes as a status, the data and the neighbours' ids, under
/// the key names the client reads (its hidden-string getters, each its own name). Its writes take
/// any 2xx answer, and read a failure's "message".
/// </summary>
public static partial class Api
{
    /// <summary>A bare list or object.</summary>
    public static IResult Plain(JsonNode? body) => Results.Json(body);

    /// <summary>
    /// One row of the list: status "io" (any value but the failure value "ip"), data "is", and the
    /// next and previous rows' ids "iu"/"iv" (0 at either end). A missing row answers the failure.
    /// </summary>
    public static IResult Record(List<JsonObject> rows, long id)
    {
        var index = rows.FindIndex(row => Long(row, "id") == id);
        if (index < 0)
            return Plain(new JsonObject { ["io"] = "ip" });
        return Plain(new JsonObject
        {
            ["io"] = "ok",
            ["is"] = rows[index],
            ["iu"] = index + 1 < rows.Count ? Long(rows[index + 1], "id") : 0,
            ["iv"] = index > 0 ? Long(rows[index - 1], "id") : 0
        });
    }

    /// <summary>Adds a row when its id is absent, null or 0, else updates that row (404 when there is none).</summary>
    public static IResult Save(Store store, string collection, JsonObject row)
    {
        var id = Long(row, "id");
        if (id <= 0)
        {
            row.Remove("id");
            return Ok(store.Add(collection, row));
        }
        return store.Update(collection, id, row) is { } saved ? Ok(saved) : NotFound(collection, id);
    }

    /// <summary>Removes the row named by the body's id (404 when there is none).</summary>
    public static IResult Delete(Store store, string collection, JsonObject body)
    {
        var id = Long(body, "id");
        return store.Remove(collection, id) ? Ok(null) : NotFound(collection, id);
    }

    /// <summary>A page of rows with its paging: { data, pagination: { total, page, limit } }.</summary>
    public static IResult Page(List<JsonObject> rows, int page, int limit)
    {
        page = Math.Max(1, page);
        limit = limit > 0 ? limit : Math.Max(1, rows.Count);
        return Plain(new JsonObject
        {
            ["data"] = Array(rows.Skip((page - 1) * limit).Take(limit)),
            ["pagination"] = new JsonObject { ["total"] = rows.Count, ["page"] = page, ["limit"] = limit }
        });
    }

    /// <summary>
    /// The customer list with the filters the client sends: keyword (name, contact person or phone), level and tax
    /// level ("all" for any), manager, industry, active/inactive, bookkeeping, deal, new this month,
    /// then page and pageSize.
    /// </summary>
    public static IResult CustomerList(List<JsonObject> customers, IQueryCollection query)
    {
        string Text(string key) => query[key].ToString();
        bool Any(string key) => Text(key) is "" or "all";
        var keyword = Text("keyword").Trim();
        var rows = customers.Where(row =>
            (keyword.Length == 0 || Contains(row, "name", keyword) || Contains(row, "contactName", keyword) || Contains(row, "contact", keyword)) &&
            (Any("level") || (string?)row["level"] == Text("level")) &&
            (Any("taxLevel") || (string?)row["taxLevel"] == Text("taxLevel")) &&
            (Text("managerId") == "" || Long(row, "managerId").ToString(CultureInfo.InvariantCulture) == Text("managerId")) &&
            (Text("industryId") == "" || Long(row, "industryId").ToString(CultureInfo.InvariantCulture) == Text("industryId")) &&
            (Text("active") != "true" || Long(row, "status") == 1) &&
            (Text("inactive") != "true" || Long(row, "status") != 1) &&
            (Text("bookkeepingOnly") == "" || Deal(row) == (Text("bookkeepingOnly") == "true")) &&
            (Text("deal") != "true" || Deal(row)) &&
            (Text("newThisMonth") != "true" || NewThisMonth(row))).ToList();
        return Page(rows, int.TryParse(Text("page"), out var page) ? page : 1, int.TryParse(Text("pageSize"), out var size) ? size : 0);
    }

    /// <summary>
    /// Positions, as GetPositionsAsync asks for them: the path holds the page, then "&amp;uq" and the
    /// limit, then optional "&amp;ur" keyword and "&amp;us" department parts.
    /// </summary>
    public static IResult Positions(List<JsonObject> positions, int page, string rest)
    {
        var parts = rest.Split('&');
        var keyword = parts.Skip(1).FirstOrDefault(part => part.StartsWith("ur", StringComparison.Ordinal))?[2..];
        var department = parts.Skip(1).FirstOrDefault(part => part.StartsWith("us", StringComparison.Ordinal))?[2..];
        var rows = positions.Where(row =>
            (keyword is null || Contains(row, "name", keyword)) &&
            (department is null || Long(row, "departmentId").ToString(CultureInfo.InvariantCulture) == department)).ToList();
        return Page(rows, page, int.TryParse(parts[0], out var limit) ? limit : 0);
    }

    /// <summary>Adds or updates the configuration item of the body's name.</summary>
    public static IResult SaveConfig(Store store, JsonObject item)
    {
        var name = (string?)item["name"];
        var existing = store.All("systemConfigs").FirstOrDefault(row => (string?)row["name"] == name);
        return Ok(existing is null ? store.Add("systemConfigs", item) : store.Update("systemConfigs", Long(existing, "id"), item));
    }

    /// <summary>The row's number under the key (0 when absent), for the routes.</summary>
    public static long Number(JsonObject row, string key) => Long(row, key);

    static bool Contains(JsonObject row, string key, string text) =>
        row[key]?.ToString().Contains(text, StringComparison.OrdinalIgnoreCase) == true;

    public static string Now() => DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
}
