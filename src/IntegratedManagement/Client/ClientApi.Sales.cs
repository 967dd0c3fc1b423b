/*
 * Each method serializes its arguments as JSON, sends them as a PUT through the shared _http
 * client to a path that often carries the id, and hands the response to EnsureSuccessAsync before
 * the response is disposed. Only SetCustomerSalesCommissionMetabolismReviewedById passes the _json
 * serializer options. The other methods use the default options. The methods share no state beyond
 * _http and _json and need no call order.
 */
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;
using IntegratedManagement.Client.Models;

namespace IntegratedManagement.Client;

internal sealed partial class ClientApi
{
    public async Task SetCustomerSalesCommissionMetabolismReviewedById(long id, bool enabled, CancellationToken token = default)
    {
        // The body is a CustomerSalesFixedCommissionInput built from enabled alone, and the id
        // travels only in the path.
        using var message = await _http.PutAsJsonAsync($"/2.0/Sales/CommissionSales/{id}", new CustomerSalesFixedCommissionInput(enabled), _json, token);
        await EnsureSuccessAsync(message, token);
    }

    public async Task AddExpenseRequestAsync(long id, ExpenseRequestInput input, CancellationToken token = default)
    {
        // The id goes in the body rather than the path, wrapped with input in an anonymous object
        // as orderId and request.
        using var message = await _http.PutAsJsonAsync("/Order/ImportExpenseRequest", new
        {
            orderId = id,
            request = input
        }, token);
        await EnsureSuccessAsync(message, token);
    }

    public async Task SetPaymentApplicationAsync(long id, PaymentApplicationInput input, CancellationToken token = default)
    {
        using var message = await _http.PutAsJsonAsync($"/Order/UpdateOrderPaymentApplication/{id}", input, token);
        await EnsureSuccessAsync(message, token);
    }

    public async Task SetOrderUpdateRemarksAsync(long id, string remarks, CancellationToken token = default)
    {
        // The remarks string is wrapped in an anonymous object with a single updateRemarks member.
        using var message = await _http.PutAsJsonAsync($"/Order/UpdateOrderRemarks/{id}", new
        {
            updateRemarks = remarks
        }, token);
        await EnsureSuccessAsync(message, token);
    }

    public async Task UpdateOrderToCrmOrGodModeAsync(long id, OrderWriteInputClient input, CancellationToken token = default)
    {
        using var message = await _http.PutAsJsonAsync($"/Order/Update/{id}", input, token);
        await EnsureSuccessAsync(message, token);
    }

    public async Task UpdateFinanceAccountAsync(long id, FinanceAccountInput input, CancellationToken token = default)
    {
        using var message = await _http.PutAsJsonAsync($"/2.0/Finance/FinanceAccount/{id}", input, token);
        await EnsureSuccessAsync(message, token);
    }

    public async Task UpdateFinanceSubjectAsync(long id, FinanceSubjectInput input, CancellationToken token = default)
    {
        using var message = await _http.PutAsJsonAsync($"/2.0/Finance/FinanceSubject/{id}", input, token);
        await EnsureSuccessAsync(message, token);
    }

    public async Task UpdateFinanceRecordAsync(long id, FinanceRecordInput input, CancellationToken token = default)
    {
        using var message = await _http.PutAsJsonAsync($"/2.0/Finance/FinanceRecord/{id}", input, token);
        await EnsureSuccessAsync(message, token);
    }

    public async Task UpdateFinanceRecordRemarksAsync(long id, FinanceRemarkInput input, CancellationToken token = default)
    {
        // Unlike the other finance updates, this one targets an /Order path without the 2.0
        // prefix.
        using var message = await _http.PutAsJsonAsync($"/Order/UpdateRemarks/{id}", input, token);
        await EnsureSuccessAsync(message, token);
    }
}
