/*
 * Immutable records carry archive input data and the customer, order and manager choices offered
 * for it; the last six ArchiveInput fields default to null, and each option record overrides
 * ToString to give its text form.
 */
using System.Collections.Generic;
using System.Linq;

namespace IntegratedManagement.Client;
#pragma warning disable CS8632
internal sealed record ArchiveInput(
string Name,
string CustomerName,
long? CategoryId,
string Category,
string Number,
string Type,
string Status,
string CreateDate,
string ServiceEndTime,
long? ManagerId,
string Salesman,
string Remarks,
decimal? ActualPrice,
decimal? CostPrice,
long? OrderId,
Dictionary<string, string> ExtensionData = null,
long? CustomerId = null,
string ArchiveNumber = null,
string ContactPerson = null,
string TrademarkImageBase64 = null,
IReadOnlyList<ArchiveImageInput> Images = null);

internal sealed record ArchiveImageInput(string Source, string UploadBase64);

internal sealed record ArchiveCustomerOption(long Id, string Name)
{
    public override string? ToString() => Name;
}

internal sealed record ArchiveOrderOption(long Id, string? Name, string? SubjectName, string? OrderDate, string Status)
{
    /// <summary>
    /// Blank or whitespace parts are dropped before joining, so Name "A", empty SubjectName and
    /// OrderDate "B" give "A - B", and all-blank parts give an empty string.
    /// </summary>
    public override string ToString() => string.Join(" - ", new[] { Name, SubjectName, OrderDate }.Where(x => !string.IsNullOrWhiteSpace(x)));
}

internal sealed record ArchiveManagerOption(long Id, string? Name)
{
    public override string? ToString() => Name;
}
#pragma warning restore CS8632
