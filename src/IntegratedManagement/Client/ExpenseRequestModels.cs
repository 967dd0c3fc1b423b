/*
 * Records for expense requests: paged lists with totals, input for a new request, a detail
 * envelope with approvals and permissions, and customer options bound to fixed JSON names.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace IntegratedManagement.Client;

internal sealed record ExpenseRequestSummary(decimal TotalAmount, long TotalCount);

internal sealed record ExpenseRequestPage(List<ExpenseRequestRow> List, long Total, decimal TotalAmount, int Page, int Limit)
{
    /// <summary>
    /// Builds an empty first page of ten rows with zero totals.
    /// </summary>
    public ExpenseRequestPage() : this(new(), 0, 0, 1, 10)
    {
    }

    /// <summary>
    /// Stays null unless set in an initializer.
    /// </summary>
    public ExpenseRequestSummary? Summary { get; init; }
}

internal sealed record ExpenseRequestInput(decimal Amount, long SubjectId, string Purpose, string RequestDate, string AttachmentsJson, long? CustomerId, string CustomerName, long? OrderId, string OrderName);

internal sealed record ExpenseRequestDetailEnvelope(ExpenseRequestRow? Request, List<ExpenseApprovalRow> Approvals, ExpenseRequestPermissions Permissions)
{
    public InventoryManagement.InventoryExpenseDetails? Details { get; init; }
}

/// <summary>
/// The attributes fix the JSON names, whatever naming policy the serializer uses.
/// </summary>
internal sealed record ExpenseCustomerOption(
    [property: JsonPropertyName("id")] long Id,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("contactName")] string ContactName,
    [property: JsonPropertyName("contact")] string Contact,
    [property: JsonPropertyName("managerName")] string ManagerName);
