/*
 * Wraps the server's client, report and role endpoints in typed async calls that share one HTTP
 * client and one JSON options instance. Each method builds a relative URL from constants in Txt,
 * sends a GET and passes the response to EnsureAsync before reading the body. The body is then
 * read as an envelope and its Data is returned. When the envelope or its Data is missing,
 * list-style calls return an empty object or list, while the report configuration call throws.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using IntegratedManagement.Shared;

namespace IntegratedManagement.Client;

internal sealed partial class ClientApi : IDisposable
{
    /// <summary>
    /// Page and limit are always sent. Each filter is added only when it has a value, and the parts
    /// are joined with '&amp;' after the receivables route.
    /// </summary>
    public async Task<ReceivablePage> ListReceivablesAsync(int page, int limit, string? keyword = null, string? customerName = null, string? businessType = null, long? responsibleUserId = null, long? agentUserId = null, string? status = null, bool overdueOnly = false, bool normalOnly = false, string? startDate = null, string? endDate = null, string? sortType = null, CancellationToken token = default)
    {
        var query = new List<string> { $"{Txt.Page}{page}", $"{Txt.Limit}{limit}" };
        // Null or whitespace values are skipped, and others are trimmed and URL-escaped. So a
        // keyword of "  a b " is sent as the key constant followed by "a%20b".
        void Add(string key, string? value)
        {
            if (!string.IsNullOrWhiteSpace(value)) query.Add($"{key}{Uri.EscapeDataString(value.Trim())}");
        }
        Add(Txt.Keyword, keyword);
        Add(Txt.CustomerName, customerName);
        Add(Txt.BusinessType, businessType);
        // Null, zero or negative ids are left out, so 0 can't be used to filter.
        if (responsibleUserId is > 0) Add(Txt.ResponsibleUserId, responsibleUserId.Value.ToString());
        if (agentUserId is > 0) Add(Txt.AgentUserId, agentUserId.Value.ToString());
        Add(Txt.Status, status);
        // These flags send Txt.One only when true; false sends nothing rather than a zero.
        if (overdueOnly) Add(Txt.OverdueOnly, Txt.One);
        if (normalOnly) Add(Txt.NormalOnly, Txt.One);
        Add(Txt.StartDate, startDate);
        Add(Txt.EndDate, endDate);
        Add(Txt.SortType, sortType);

        using var hrm = await _http.GetAsync(Txt.ApiClientReceivables + string.Join('&', query), token);
        await EnsureAsync(hrm, token);
        // A null body or null Data gives a new empty page, so callers never get null.
        return (await hrm.Content.ReadFromJsonAsync<DataEnvelope<ReceivablePage>>(_json, token))?.Data ?? new();
    }

    public async Task<ReceivedDocumentResult> ListReceivedDocumentsAsync(string category, string sort, int page, int limit, string? applicant = null, string? number = null, string? startDate = null, string? endDate = null, long? documentId = null, long? archiveId = null, string? officialDocumentId = null, CancellationToken token = default)
    {
        // Category and sort are always escaped but not trimmed. Applicant and number are trimmed,
        // while dates and officialDocumentId are escaped untrimmed.
        var query = new List<string> { Txt.Category + Uri.EscapeDataString(category), Txt.Sort + Uri.EscapeDataString(sort), $"{Txt.Page}{page}", $"{Txt.Limit}{limit}" };
        if (!string.IsNullOrWhiteSpace(applicant)) query.Add(Txt.Applicant + Uri.EscapeDataString(applicant.Trim()));
        if (!string.IsNullOrWhiteSpace(number)) query.Add(Txt.Number + Uri.EscapeDataString(number.Trim()));
        if (!string.IsNullOrWhiteSpace(startDate)) query.Add(Txt.StartDate + Uri.EscapeDataString(startDate));
        if (!string.IsNullOrWhiteSpace(endDate)) query.Add(Txt.EndDate + Uri.EscapeDataString(endDate));
        if (documentId is > 0) query.Add($"{Txt.DocumentId}{documentId.Value}");
        if (archiveId is > 0) query.Add($"{Txt.ArchiveId}{archiveId.Value}");
        if (!string.IsNullOrWhiteSpace(officialDocumentId)) query.Add(Txt.OfficialDocumentId + Uri.EscapeDataString(officialDocumentId));
        using var hrm = await _http.GetAsync(Txt.ApiClientReceivedDocuments + string.Join('&', query), token);
        await EnsureAsync(hrm, token);
        return (await hrm.Content.ReadFromJsonAsync<DataEnvelope<ReceivedDocumentResult>>(_json, token))?.Data ?? new();
    }

    public async Task<ReportConfiguration> GetReportConfigurationAsync(CancellationToken token = default)
    {
        using var hrm = await _http.GetAsync(Txt.ApiReportConfiguration, token);
        await EnsureAsync(hrm, token);
        // Unlike the list calls, a missing configuration is an error and throws Txt.EmptyResponse.
        return (await hrm.Content.ReadFromJsonAsync<DataEnvelope<ReportConfiguration>>(_json, token))?.Data ?? throw new InvalidOperationException(Txt.EmptyResponse);
    }

    public async Task<IReadOnlyList<RoleMenuNode>> ListRoleMenusAsync(CancellationToken token = default)
    {
        using var hrm = await _http.GetAsync(Txt.ApiRoleMenus, token);
        await EnsureAsync(hrm, token);
        return (await hrm.Content.ReadFromJsonAsync<RoleMenuEnvelope>(_json, token))?.Data ?? new List<RoleMenuNode>();
    }

    public async Task<RolePermissions> GetRolePermissionsAsync(long id, CancellationToken token = default)
    {
        // The numeric id sits between the route constant and the permissions suffix.
        using var hrm = await _http.GetAsync($"{Txt.ApiRolePermissions}{id}{Txt.Permissions}", token);
        await EnsureAsync(hrm, token);
        // With no data, a placeholder built from Txt.AssignPermissions, Txt.Empty, an empty id
        // list and an empty map is returned.
        return (await hrm.Content.ReadFromJsonAsync<RolePermissionsEnvelope>(_json, token))?.Data ?? new(Txt.AssignPermissions, Txt.Empty, new List<long>(), new Dictionary<string, List<string>>());
    }
}
