/*
 * Declares immutable records with value equality that carry archive data: categories,
 * ticket-to-category mappings, field definitions, permissions, import progress and a sync job
 * identifier.
 */
using System;
using System.Collections.Generic;

namespace IntegratedManagement.Client;

/// <summary>
/// RemindMonths is 1 when a caller omits it.
/// </summary>
internal sealed record ArchiveCategory(long Id, string Name, long ParentId, int RemindMonths = 1);

/// <summary>
/// ArchiveCategoryId is nullable, so a mapping can exist without a category.
/// </summary>
internal sealed record ArchiveTicketMapping(long TicketTypeId, string TicketTypeName, string SubjectName, long? ArchiveCategoryId);

internal sealed record ArchiveFieldDefinition(string Key, string Label, string Kind, string SourceKey, string ValueType, int SortOrder)
{
    /// <summary>
    /// Defaults to true and can be changed only in an object initializer or a with-expression,
    /// because it sits outside the positional parameters.
    /// </summary>
    public bool ShowInList { get; init; } = true;
}

internal sealed record ArchiveTicketFieldOption(string SourceKey, string Label, string ValueType);

internal sealed record ArchivePermissions(bool CanEdit, bool CanDelete);

internal sealed record ArchiveImportStatus(string State, int Processed, int Imported, int Skipped, int Failed, string Message, List<string> Errors);

internal sealed record ArchiveTrademarkSyncJob(Guid Id);
