using System.Text.Json.Nodes;

namespace StandIn.Server;

/// <summary>The expense request rules of the stand-in that the list filters share.</summary>
public static partial class Api
{
    /// <summary>
    /// The client names the statuses it filters by with its own keys (StatusAll, StatusPending ...),
    /// the seed and the approve/pay steps with plain words (pending, paid ...): a status filter
    /// matches a row whose status is the same word with or without the "Status" prefix, in any
    /// case, and the "all" status matches every row.
    /// </summary>
    public static bool ExpenseStatusIs(JsonObject row, JsonObject filter)
    {
        static string Word(string? status) => (status ?? "").StartsWith("Status", StringComparison.Ordinal) ? status![6..] : status ?? "";
        var wanted = Word(FieldText(filter, "status"));
        return wanted.Length == 0 || wanted.Equals("all", StringComparison.OrdinalIgnoreCase) || Word(FieldText(row, "status")).Equals(wanted, StringComparison.OrdinalIgnoreCase);
    }
}

public static partial class Api
{
    /// <summary>
    /// A page of the users as the employee options (UserListResponse): each user under its real
    /// name, filtered by a keyword in the user or real name.
    /// </summary>
    public static IResult EmployeeOptions(Store store, string? keyword, int page, int limit)
    {
        var users = store.All("users").Where(user => FieldHas(user, keyword, "username", "name")).ToList();
        page = Math.Max(1, page);
        limit = limit > 0 ? limit : Math.Max(1, users.Count);
        var rows = users.Skip((page - 1) * limit).Take(limit).Select(user => new JsonObject
        {
            ["id"] = user["id"]?.DeepClone(),
            ["username"] = user["username"]?.DeepClone(),
            ["realName"] = user["name"]?.DeepClone(),
            ["departmentName"] = user["departmentName"]?.DeepClone(),
            ["positionName"] = user["positionName"]?.DeepClone(),
            ["status"] = FieldText(user, "status"),
        });
        return Ok(new JsonObject { ["data"] = Array(rows), ["pagination"] = new JsonObject { ["total"] = users.Count, ["page"] = page, ["limit"] = limit } });
    }
}
