/*
 * Fetches expense requests, finance subjects and accounts, archive service follow-ups, expiry
 * services and a yearly ledger report over HTTP for the client. Every method follows the same
 * sequence: build a URL, send a GET through the shared _http client, pass the response to
 * EnsureSuccessAsync, then read a DataEnvelope using the shared _json options. If the body or its
 * Data is null, each method returns a new empty result instead. Queries build their filter lists
 * by adding only the parameters that carry a meaningful value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace IntegratedManagement.Client;

sealed partial class ClientApi : IDisposable
{
    public async Task<ExpenseRequestPage> GetExpenseRequestsAsync(
        int page,
        int limit,
        string? keyword,
        string? applicant,
        string? customer,
        string? status,
        long? subjectId,
        string? startDate,
        string? endDate,
        CancellationToken token)
    {
        // Keyword, applicant and customer are always sent, even when null; null becomes an escaped
        // ClientLiterals.Empty, so the server always receives these three keys.
        var query = new List<string>
        {
            $"{ClientLiterals.Page}={page}",
            $"{ClientLiterals.Limit}={limit}",
            $"{ClientLiterals.Keyword}={Uri.EscapeDataString(keyword ?? ClientLiterals.Empty)}",
            $"{ClientLiterals.Applicant}={Uri.EscapeDataString(applicant ?? ClientLiterals.Empty)}",
            $"{ClientLiterals.Customer}={Uri.EscapeDataString(customer ?? ClientLiterals.Empty)}"
        };
        // A blank status or ClientLiterals.All is left out of the query, so "all" means no status
        // filter rather than a literal match.
        if (!string.IsNullOrWhiteSpace(status) && status != ClientLiterals.All) query.Add($"{ClientLiterals.Status}={Uri.EscapeDataString(status)}");
        // Only a positive subjectId is sent; null, zero or a negative value means no subject
        // filter.
        if (subjectId.HasValue && subjectId.Value > 0) query.Add($"{ClientLiterals.SubjectId}={subjectId}");
        if (!string.IsNullOrWhiteSpace(startDate)) query.Add($"{ClientLiterals.StartDate}={Uri.EscapeDataString(startDate)}");
        if (!string.IsNullOrWhiteSpace(endDate)) query.Add($"{ClientLiterals.EndDate}={Uri.EscapeDataString(endDate)}");
        using var response = await _http.GetAsync($"{ClientLiterals.ExpenseRequests.Url}?{string.Join('&', query)}", token);
        await EnsureSuccessAsync(response, token);
        var data = (await response.Content.ReadFromJsonAsync<DataEnvelope<ExpenseRequestPage>>(_json, token))?.Data ?? new ExpenseRequestPage();
        // The summary total wins when present: Summary.TotalAmount 120 with a top-level
        // TotalAmount of 0 returns 120. Without a Summary, the top-level value is kept. The `with`
        // expression returns a modified copy and leaves data unchanged.
        return data with { TotalAmount = data.Summary?.TotalAmount ?? data.TotalAmount };
    }

    /// <summary>
    /// Returns an empty list rather than null when the envelope or its Data is missing, so callers
    /// can enumerate the result directly.
    /// </summary>
    public async Task<IReadOnlyList<FinanceSubjectRow>> GetExpenseSubjectsAsync(CancellationToken token)
    {
        using var response = await _http.GetAsync(ClientLiterals.FinanceSubjects.ExpenseUrl, token);
        await EnsureSuccessAsync(response, token);
        return (await response.Content.ReadFromJsonAsync<DataEnvelope<List<FinanceSubjectRow>>>(_json, token))?.Data ?? new List<FinanceSubjectRow>();
    }

    public async Task<IReadOnlyList<FinanceAccountRow>> GetFinanceAccountsAsync(CancellationToken token)
    {
        using var response = await _http.GetAsync(ClientLiterals.FinanceAccounts.Url, token);
        await EnsureSuccessAsync(response, token);
        return (await response.Content.ReadFromJsonAsync<DataEnvelope<List<FinanceAccountRow>>>(_json, token))?.Data ?? new List<FinanceAccountRow>();
    }

    public async Task<IReadOnlyList<ExpiryServiceFollow>> GetArchiveServiceFollowsAsync(long archiveId, CancellationToken token)
    {
        // The archive id is inserted into the path between a fixed prefix and suffix, not passed
        // as a query parameter.
        using var response = await _http.GetAsync($"{ClientLiterals.ArchiveServiceFollows.Prefix}{archiveId}{ClientLiterals.ArchiveServiceFollows.Suffix}", token);
        await EnsureSuccessAsync(response, token);
        return (await response.Content.ReadFromJsonAsync<DataEnvelope<List<ExpiryServiceFollow>>>(_json, token))?.Data ?? new List<ExpiryServiceFollow>();
    }

    public async Task<ExpiryServiceResult> GetExpiryServicesAsync(string type, string scope, string stat, int page, int limit, string? keyword, string? status, string? startDate, string? endDate, long? managerId, CancellationToken token)
    {
        // Type, scope and stat are always sent and must not be null, because they are escaped
        // without a fallback. Note that stat goes out under the Action key.
        var query = new List<string> { $"{ClientLiterals.Type}={Uri.EscapeDataString(type)}", $"{ClientLiterals.Scope}={Uri.EscapeDataString(scope)}", $"{ClientLiterals.Action}={Uri.EscapeDataString(stat)}", $"{ClientLiterals.Page}={page}", $"{ClientLiterals.Limit}={limit}" };
        if (!string.IsNullOrWhiteSpace(keyword)) query.Add($"{ClientLiterals.Keyword}={Uri.EscapeDataString(keyword)}");
        if (!string.IsNullOrWhiteSpace(status)) query.Add($"{ClientLiterals.Status}={Uri.EscapeDataString(status)}");
        // The date filters use the From and To keys here, unlike the StartDate and EndDate keys
        // used for expense requests.
        if (!string.IsNullOrWhiteSpace(startDate)) query.Add($"{ClientLiterals.From}={Uri.EscapeDataString(startDate)}");
        if (!string.IsNullOrWhiteSpace(endDate)) query.Add($"{ClientLiterals.To}={Uri.EscapeDataString(endDate)}");
        // Only a positive managerId is sent; zero or below means no manager filter.
        if (managerId.HasValue && managerId.Value > 0) query.Add($"{ClientLiterals.ManagerId}={managerId.Value}");
        using var response = await _http.GetAsync($"{ClientLiterals.ServiceRequestsExpiry.Url}?{string.Join('&', query)}", token);
        await EnsureSuccessAsync(response, token);
        return (await response.Content.ReadFromJsonAsync<DataEnvelope<ExpiryServiceResult>>(_json, token))?.Data ?? new ExpiryServiceResult();
    }

    public async Task<FinanceReports.LedgerReport> GetLedgerReportAsync(int year, CancellationToken token)
    {
        // The year is sent as given, with no range check.
        using var response = await _http.GetAsync($"{ClientLiterals.FinanceReportLedger}?{ClientLiterals.Year}={year}", token);
        await EnsureSuccessAsync(response, token);
        return (await response.Content.ReadFromJsonAsync<DataEnvelope<FinanceReports.LedgerReport>>(_json, token))?.Data ?? new FinanceReports.LedgerReport();
    }
}
