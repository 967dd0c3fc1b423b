/*
 * Wraps the server's HTTP endpoints for dashboard schedules, tickets and their sub-entries, and
 * receivable statement detail. Each method sends its request through the shared _http client,
 * disposes the response, and passes it to EnsureSuccessAsync before doing anything else. Only the
 * statement method reads a body, unwrapping a DataEnvelope with the shared _json options.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace IntegratedManagement.Client;

internal sealed partial class ClientApi : IDisposable
{
    /// <summary>
    /// Posts the input as JSON to the schedule route and returns nothing, so a failure shows up
    /// only through EnsureSuccessAsync.
    /// </summary>
    public async Task UpdateDashboardScheduleAsync(DashboardScheduleInput input, CancellationToken token)
    {
        using var response = await _http.PostAsJsonAsync(DashboardEndpoints.UpdateSchedule, input, token);
        await EnsureSuccessAsync(response, token);
    }

    public async Task CreateTicketAsync(TicketCreateInput input, CancellationToken token)
    {
        using var response = await _http.PostAsJsonAsync("/api/tickets", input, token);
        await EnsureSuccessAsync(response, token);
    }

    /// <summary>
    /// ticketId goes into the route path and the input goes into the body.
    /// </summary>
    public async Task AddTicketSubAsync(long ticketId, TicketCreateSubInput input, CancellationToken token)
    {
        using var response = await _http.PostAsJsonAsync($"/api/tickets/{ticketId}/subs", input, token);
        await EnsureSuccessAsync(response, token);
    }

    public async Task MarkReceiveTicketAsync(long id, CancellationToken token)
    {
        // The ticket mark methods send DELETE and differ only in the path segment: receive, do,
        // complete or undo.
        using var response = await _http.DeleteAsync($"/api/tickets/mark/receive/{id}", token);
        await EnsureSuccessAsync(response, token);
    }

    public async Task MarkDoTicketAsync(long id, CancellationToken token)
    {
        using var response = await _http.DeleteAsync($"/api/tickets/mark/do/{id}", token);
        await EnsureSuccessAsync(response, token);
    }

    public async Task MarkCompleteTicketAsync(long id, CancellationToken token)
    {
        using var response = await _http.DeleteAsync($"/api/tickets/mark/complete/{id}", token);
        await EnsureSuccessAsync(response, token);
    }

    public async Task MarkUndoTicketAsync(long id, CancellationToken token)
    {
        using var response = await _http.DeleteAsync($"/api/tickets/mark/undo/{id}", token);
        await EnsureSuccessAsync(response, token);
    }

    /// <summary>
    /// The id here names a sub-entry, not its parent ticket.
    /// </summary>
    public async Task DeleteTicketSubAsync(long id, CancellationToken token)
    {
        using var response = await _http.DeleteAsync($"/api/tickets/subs/{id}", token);
        await EnsureSuccessAsync(response, token);
    }

    public async Task<ReceivableStatementDetail> GetReceivableStatementDetailAsync(
        List<long> entryIds,
        CancellationToken token)
    {
        using var response = await _http.PostAsJsonAsync(ReceivableStatementEndpoints.Detail, new ReceivableStatementSelectionInput
        {
            EntryIds = entryIds
        }, token);
        await EnsureSuccessAsync(response, token);

        // The body is read only after the status check, so an error body is never parsed as an
        // envelope.
        var data = await response.Content.ReadFromJsonAsync<DataEnvelope<ReceivableStatementDetail>>(_json, token);
        // A null envelope and a null Data both throw InvalidDataException instead of returning
        // null.
        return data?.Data ?? throw new InvalidDataException("结算单详情返回为空。");
    }
}
