/*
 * Fetches one expense request by id. When RequiresOwnedListFallback holds it reads a loose row
 * from the owned legacy endpoint; otherwise it reads a typed ExpenseRequestRow from the effective
 * path. Either row is converted by its own ToModel, and null is returned when the call fails or
 * returns no data.
 */
namespace IntegratedManagement.Client;

internal sealed partial class ClientApi
{
    public async Task<ExpenseRequestDetailEnvelope?> GetExpenseRequestAsync(long id, CancellationToken token = default)
    {
        var d = InitializeReadDispatchDomain(_input.ServerUrl);
        if (RequiresOwnedListFallback(
            d.ControllerBaseUrl, d.SharedDomain, d.OwnedDomain,
            "/flowFinance/legacy/expenseRequest/get", "/prod-api/expenseRequest/get", "/prod-api/api/finance/expense-requests/get"))
        {
            var ownedResult = await SendOwnedReadAsync<ExpenseRequestLooseRow>(
                new ClientApiRequestScope(
                    CreateOwnedApiPath("/flowFinance/legacy/expenseRequest/get"),
                    CreateHttpGet(),
                    CreateApiModule("finance"),
                    CreateApiOperation(nameof(GetExpenseRequestAsync))),
                BuildQueryString(("id", id)),
                token: token).ConfigureAwait(false);
            return ownedResult.IsSuccess && ownedResult.Data is not null ? ownedResult.Data.ToModel() : null;
        }

        // The direct route uses the effective path for both the scope and the exact URI, with id
        // as the only query parameter and SharedReadRequestTimeout.
        var result = await SendTypedReadAsync<ExpenseRequestRow>(
            new ClientApiRequestScope(
                EffectiveFinanceExpenseRequestGetPath(),
                CreateHttpGet(),
                CreateApiModule("finance"),
                CreateApiOperation(nameof(GetExpenseRequestAsync))),
            CreateExactUri(
                _input.ServerUrl,
                EffectiveFinanceExpenseRequestGetPath(),
                BuildQueryString(("id", id))),
            SharedReadRequestTimeout,
            token).ConfigureAwait(false);
        return result.IsSuccess && result.Data is not null ? result.Data.ToModel() : null;
    }
}
