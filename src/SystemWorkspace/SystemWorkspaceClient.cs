/*
 * Immutable records carry workspace data: a page of knowledge items with counts and option lists,
 * a single knowledge entry, an agent account with a localized status label, and a per-product
 * agent price.
 */
using System.Collections.Generic;
using System.Net.Http.Json;
using System.Text.Json;

namespace SystemWorkspace;

public sealed record KnowledgePage(
    List<KnowledgeItem> Rows,
    long Total,
    long Shared,
    long Entries,
    long Chunks,
    List<WorkspaceOption> Departments,
    List<WorkspaceOption> Ranking);

public sealed record KnowledgeEntry(
    long Id,
    string Title,
    string Content,
    string? SourceUrl,
    string? Category,
    string? ParentCategory,
    string? SubCategory,
    string? Keywords,
    long? DepartmentId);

public sealed record AgentAccount(
    long Id,
    string Username,
    string Company,
    string Contact,
    string Phone,
    string Email,
    long? LevelId,
    long? OwnerId,
    bool Active,
    string LevelName = "",
    string OwnerName = "",
    string? Password = null)
{
    /// <summary>
    /// Recomputed from Active on every read, passing both the Chinese and English labels to
    /// LocalizationText.T.
    /// </summary>
    public string Status => Active
        ? LocalizationText.T("啟用", "Active")
        : LocalizationText.T("停用", "Inactive");
}

public sealed record AgentPrice(
    long ProductId,
    string ProductName,
    string Category,
    string Type,
    decimal Price);
