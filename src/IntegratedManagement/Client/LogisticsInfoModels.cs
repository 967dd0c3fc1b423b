namespace IntegratedManagement.Client;

/// <summary>An uploaded file as the server stores it: its name, its URL and its storage key.</summary>
internal sealed class UnifiedFileInfo
{
    public string Name { get; set; } = "";
    public string FileUrl { get; set; } = "";
    public string FileKey { get; set; } = "";
}

/// <summary>
/// The body of an expense request as the logistics-info routes take it: the fields of an
/// expense request row, with the attachments as their JSON text.
/// </summary>
internal sealed record UnifiedLogisticsRequest(decimal Amount, long SubjectId, string Purpose, string RequestDate, string Attachments,
    long? CustomerId, string CustomerName, long? OrderId, string OrderName)
{
    public static UnifiedLogisticsRequest FromExpenseInput(ExpenseRequestInput input) =>
        new(input.Amount, input.SubjectId, input.Purpose, input.RequestDate, input.AttachmentsJson,
            input.CustomerId, input.CustomerName, input.OrderId, input.OrderName);
}

/// <summary>The filters of a receivables list query.</summary>
internal sealed class ReceivableListRequest
{
    public int Page { get; set; }
    public int Limit { get; set; }
    public string? Keyword { get; set; }
    public string? CustomerName { get; set; }
    public string? BusinessType { get; set; }
    public long? ResponsibleUserId { get; set; }
    public long? AgentUserId { get; set; }
    public string? Status { get; set; }
    public bool OverdueOnly { get; set; }
    public bool NormalOnly { get; set; }
    public string? StartDate { get; set; }
    public string? EndDate { get; set; }
    public string? SortType { get; set; }
}
