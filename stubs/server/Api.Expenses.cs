using System.Text.Json.Nodes;

namespace StandIn.Server;

/// <summary>The expense request rules of the stand-in that the lists share.</summary>
public static partial class Api
{
    /// <summary>
    /// The client filters by the statuses that the seed and the approve/pay steps store (pending, paid ...), and by its
    /// own key StatusAll for every row: a status filter matches a row of the same status, StatusAll (or none) every row.
    /// </summary>
    public static bool ExpenseStatusIs(JsonObject row, JsonObject filter)
    {
        var wanted = FieldText(filter, "status") ?? "";
        return wanted is "" or "StatusAll" || FieldText(row, "status") == wanted;
    }

    /// <summary>The amount of all the requests that match a list request's filters, which the list answers beside its page.</summary>
    public static decimal ExpenseRequestsAmount(Store store, JsonObject filter) => ExpenseRequests(store, filter).Sum(row => FieldMoney(row, "amount"));
}
