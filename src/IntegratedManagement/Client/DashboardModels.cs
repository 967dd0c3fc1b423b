/*
 * Records that carry dashboard data to the client: an overview with counts, four metrics, a trend
 * series, and lists of to-do and activity items, plus a smaller notifications record that pairs a
 * pending count with to-dos. Metrics and lists start as empty instances rather than null.
 * DashboardItem is mutable only through IsRead.
 */
using System.Collections.Generic;

namespace IntegratedManagement.Client;

internal sealed record DashboardOverview
{
    public string PeriodType { get; init; } = "month";
    public string Period { get; init; } = string.Empty;
    public string PeriodLabel { get; init; } = string.Empty;
    public string ComparisonLabel { get; init; } = string.Empty;
    public long CustomerCount { get; init; }
    public long OrderCount { get; init; }
    public long PendingCount { get; init; }
    public DashboardMetric Revenue { get; init; } = new();
    public DashboardMetric NewCustomers { get; init; } = new();
    public DashboardMetric Orders { get; init; } = new();
    public DashboardMetric OrderCompletionRate { get; init; } = new();
    public List<DashboardPoint> Trend { get; init; } = new();
    public List<DashboardItem> Todos { get; init; } = new();
    public List<DashboardItem> Activities { get; init; } = new();
}

internal sealed record DashboardNotifications(long PendingCount, List<DashboardItem> Todos);

internal sealed record DashboardMetric(decimal Value, decimal Trend)
{
    /// <summary>
    /// Gives zero value and zero trend; the overview's metric properties use this as their default.
    /// </summary>
    public DashboardMetric() : this(0m, 0m)
    {
    }
}

internal sealed record DashboardPoint(string Label, decimal Revenue, long Customers, long Orders, decimal CompletionRate);

internal sealed record DashboardItem(
    string Id,
    string Type,
    string Title,
    string Description,
    string Status,
    string Owner,
    string Time,
    bool IsRead = false,
    string Route = "")
{
    /// <summary>Settable, so an item read on the page shows as read without a reload.</summary>
    public bool IsRead { get; set; } = IsRead;

    /// <summary>
    /// Unread items get a "* " prefix, so an unread item titled "Invoice" renders as "* Invoice |
    /// …", and read items start with the title.
    /// </summary>
    public override string ToString() =>
        $"{(IsRead ? string.Empty : "* ")}{Title} | {Description} | {Owner} | {Time}";
}
