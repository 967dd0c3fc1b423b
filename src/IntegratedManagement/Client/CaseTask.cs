/*
 * Immutable records carry case task data on the client: one full task, one page of tasks with its
 * total count, and a set of editable values in which every field may be left null.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace IntegratedManagement.Client;

/// <summary>
/// CategoryId may be null while Id always has a value.
/// </summary>
internal sealed record CaseTask(
    long Id,
    long? CategoryId,
    string CategoryName,
    string Title,
    string CompanyName,
    string CompanyAddress,
    string TrademarkName,
    string TrademarkRegistrationNo,
    string OfficialDocumentName,
    string OfficialDocumentUrl,
    string OfficialDocumentText,
    string EvidenceGroups,
    string NetworkResults,
    string SelectedNetworkResults,
    string DirectionAnalysis,
    string GeneratedContent,
    string ReportContent,
    string Status,
    int LearnedCount,
    string UpdatedAt);

internal sealed record CaseTaskPage(List<CaseTask> List, long Total, int Page, int Limit)
{
    /// <summary>
    /// Yields an empty first page with a limit of 20 and a non-null List.
    /// </summary>
    public CaseTaskPage() : this(new List<CaseTask>(), 0, 1, 20)
    {
    }
}

/// <summary>
/// All fields are nullable, so an input can carry only some values.
/// </summary>
internal sealed record CaseTaskInput(
    long? CategoryId,
    string? Title,
    string? CompanyName,
    string? CompanyAddress,
    string? TrademarkName,
    string? TrademarkRegistrationNo,
    string? DirectionAnalysis,
    string? GeneratedContent,
    string? ReportContent,
    string? SelectedNetworkResults);
