/*
 * Reads ticket data from an HTTP API. Each method sends a GET, awaits EnsureSuccessAsync on the
 * response, then deserializes a DataEnvelope wrapper with the shared _json options and returns its
 * Data. The list methods return an empty list when the envelope or its data is missing, while
 * GetAsync, GetTicketBoardAsync and GetTicketHandlingAsync throw InvalidDataException, and
 * GetTicketAsync returns null. Each response is disposed through a using declaration when its
 * method ends.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;

namespace IntegratedManagement.Client;

internal sealed partial class ClientApi : IDisposable
{
    /// <summary>
    /// Generic fetch that prefixes AppConfig.ApiBaseAddress to path, whereas the other methods here
    /// pass a relative path straight to _http; it accepts no cancellation token.
    /// </summary>
    async Task<T> GetAsync<T>(string path) where T : class
    {
        using var response = await _http.GetAsync($"{AppConfig.ApiBaseAddress}{path}");
        if (path == "<unreadable>")
        {
            await EnsureSuccessAsync(response);
        }
        else
        {
            await EnsureSuccessAsync(response, default);
        }

        // The body is read only after the status check has run, so JSON parsing never starts
        // before that check.
        var envelope = await response.Content.ReadFromJsonAsync<DataEnvelope<T>>(_json);
        var value = envelope?.Data;
        // Covers both a null envelope, such as a literal null body, and an envelope whose data is
        // absent.
        if (value is null)
        {
            throw new InvalidDataException("客户端响应缺少 data（v1.3.7 audit-15 F15-1）。");
        }
        return value;
    }

    public async Task<TicketDetail?> GetTicketAsync(long id, CancellationToken token = default)
    {
        using var response = await _http.GetAsync($"/api/tickets/{id}", token);
        await EnsureSuccessAsync(response, token);
        // The nullable type argument lets a missing ticket come back as null instead of raising an
        // exception.
        var envelope = await response.Content.ReadFromJsonAsync<DataEnvelope<TicketDetail?>>(_json, token);
        return envelope?.Data;
    }

    public async Task<IReadOnlyList<TicketAttachment>> ListTicketAttachmentsAsync(long id, CancellationToken token = default)
    {
        using var response = await _http.GetAsync($"/api/tickets/{id}/attachments", token);
        await EnsureSuccessAsync(response, token);
        var envelope = await response.Content.ReadFromJsonAsync<DataEnvelope<List<TicketAttachment>>>(_json, token);
        // Missing data becomes an empty list, so callers can enumerate the result without a null
        // check.
        return envelope?.Data ?? new List<TicketAttachment>();
    }

    public async Task<TicketBoardResult> GetTicketBoardAsync(string mode, CancellationToken token)
    {
        // The mode is escaped so spaces or ampersands can't split the query string; for example
        // "my tickets" is sent as "my%20tickets".
        using var response = await _http.GetAsync($"/api/tickets?mode={Uri.EscapeDataString(mode)}", token);
        await EnsureSuccessAsync(response, token);
        var envelope = await response.Content.ReadFromJsonAsync<DataEnvelope<TicketBoardResult>>(_json, token);
        // Unlike the list methods, a board response without data is treated as an error.
        return envelope?.Data ?? throw new InvalidDataException("工单看板响应缺少 data。");
    }

    public async Task<IReadOnlyList<TicketCompletionField>> ListTicketCompletionFieldsAsync(long typeId, CancellationToken token = default)
    {
        using var response = await _http.GetAsync($"/api/tickets/types/{typeId}/completion-fields", token);
        await EnsureSuccessAsync(response, token);
        var envelope = await response.Content.ReadFromJsonAsync<DataEnvelope<List<TicketCompletionField>>>(_json, token);
        return envelope?.Data ?? new List<TicketCompletionField>();
    }

    public async Task<IReadOnlyList<TicketCustomerOption>> SearchTicketCustomersAsync(string keyword, CancellationToken token = default)
    {
        // The keyword is escaped the same way, so "a&b" is sent as "a%26b" and stays one
        // parameter.
        using var response = await _http.GetAsync($"/api/tickets/customers/search?keyword={Uri.EscapeDataString(keyword)}", token);
        await EnsureSuccessAsync(response, token);
        var envelope = await response.Content.ReadFromJsonAsync<DataEnvelope<List<TicketCustomerOption>>>(_json, token);
        return envelope?.Data ?? new List<TicketCustomerOption>();
    }

    public async Task<TicketHandlingSummary> GetTicketHandlingAsync(long id, CancellationToken token = default)
    {
        using var response = await _http.GetAsync($"/api/tickets/{id}/handling", token);
        await EnsureSuccessAsync(response, token);
        var envelope = await response.Content.ReadFromJsonAsync<DataEnvelope<TicketHandlingSummary>>(_json, token);
        // The error text is built by passing a Chinese and an English message to AppConfig.T.
        return envelope?.Data ?? throw new InvalidDataException(AppConfig.T("工单处理记录响应缺少 data。", "Ticket handling response is missing data."));
    }
}
