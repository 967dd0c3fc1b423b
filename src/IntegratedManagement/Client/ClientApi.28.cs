/*
 * Fetches finance, catalog and invoice data from the server through the shared HTTP client. Each
 * method sends a GET and passes the response to EnsureSuccessAsync before reading the body. It
 * then deserializes a DataEnvelope wrapper with the shared _json options and returns its Data.
 * List queries fall back to an empty list when the envelope or its Data is null, while the single
 * invoice-task lookup throws instead. The response is disposed when each method returns.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.IO;
using System.Net.Http.Json;
using System.Net.Http;
using System.Text.Json.Serialization;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace IntegratedManagement.Client;

internal sealed partial class ClientApi : IDisposable
{
    public async Task<IReadOnlyList<FinanceSubjectRow>> GetFinanceSubjectsAsync(CancellationToken token)
    {
        using var response = await _http.GetAsync("api/finance/subjects", token);
        await EnsureSuccessAsync(response, token);
        var env = await response.Content.ReadFromJsonAsync<DataEnvelope<List<FinanceSubjectRow>>>(_json, token);
        // A missing body or null Data gives a new empty list, so callers never get null. The other
        // list methods below follow the same pattern.
        return env?.Data ?? new List<FinanceSubjectRow>();
    }

    public async Task<IReadOnlyList<FinanceSubjectOption>> GetFinanceSubjectOptionsAsync(CancellationToken token)
    {
        using var response = await _http.GetAsync("api/finance/subject-options", token);
        await EnsureSuccessAsync(response, token);
        var env = await response.Content.ReadFromJsonAsync<DataEnvelope<List<FinanceSubjectOption>>>(_json, token);
        return env?.Data ?? new List<FinanceSubjectOption>();
    }

    public async Task<IReadOnlyList<FinanceSummaryRow>> GetFinanceSummaryAsync(int year, string mode, CancellationToken token)
    {
        // Mode is escaped so that spaces, '&' or '=' in it cannot split or corrupt the query
        // string. For example, "a&b" becomes "a%26b".
        using var response = await _http.GetAsync(
            $"api/finance/summary?year={year}&mode={Uri.EscapeDataString(mode)}", token);
        await EnsureSuccessAsync(response, token);
        var env = await response.Content.ReadFromJsonAsync<DataEnvelope<List<FinanceSummaryRow>>>(_json, token);
        return env?.Data ?? new List<FinanceSummaryRow>();
    }

    public async Task<IReadOnlyList<FinanceUnitRow>> GetFinanceUnitsAsync(CancellationToken token)
    {
        using var response = await _http.GetAsync("api/finance/units", token);
        await EnsureSuccessAsync(response, token);
        var env = await response.Content.ReadFromJsonAsync<DataEnvelope<List<FinanceUnitRow>>>(_json, token);
        return env?.Data ?? new List<FinanceUnitRow>();
    }

    public async Task<IReadOnlyList<IndustryItem>> GetIndustryHierarchyAsync(CancellationToken token)
    {
        using var response = await _http.GetAsync("api/catalog/industry-hierarchy", token);
        await EnsureSuccessAsync(response, token);
        var env = await response.Content.ReadFromJsonAsync<DataEnvelope<List<IndustryItem>>>(_json, token);
        return env?.Data ?? new List<IndustryItem>();
    }

    public async Task<InvoiceTask> GetInvoiceTaskAsync(long id, CancellationToken token)
    {
        using var response = await _http.GetAsync($"api/invoice/tasks/{id}", token);
        await EnsureSuccessAsync(response, token);
        var env = await response.Content.ReadFromJsonAsync<DataEnvelope<InvoiceTask>>(_json, token);
        // Unlike the list methods, a single task has no empty default, so a null envelope or null
        // Data raises InvalidDataException for the caller to handle.
        return env?.Data ?? throw new InvalidDataException("Invoice task response contained no data.");
    }
}
