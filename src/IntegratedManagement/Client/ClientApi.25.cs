/*
 * Issues GET requests to the client API for dashboard, personnel and CRM customer data through the
 * shared `_http` client. Each method checks the status with `EnsureSuccessAsync` before reading
 * the body with the shared `_json` options. Fallbacks differ when the body or its `Data` is
 * missing: most methods return an empty object or list, notifications throw, and customer detail
 * returns null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;

namespace IntegratedManagement.Client;

internal sealed partial class ClientApi : IDisposable
{
    public async Task<DashboardOverview> GetDashboardOverviewAsync(string periodType, string period, CancellationToken token)
    {
        // Both values are escaped before joining. `Uri.EscapeDataString` throws on a null
        // argument, so callers must pass non-null strings.
        var url = "api/client/dashboard/overview?period_type=" + Uri.EscapeDataString(periodType) + "&period=" + Uri.EscapeDataString(period);
        using var response = await _http.GetAsync(url, token);
        await EnsureSuccessAsync(response, token);
        var envelope = await response.Content.ReadFromJsonAsync<DashboardEnvelope>(_json, token);
        // A missing body or missing `Data` yields a blank overview instead of an error.
        return envelope?.Data ?? new DashboardOverview();
    }

    public async Task<DashboardNotifications> GetDashboardNotificationsAsync(CancellationToken token)
    {
        using var response = await _http.GetAsync("api/client/dashboard/notifications", token);
        await EnsureSuccessAsync(response, token);
        var envelope = await response.Content.ReadFromJsonAsync<DataEnvelope<DashboardNotifications>>(_json, token);
        // Unlike its neighbours, this method throws `InvalidDataException` when data is missing,
        // so callers never get an empty result that looks like success.
        return envelope?.Data ?? throw new InvalidDataException("通知数据为空");
    }

    public async Task<IReadOnlyList<DepartmentItem>> GetDepartmentsAsync(CancellationToken token)
    {
        using var response = await _http.GetAsync("api/client/personnel/departments", token);
        await EnsureSuccessAsync(response, token);
        var envelope = await response.Content.ReadFromJsonAsync<DepartmentEnvelope>(_json, token);
        return envelope?.Data ?? new List<DepartmentItem>();
    }

    public async Task<CustomerListResponse> ListCustomersAsync(
        int page, int pageSize, string? keyword, string? level,
        bool? bookkeepingOnly, string? taxLevel,
        string? startDate, string? endDate,
        long? managerId, long? industryId, long? accountantId,
        bool? newThisMonth, bool? deal, bool? active, bool? inactive,
        CancellationToken token)
    {
        // Paging values are always sent and are not range-checked here, so the query string is
        // never empty.
        var qs = new List<string> { $"page={page}", $"page_size={pageSize}" };
        // Blank or whitespace-only filters are skipped. Only the keyword is trimmed; the other
        // strings are sent as given.
        if (!string.IsNullOrWhiteSpace(keyword))   qs.Add("keyword="       + Uri.EscapeDataString(keyword.Trim()));
        if (!string.IsNullOrWhiteSpace(level))     qs.Add("level="         + Uri.EscapeDataString(level));
        // `bool.ToString` yields "True" or "False", so it is lowercased. An explicit false is sent
        // here, unlike the true-only flags below.
        if (bookkeepingOnly.HasValue)              qs.Add("bookkeeping_only=" + bookkeepingOnly.Value.ToString().ToLowerInvariant());
        if (!string.IsNullOrWhiteSpace(taxLevel))  qs.Add("tax_level="     + Uri.EscapeDataString(taxLevel));
        if (!string.IsNullOrWhiteSpace(startDate)) qs.Add("start_date="    + Uri.EscapeDataString(startDate));
        if (!string.IsNullOrWhiteSpace(endDate))   qs.Add("end_date="      + Uri.EscapeDataString(endDate));
        // Ids of zero or less are treated as no filter; for example, `managerId` 0 adds nothing.
        if (managerId.HasValue    && managerId    > 0) qs.Add($"manager_id={managerId}");
        if (industryId.HasValue   && industryId   > 0) qs.Add($"industry_id={industryId}");
        if (accountantId.HasValue && accountantId > 0) qs.Add($"accountant_id={accountantId}");
        // These flags are added only when true, so false and null both leave the filter off.
        if (newThisMonth == true) qs.Add("new_this_month=true");
        if (deal   == true)       qs.Add("deal=true");
        if (active == true)       qs.Add("active=true");
        if (inactive == true)     qs.Add("inactive=true");
        // For example, page 1, pageSize 20 and keyword " abc " produce
        // "?page=1&page_size=20&keyword=abc".
        using var response = await _http.GetAsync("api/client/crm/sub-companies/customers?" + string.Join('&', qs), token);
        await EnsureSuccessAsync(response, token);
        // This response is read as the list type itself rather than through a data envelope.
        return await response.Content.ReadFromJsonAsync<CustomerListResponse>(_json, token) ?? new CustomerListResponse();
    }

    public async Task<IReadOnlyList<CustomerManagerOption>> GetCustomerManagerOptionsAsync(CancellationToken token)
    {
        using var response = await _http.GetAsync("api/client/crm/sub-companies/manager-options", token);
        await EnsureSuccessAsync(response, token);
        var envelope = await response.Content.ReadFromJsonAsync<DataEnvelope<List<CustomerManagerOption>>>(_json, token);
        return envelope?.Data ?? new List<CustomerManagerOption>();
    }

    public async Task<CustomerStatisticsResult> GetCustomerStatisticsAsync(CancellationToken token)
    {
        using var response = await _http.GetAsync("api/client/crm/sub-companies/statistics", token);
        await EnsureSuccessAsync(response, token);
        var envelope = await response.Content.ReadFromJsonAsync<DataEnvelope<CustomerStatisticsResult>>(_json, token);
        return envelope?.Data ?? new CustomerStatisticsResult();
    }

    public async Task<CustomerDetailStats?> GetCustomerDetailAsync(long id, CancellationToken token)
    {
        // The id goes straight into the path without a range check.
        using var response = await _http.GetAsync($"api/client/crm/sub-companies/stats/{id}", token);
        await EnsureSuccessAsync(response, token);
        var envelope = await response.Content.ReadFromJsonAsync<DataEnvelope<CustomerDetailStats>>(_json, token);
        // Null is passed through when there is no data, so callers must handle a missing customer.
        return envelope?.Data;
    }
}
