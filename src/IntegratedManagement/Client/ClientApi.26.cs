/*
 * Wraps read-only HTTP GET calls on the shared _http client. Each method builds a request path
 * from baa.dvb pieces and its arguments, awaits EnsureSuccessAsync before touching the body, then
 * deserializes with the shared _json options. The list methods unwrap an envelope's Data and
 * return an empty list when the body or Data is null, so callers never get null from them.
 */
using System.Net.Http.Json;

namespace IntegratedManagement.Client;

internal sealed partial class ClientApi : IDisposable
{
    /// <summary>客户自动补全。</summary>
    public async Task<IReadOnlyList<ExpenseCustomerOption>> GetExpenseCustomerSuggestionsAsync(
        string keyword, CancellationToken token)
    {
        // A null keyword falls back to baa.dvb.fH() before Uri.EscapeDataString runs, so
        // characters such as spaces or '&' are percent-encoded and stay inside the query value.
        using var msg = await _http.GetAsync(baa.dvb.aPx() + Uri.EscapeDataString(keyword ?? baa.dvb.fH()), token);
        await EnsureSuccessAsync(msg, token);
        var env = await msg.Content.ReadFromJsonAsync<DataEnvelope<List<ExpenseCustomerOption>>>(_json, token);
        return env?.Data ?? new List<ExpenseCustomerOption>();
    }

    /// <summary>订单下拉（按客户 <b>customerId</b>）。</summary>
    public async Task<IReadOnlyList<ExpenseOrderOption>> GetExpenseOrderSuggestionsAsync(
        long customerId, string keyword, CancellationToken token)
    {
        // customerId is formatted as plain digits between two path pieces; the keyword gets the
        // same null fallback and escaping as the customer lookup.
        using var msg = await _http.GetAsync(
            $"{baa.dvb.aPY()}{customerId}{baa.dvb.gq()}{Uri.EscapeDataString(keyword ?? baa.dvb.fH())}", token);
        await EnsureSuccessAsync(msg, token);
        var env = await msg.Content.ReadFromJsonAsync<DataEnvelope<List<ExpenseOrderOption>>>(_json, token);
        return env?.Data ?? new List<ExpenseOrderOption>();
    }

    /// <summary>财务账号下拉。</summary>
    public async Task<IReadOnlyList<FinanceAccountRow>> GetFinanceAccountChoicesAsync(CancellationToken token)
    {
        using var msg = await _http.GetAsync(baa.dvb.aPy(), token);
        await EnsureSuccessAsync(msg, token);
        var env = await msg.Content.ReadFromJsonAsync<DataEnvelope<List<FinanceAccountRow>>>(_json, token);
        return env?.Data ?? new List<FinanceAccountRow>();
    }

    /// <summary>ER 单据详情。</summary>
    public async Task<ExpenseRequestDetailEnvelope?> GetExpenseRequestDetailAsync(
        long id, CancellationToken token)
    {
        using var msg = await _http.GetAsync($"{baa.dvb.aPZ()}{id}", token);
        await EnsureSuccessAsync(msg, token);
        var env = await msg.Content.ReadFromJsonAsync<DataEnvelope<ExpenseRequestDetailEnvelope>>(_json, token);
        // Unlike the list methods, this returns null when the body or its Data is null, so callers
        // must check.
        return env?.Data;
    }

    public async Task<IReadOnlyList<DepartmentItem>> GetDistributorDepartmentsAsync(CancellationToken token)
    {
        using var msg = await _http.GetAsync(baa.dvb.aPV(), token);
        await EnsureSuccessAsync(msg, token);
        // Reads a DepartmentEnvelope instead of DataEnvelope, with the same empty-list fallback.
        var env = await msg.Content.ReadFromJsonAsync<DepartmentEnvelope>(_json, token);
        return env?.Data ?? new List<DepartmentItem>();
    }

    public async Task<byte[]> GetApiMediaBytesAsync(string path, CancellationToken token)
    {
        // The prefix check is ordinal and case-sensitive; a failing path throws before any request
        // is sent, and a null path throws NullReferenceException here.
        if (!path.StartsWith(baa.dvb.aPv(), StringComparison.Ordinal))
            throw new InvalidDataException(baa.dvb.aPW());
        using var msg = await _http.GetAsync(baa.dvb.aPw() + path, token);
        await EnsureSuccessAsync(msg, token);
        // Returns the raw body bytes with no JSON parsing.
        return await msg.Content.ReadAsByteArrayAsync(token);
    }

    public async Task<UserListResponse> GetUserDirectoryAsync(CancellationToken token)
    {
        using var msg = await _http.GetAsync(baa.dvb.aPX(), token);
        await EnsureSuccessAsync(msg, token);
        var env = await msg.Content.ReadFromJsonAsync<UserListResponse>(_json, token);
        // The whole body is the response type; a null result becomes a default-constructed
        // instance rather than null.
        return env ?? new UserListResponse();
    }
}
