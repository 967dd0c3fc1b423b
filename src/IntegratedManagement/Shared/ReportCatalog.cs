/*
 * Report category shapes: stored definitions with ordered fields and linked ticket type ids, plus
 * the input used to create or change one.
 */
using System.Collections.Generic;

namespace IntegratedManagement.Shared;

public sealed record ReportFieldDefinition(
    string Key,
    string Label,
    string ValueType,
    string? SourceKey = null,
    bool Required = false,
    bool ShowInList = true);

public sealed record ReportCategoryDefinition(
    long Id,
    string Code,
    string Name,
    int SortOrder,
    IReadOnlyList<ReportFieldDefinition> Fields,
    IReadOnlyList<long> TicketTypeIds);

/// <summary>
/// Unlike a stored definition, this carries no Id or Code.
/// </summary>
public sealed record ReportCategoryInput(
    string Name,
    IReadOnlyList<ReportFieldDefinition> Fields,
    IReadOnlyList<long> TicketTypeIds,
    int SortOrder = 0);
