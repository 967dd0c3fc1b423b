using System.Text.Json.Nodes;

namespace StandIn.Server;

/// <summary>The expense request rules of the stand-in that the lists share.</summary>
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

    /// <summary>The amount of all the requests that match a list request's filters, which the list answers beside its page.</summary>
    public static decimal ExpenseRequestsAmount(Store store, JsonObject filter) => ExpenseRequests(store, filter).Sum(row => FieldMoney(row, "amount"));
}
