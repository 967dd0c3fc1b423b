/*
 * Wraps HTTP POST calls for orders, finance subjects, payments, expenses, remarks and
 * customer-bill entries, each sending its input as JSON through the shared _http client. Every
 * method awaits EnsureSuccessAsync on the response before reading the body, and methods that
 * return data deserialize a DataEnvelope with the shared _json options. When the envelope or its
 * Data is absent, some methods return 0 and others throw InvalidDataException, so callers must
 * know which rule applies. Each response is disposed when its method exits.
 */
using System.Net.Http.Json;

namespace IntegratedManagement.Client;

/// <summary>
/// Strongly-typed client over the management-api HTTP endpoints used by the
/// desktop client.
/// </summary>
internal sealed partial class ClientApi : IDisposable
{
    /// <summary>
    /// dryRun is always sent as false, so the text is submitted as a real order. A missing envelope
    /// or Data returns 0 rather than throwing, so callers must treat 0 as having no id.
    /// </summary>
    public async Task<long> ParseOcrOrderAsync(string rawText,
        string? companyName, string? orderNo, CancellationToken token = default)
    {
        using var response = await _http.PostAsJsonAsync("v1/orders/parse-ocr",
            new { rawText, companyName, orderNo, dryRun = false }, token);
        await EnsureSuccessAsync(response, token);
        var doc = await response.Content.ReadFromJsonAsync<DataEnvelope<InvoiceCreateResult>>(_json, token);
        return doc?.Data?.Id ?? 0;
    }

    public async Task CreateOrderAsync(OrderWriteInputClient input,
        CancellationToken token = default)
    {
        using var response = await _http.PostAsJsonAsync("v1/orders", input, token);
        await EnsureSuccessAsync(response, token);
    }

    public async Task CreateFinanceSubjectAsync(FinanceSubjectInput input,
        CancellationToken token = default)
    {
        using var response = await _http.PostAsJsonAsync("v1/finance/subjects", input, token);
        await EnsureSuccessAsync(response, token);
    }

    /// <summary>
    /// Unlike ParseOcrOrderAsync and CreateManagedExpenseAsync, a missing id here throws
    /// InvalidDataException instead of returning 0.
    /// </summary>
    public async Task<long> CreatePaymentApplicationAsync(PaymentApplicationInput input,
        CancellationToken token = default)
    {
        using var response = await _http.PostAsJsonAsync("v1/outbound/payments", input, token);
        await EnsureSuccessAsync(response, token);
        var doc = await response.Content.ReadFromJsonAsync<DataEnvelope<IdResult>>(_json, token);
        return doc?.Data?.Id ?? throw new InvalidDataException(LabelDesktop.beK());
    }

    public async Task<long> CreateManagedExpenseAsync(ManagedExpenseInput input,
        CancellationToken token = default)
    {
        using var response = await _http.PostAsJsonAsync("v1/expenses", input, token);
        await EnsureSuccessAsync(response, token);
        var doc = await response.Content.ReadFromJsonAsync<DataEnvelope<IdResult>>(_json, token);
        return doc?.Data?.Id ?? 0;
    }

    public async Task CreateFinanceRemarkAsync(FinanceRemarkInput input,
        CancellationToken token = default)
    {
        using var response = await _http.PostAsJsonAsync("v1/finance/remarks", input, token);
        await EnsureSuccessAsync(response, token);
    }

    public async Task<ReceivableSettlementApplicationResult> SubmitReceivableSettlementAsync(
        List<long> entryIds, CancellationToken token = default)
    {
        // The id list is wrapped in an object with a single entryIds property, so the body is an
        // object rather than a bare JSON array. The statement endpoint below gets the same shape.
        using var response = await _http.PostAsJsonAsync(
            "v1/finance/customer-bills/orders/apply-credit", new
            {
                entryIds,
            }, token);
        await EnsureSuccessAsync(response, token);
        var doc = await response.Content.ReadFromJsonAsync<DataEnvelope<ReceivableSettlementApplicationResult>>(_json, token);
        return doc?.Data ?? throw new InvalidDataException(LabelDesktop.beL());
    }

    public async Task<ReceivableStatementDetail> LoadReceivableStatementAsync(
        List<long> entryIds, CancellationToken token = default)
    {
        using var response = await _http.PostAsJsonAsync("v1/finance/customer-bills/orders/statement", new
        {
            entryIds,
        }, token);
        await EnsureSuccessAsync(response, token);
        var doc = await response.Content.ReadFromJsonAsync<DataEnvelope<ReceivableStatementDetail>>(_json, token);
        return doc?.Data ?? throw new InvalidDataException(LabelDesktop.beN());
    }
}
