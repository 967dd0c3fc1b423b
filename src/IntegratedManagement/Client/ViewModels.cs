using System.IO.Compression;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Xml.Serialization;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
namespace IntegratedManagement.Client;
// ── Grid Models ───────────────────────────────────────────────────────
// Record for ticket type items. Uses init-only properties.
internal sealed record TicketTypeItem(long Id, string Name, long SubjectId, long RoleId, int EstimatedDays, decimal CostPrice);
// Completion field for a ticket type. Defines the required state
// and dropdown options for the work order form.
internal sealed record TicketCompletionField(string Key, string Label, bool Required)
{
    /// <summary>
    /// Options starts as an empty list, so a field built without options has no choices rather than
    /// a null list.
    /// </summary>
    public List<string> Options { get; init; } = new();
}

// Full ticket type record for the admin grid. Adds denormalized
// subject/role names for display.
internal sealed record TicketTypeAdminRow(
    long Id,
    string Name,
    long SubjectId,
    long RoleId,
    int EstimatedDays,
    int DefaultDuration,
    decimal CostPrice,
    string SubjectName,
    string RoleName)
{
    /// <summary>
    /// Rows built without completion fields get an empty list, never null.
    /// </summary>
    public List<TicketCompletionField> CompletionFields { get; init; } = new();
}

// Paginated result container for ticket type admin grid.
// Provides total count and page metadata for the UI.
internal sealed record TicketTypeAdminResponse(
    List<TicketTypeAdminRow> List,
    long Total,
    int Page,
    int Limit)
{
    /// <summary>
    /// The parameterless constructor gives an empty first page: no rows, total 0, page 1 and a
    /// limit of 200, so callers can hold an empty page instead of null.
    /// </summary>
    public TicketTypeAdminResponse() : this(new List<TicketTypeAdminRow>(), 0, 1, 200) { }
}

// Lookup option for subject assignment in the finance panel.
internal sealed record FinanceSubjectOption(long Id, string Name);

// Lookup option for customer/company assignment in ticket creation.
internal sealed record TicketCustomerOption(long Id, string Name);
