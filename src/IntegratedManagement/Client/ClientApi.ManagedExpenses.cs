/*
 * Reads expense requests and managed expenses and creates a managed expense. Lists either go
 * through the owned list helper on the fallback route and map DynamicLooseValue rows, or use typed
 * reads against Effective paths with the filters posted as the list body. On both routes
 * GetManagedExpensesAsync defers to GetManagedExpensesLegacyAsync when the reported total is zero
 * and no filter was given. Create throws on failure; the reads return empty pages or null.
 */
namespace IntegratedManagement.Client;

internal sealed partial class ClientApi
{
    public async Task<ExpenseRequestPage> GetExpenseRequestsAsync(int page, int limit, string? status, string? keyword, string? applicant, string? customer, long? subjectId = null, string? startDate = null, string? endDate = null, CancellationToken token = default)
    {
        var d = InitializeReadDispatchDomain(_input.ServerUrl);
        int? firstAttemptTimeoutMs = await GetReadRequestTimeoutMsAsync(GetOwnedExpenseListPageSizeHint(limit)).ConfigureAwait(false);
        var body = new Dictionary<string, string?>();
        // The applicant filter is sent under the key applyUser.
        AddFilter(body, "status", status); AddFilter(body, "keyword", keyword); AddFilter(body, "applyUser", applicant); AddFilter(body, "customer", customer);
        // Limit is also added as a filter alongside the paging arguments.
        AddFilter(body, "subjectId", subjectId); AddFilter(body, "startDate", startDate); AddFilter(body, "endDate", endDate); AddFilter(body, "limit", limit);
        if (RequiresOwnedListFallback(d.ControllerBaseUrl, d.SharedDomain, d.OwnedDomain, "/flowFinance/legacy/expenseRequest/list", "/prod-api/expenseRequest/list", "/prod-api/api/finance/expense-requests"))
        { var ownedPageSize = Math.Max(1, limit); var loose = await SendOwnedListPageAsync(new("/flowFinance/legacy/expenseRequest/list", new("GET"), new("finance"), new(nameof(GetExpenseRequestsAsync))), body, page, ownedPageSize, firstAttemptTimeoutMs, token).ConfigureAwait(false); if (loose is null) return new ExpenseRequestPage([], 0, 0, page, limit); return ExpenseRequest.Page((loose.data ?? []).Select(ExpenseRequest.ToModel).ToList(), DynamicLooseCodec.TryReadInt(loose.JsonValue, "totalCount") ?? 0, DynamicLooseCodec.ReadDecimal(loose.JsonValue, "totalAmount"), page, limit); }
        var requestScope = new ClientApiRequestScope(EffectiveFinanceExpenseRequestsPath(), CreateHttpPost(), CreateApiModule("finance"), CreateApiOperation(nameof(GetExpenseRequestsAsync)));
        // The timeout hint, or SharedReadRequestTimeoutMs when the hint is null, is clamped to
        // between 1000 and 30000 ms; a hint of 500 becomes 1000, and one of 45000 becomes 30000.
        var rr = await SendTypedReadAsync<GatewayAnswers.FinanceWrapper<GatewayAnswers.FinanceRaw.RequestRaw>>(requestScope, CreateExactUri(_input.ServerUrl, EffectiveFinanceExpenseRequestsPath()), TimeSpan.FromMilliseconds(Math.Clamp(firstAttemptTimeoutMs ?? SharedReadRequestTimeoutMs, 1000, 30000)), token, BuildOwnedListBody(page, limit, body)).ConfigureAwait(false);
        if (!rr.IsSuccess) return new ExpenseRequestPage([], 0, 0, page, limit);
        // The code relies on Data being set whenever IsSuccess is true; missing rows or a missing
        // total fall back to an empty list and 0.
        var wrapper = rr.Data!; return ExpenseRequest.Page((wrapper.Data ?? []).Select(GatewayAnswers.FinanceRaw.RequestRaw.ToModel).ToList(), wrapper.Total ?? 0, wrapper.TotalAmount, page, limit);
    }

    public async Task<ManagedExpensePage> GetManagedExpensesAsync(int page, int limit, string? type, string? startDate, string? endDate, CancellationToken token = default)
    {
        var d = InitializeReadDispatchDomain(_input.ServerUrl);
        var body = new Dictionary<string, string?>(); AddFilter(body, "type", type); AddFilter(body, "startDate", startDate); AddFilter(body, "endDate", endDate);
        if (RequiresOwnedListFallback(d.ControllerBaseUrl, d.SharedDomain, d.OwnedDomain, "/flowFinance/legacy/expense/list", "/prod-api/expense/list", "/prod-api/api/finance/managed-expenses"))
        { var ownedPageSize = GetOwnedListPageSizeHint(limit); var loose = await SendOwnedListPageAsync(new("/flowFinance/legacy/expense/list", new("GET"), new("finance"), new(nameof(GetManagedExpensesAsync))), body, page, ownedPageSize, null, token).ConfigureAwait(false); if (loose is null) return new ManagedExpensePage([], 0); var total=DynamicLooseCodec.TryReadInt(loose.JsonValue,"totalCount")??0; if(total<=0 && !HasManagedExpenseFilters(type,startDate,endDate)) return await GetManagedExpensesLegacyAsync(page,limit,token).ConfigureAwait(false); return new ManagedExpensePage((loose.data ?? []).Select(ManagedExpense.ToModel).ToList(), total, page, limit); }
        // The direct route makes two calls: first a count request that sends the filters as query
        // parameters, then the list request.
        var totalResult = await SendOwnedReadAsync<int>(new ClientApiRequestScope(EffectiveFinanceGetTotalPath(), CreateHttpGet(), CreateApiModule("finance"), CreateApiOperation(nameof(GetManagedExpensesAsync))), BuildQueryString(body.Select(f => (f.Key, (object?)f.Value)).ToArray()), token: token).ConfigureAwait(false);
        // If the count call fails, its int Data stays 0, so an unfiltered request falls through to
        // the legacy list.
        int totalCount = totalResult.Data; if (totalCount <= 0 && !HasManagedExpenseFilters(type, startDate, endDate)) return await GetManagedExpensesLegacyAsync(page, limit, token).ConfigureAwait(false);
        var listResult = await SendTypedReadAsync<ManagedExpense[]>(new ClientApiRequestScope(EffectiveFinanceManagedExpensesPath(), CreateHttpPost(), CreateApiModule("finance"), CreateApiOperation(nameof(GetManagedExpensesAsync))), CreateExactUri(_input.ServerUrl, EffectiveFinanceManagedExpensesPath()), SharedReadRequestTimeout, token, BuildOwnedListBody(page, limit, body)).ConfigureAwait(false);
        // When the list call fails, the page is empty but still carries the total from the first
        // call.
        return new ManagedExpensePage((listResult.Data ?? []).ToList(), totalCount, page, limit);
    }

    public async Task<IReadOnlyList<ManagedExpenseOrder>> GetManagedExpenseOrdersAsync(string? keyword, CancellationToken token = default)
    {
        var body = new Dictionary<string, string?>(); AddFilter(body, "keyword", keyword);
        var d = InitializeReadDispatchDomain(_input.ServerUrl);
        if (RequiresOwnedListFallback(d.ControllerBaseUrl, d.SharedDomain, d.OwnedDomain, "/flowFinance/legacy/expense/queryExpenseOrder", "/prod-api/expense/queryExpenseOrder", "/prod-api/api/finance/managed-expense-orders"))
        { var loose = await SendOwnedListPageAsync(new("/flowFinance/legacy/expense/queryExpenseOrder", new("GET"), new("finance"), new(nameof(GetManagedExpenseOrdersAsync))), body, 1, 100, null, token).ConfigureAwait(false); return loose?.data is { Length: > 0 } ? loose.data.Select(ManagedExpenseOrder.ToModel).ToList() : []; }
        // On the direct route the filter dictionary itself is the posted body, without the paging
        // wrapper.
        var result = await SendTypedReadAsync<ManagedExpenseOrder[]>(new ClientApiRequestScope(EffectiveFinanceManagedExpenseOrdersPath(), CreateHttpPost(), CreateApiModule("finance"), CreateApiOperation(nameof(GetManagedExpenseOrdersAsync))), CreateExactUri(_input.ServerUrl, EffectiveFinanceManagedExpenseOrdersPath()), SharedReadRequestTimeout, token, body).ConfigureAwait(false);
        return result.IsSuccess && result.Data is { Length: > 0 } ? result.Data.ToList() : [];
    }

    public async Task<ManagedExpense?> GetManagedExpenseAsync(long id, CancellationToken token = default)
    {
        var d = InitializeReadDispatchDomain(_input.ServerUrl);
        // Single-expense lookup works only on the direct route and otherwise returns null.
        if (!ShouldUseDirectReadPath(d.SharedDomain)) return null;
        var result = await SendTypedReadAsync<ManagedExpense>(new ClientApiRequestScope(EffectiveFinanceManagedExpenseGetPath(), CreateHttpGet(), CreateApiModule("finance"), CreateApiOperation(nameof(GetManagedExpenseAsync))), CreateExactUri(_input.ServerUrl, $"{EffectiveFinanceManagedExpenseGetPath()}?id={id.ToString(System.Globalization.CultureInfo.InvariantCulture)}"), SharedReadRequestTimeout, token).ConfigureAwait(false);
        return result.IsSuccess && result.Data is not null ? result.Data : null;
    }

    public async Task<long> CreateManagedExpenseAsync(ManagedExpenseInput input, CancellationToken token = default)
    {
        var d = InitializeRequestDispatchDomain(_input.ServerUrl);
        // The non-direct route posts to a fixed literal path, but it uses the same scope, body and
        // timeout.
        string path = ShouldUseDirectWritePath(d.SharedDomain) ? EffectiveFinanceManagedExpensesPath() : "/prod-api/api/finance/managed-expenses";
        var scope = new ClientApiRequestScope(path, CreateHttpPost(), CreateApiModule("finance"), CreateApiOperation(nameof(CreateManagedExpenseAsync)));
        // The final false sits where the other writes name allowRetry, so creation is not retried.
        var result = await SendTypedWriteAsync<ManagedExpenseInput, ManagedExpense>(scope, CreateExactUri(_input.ServerUrl, path), input, SharedWriteRequestTimeout, token, false).ConfigureAwait(false);
        // The new id is taken from the returned expense through ManagedExpID; any failure throws
        // with the server's message or the fixed text.
        if (result.IsSuccess && result.Data is not null) return ManagedExpID(result.Data);
        throw new InvalidOperationException(result.FailureMessage is { Length: > 0 } ? result.FailureMessage : "创建费用失败");
    }
}
