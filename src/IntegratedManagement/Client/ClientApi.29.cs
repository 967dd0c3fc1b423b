/*
 * Wraps read-only GET endpoints of the portal's v2 API. Each method builds a relative path and
 * query string, sends it through the shared _http client, and hands the response to A before
 * reading the body as JSON with the shared _json options. Where the endpoint returns an envelope,
 * its data is unwrapped, and a null body or null data becomes an empty list or a new default
 * object rather than null.
 */
using System.Net.Http.Json;

namespace IntegratedManagement.Client;

/// <summary>Typed client for management portal API.</summary>
internal sealed partial class ClientApi : IDisposable
{
    // — read —

    public async Task<IReadOnlyList<ManagedMenuNode>> GetMenu(CancellationToken token = default)
    {
        using var r = await _http.GetAsync("api/v2/menu", token);
        await A(r, token);
        var env = await r.Content.ReadFromJsonAsync<ManagedMenuEnvelope>(_json, token);
        // A null envelope or null Data both yield an empty list.
        return env?.Data ?? new List<ManagedMenuNode>();
    }

    public async Task<RoleListResponse> ListRoles(int page, int limit, string? keyword, CancellationToken token = default)
    {
        // Page and limit are always sent; the keyword is trimmed and escaped, and added only when
        // not blank.
        var q = new List<string> { $"page={page}", $"limit={limit}" };
        if (!string.IsNullOrWhiteSpace(keyword))
        {
            q.Add($"keyword={Uri.EscapeDataString(keyword.Trim())}");
        }

        using var r = await _http.GetAsync($"api/v2/get_role?{string.Join('&', q)}", token);
        await A(r, token);
        // This body is read as the response type directly, with no envelope.
        return await r.Content.ReadFromJsonAsync<RoleListResponse>(_json, token) ?? new RoleListResponse();
    }

    public async Task<UserListResponse> ListUsers(int page, int limit, string? keyword, long? departmentId, CancellationToken token = default)
    {
        var q = new List<string> { $"page={page}", $"limit={limit}" };
        if (!string.IsNullOrWhiteSpace(keyword))
        {
            q.Add($"keyword={Uri.EscapeDataString(keyword.Trim())}");
        }

        if (departmentId.HasValue)
        {
            // The id is numeric, so it needs no escaping; for example 7 gives departmentId=7.
            q.Add($"departmentId={departmentId}");
        }

        using var r = await _http.GetAsync($"api/v2/get_user?{string.Join('&', q)}", token);
        await A(r, token);
        return await r.Content.ReadFromJsonAsync<UserListResponse>(_json, token) ?? new UserListResponse();
    }

    // — invoice tasks —

    public async Task<IReadOnlyList<ManagedExpenseOrder>> ListMyExpenseOrders(string? keyword, CancellationToken token = default)
    {
        // The keyword is always sent: null becomes an empty value, and it is escaped but not
        // trimmed, so "a b" gives keyword=a%20b.
        using var r = await _http.GetAsync(
            $"api/v2/get_expense_tasks?keyword={Uri.EscapeDataString(keyword ?? "")}",
            token);
        await A(r, token);
        var env = await r.Content.ReadFromJsonAsync<DataEnvelope<ManagedExpenseOrdersEnvelope>>(_json, token);
        // The list sits two levels deep, under Data and then List; a null at either level gives an
        // empty list.
        return env?.Data?.List ?? new List<ManagedExpenseOrder>();
    }

    public async Task<ManagedExpensePage> PageManagedExpense(
        int page,
        int limit,
        string? type,
        string? startDate,
        string? endDate,
        CancellationToken token = default)
    {
        var q = new List<string>();
        q.Add($"page={page}");
        q.Add($"limit={limit}");
        AppendOptionalQuery("type", type);
        AppendOptionalQuery("startDate", startDate);
        AppendOptionalQuery("endDate", endDate);
        using var r = await _http.GetAsync($"api/v2/get_expense_tasks_all?{string.Join('&', q)}", token);
        await A(r, token);
        var env = await r.Content.ReadFromJsonAsync<DataEnvelope<ManagedExpensePage>>(_json, token);
        return env?.Data ?? new ManagedExpensePage();

        // This local function adds to the q list it captures, so its calls above add to the query
        // before the join. For example, "  x " gives type=x, and a blank value is skipped.
        void AppendOptionalQuery(string key, string? value)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                q.Add($"{key}={Uri.EscapeDataString(value.Trim())}");
            }
        }
    }

    public async Task<ManagedExpense> GetExpenseDetail(long id, CancellationToken token = default)
    {
        using var r = await _http.GetAsync($"api/v2/get_expense_tasks/{id}", token);
        await A(r, token);
        var env = await r.Content.ReadFromJsonAsync<DataEnvelope<ManagedExpense>>(_json, token);
        return env?.Data ?? new ManagedExpense();
    }

    public async Task<InvoiceTaskPage> PageTasks(int page, int limit, string? status, string? keyword, CancellationToken token = default)
    {
        // Status and keyword are escaped but not trimmed here; page 1, limit 20 and status "open"
        // give page=1&limit=20&filterStatus=open.
        var q = $"page={page}&limit={limit}" +
                (string.IsNullOrWhiteSpace(status) ? string.Empty : $"&filterStatus={Uri.EscapeDataString(status)}") +
                (string.IsNullOrWhiteSpace(keyword) ? string.Empty : $"&filterKeyword={Uri.EscapeDataString(keyword)}");

        using var r = await _http.GetAsync($"api/v2/get_expense_list?{q}", token);
        await A(r, token);
        return (await r.Content.ReadFromJsonAsync<DataEnvelope<InvoiceTaskPage>>(_json, token))?.Data ?? new InvoiceTaskPage();
    }
}
