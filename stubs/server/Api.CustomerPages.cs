using System.Text.Json.Nodes;

namespace StandIn.Server;

/// <summary>The customer list's rows and statistics, read from the stored customers.</summary>
public static partial class Api
{
    static readonly string[] CustomerRowKeys = ["name", "level", "contactName", "contact", "managerName", "agentCompanyName", "createdAt", "taxLevel", "followStatus", "lastContactAt", "nextFollowAt", "serviceNo", "customerCode"];

    /// <summary>Each stored customer as a list row: every text field present (empty when unset).</summary>
    public static JsonArray CustomerRows(IEnumerable<JsonObject> customers) => Array(customers.Select(customer =>
    {
        var row = new JsonObject { ["id"] = customer["id"]?.DeepClone(), ["isBookkeeping"] = customer["isBookkeeping"]?.GetValue<bool>() ?? false, ["status"] = customer["status"]?.GetValue<int>() ?? 1, ["isDelete"] = customer["isDelete"]?.GetValue<bool>() ?? false, ["sales"] = customer["sales"]?.DeepClone(), ["managerStaffId"] = customer["managerStaffId"]?.DeepClone() };
        foreach (var key in CustomerRowKeys)
            row[key] = customer[key]?.ToString() ?? "";
        return row;
    }));

    /// <summary>The counts of the statistics cards and the five-way split, and the customers per source.</summary>
    public static JsonObject CustomerStatistics(List<JsonObject> customers)
    {
        var month = DateTime.Now.ToString("yyyy-MM");
        bool Active(JsonObject row) => (row["status"]?.GetValue<int>() ?? 1) == 1;
        return new JsonObject
        {
            ["totalCustomers"] = customers.Count,
            ["newThisMonth"] = customers.Count(row => row["createdAt"]?.ToString().StartsWith(month) == true),
            ["keyCustomers"] = customers.Count(row => row["level"]?.ToString() == "A"),
            ["dealCustomers"] = customers.Count(row => row["isBookkeeping"]?.GetValue<bool>() == true),
            ["activeCustomers"] = customers.Count(Active),
            ["inactiveCustomers"] = customers.Count(row => !Active(row)),
            ["newFollowUps"] = customers.Count(row => !string.IsNullOrEmpty(row["nextFollowAt"]?.ToString())),
            ["sources"] = new JsonObject(customers.GroupBy(row => row["source"]?.ToString() ?? "").Where(group => group.Key.Length > 0)
                .Select(group => KeyValuePair.Create(group.Key, (JsonNode?)group.Count())))
        };
    }
}
