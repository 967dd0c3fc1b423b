/*
 * Methods of ClientApi that post order, payment, report, customer-transfer and OCR requests
 * through the shared _http client and pass each response to EnsureOkAsync before reading any body.
 * Request paths are built from baa.dvb values, with a record id placed between two pieces where
 * one is needed. Batch calls unwrap a DataEnvelope and fall back to zero when data is missing,
 * while batch approval throws instead. The OCR upload sends files as multipart form data and
 * returns the parsed JSON root.
 */
using System.Net.Http.Json;
using System.Text.Json;
using OrderManagement;

namespace IntegratedManagement.Client;

sealed partial class ClientApi : IDisposable
{
    internal async Task UpdateOrderRecordMemoAsync(long id, string? content)
    {
        // No token is accepted here, so EnsureOkAsync gets default and the call cannot be
        // cancelled.
        using var res = await _http.PostAsJsonAsync(baa.dvb.HG() + id + baa.dvb.anA(), new OrderRecordInput(content));
        await EnsureOkAsync(res, default);
    }

    internal async Task<PaymentBatchApprovalResult> BatchApproveAgentPaymentAsync(
        IReadOnlyList<long> ids, string? remarks, CancellationToken token)
    {
        using var res = await _http.PostAsJsonAsync(
            baa.dvb.anc(),
            new
            {
                ids,
                remarks
            },
            token);
        await EnsureOkAsync(res, token);

        // The result is read from the envelope's Data; a missing envelope or Data throws
        // InvalidDataException rather than returning null.
        var data = await res.Content.ReadFromJsonAsync<DataEnvelope<PaymentBatchApprovalResult>>(_json, token);
        var result = data?.Data;
        if (result is null)
        {
            throw new InvalidDataException(baa.dvb.anD());
        }

        return result;
    }

    internal async Task ReviewReportAsync(long id, string status, string? comment, CancellationToken token)
    {
        using var res = await _http.PostAsJsonAsync(baa.dvb.ana(), new { id, status, comment }, token);
        await EnsureOkAsync(res, token);
    }

    internal async Task DepositRecordRecognizeAsync(long id, CancellationToken token)
    {
        // The POST carries no body; the id in the path is the only input.
        using var res = await _http.PostAsync(baa.dvb.anB() + id + baa.dvb.anb(), null, token);
        await EnsureOkAsync(res, token);
    }

    internal async Task PaymentActionCreateAsync(long id, string? remarks, CancellationToken token)
    {
        // Only remarks is filled; the other three input fields are sent as null.
        using var res = await _http.PostAsJsonAsync(baa.dvb.anC() + id + baa.dvb.anb(), new PaymentActionInput(remarks, null, null, null), token);
        await EnsureOkAsync(res, token);
    }

    internal async Task<int> BatchRecognizeBusinessReportsAsync(BusinessReportBatchInput input, CancellationToken token)
    {
        using var res = await _http.PostAsJsonAsync(baa.dvb.and(), input, token);
        await EnsureOkAsync(res, token);
        var data = await res.Content.ReadFromJsonAsync<DataEnvelope<BusinessReportBatchResult>>(_json, token);
        // A missing envelope, Data or Count yields 0, which looks the same as zero reports
        // recognized.
        return data?.Data?.Count ?? 0;
    }

    internal async Task<int> BatchTransferCustomersAsync(
        List<long> customerIds, long newManagerId, string transferType, long? newAgentUserId, CancellationToken token)
    {
        using var res = await _http.PostAsJsonAsync(
            baa.dvb.anE(),
            new
            {
                customerIds,
                newManagerId,
                transferType,
                newAgentUserId
            },
            token);
        await EnsureOkAsync(res, token);
        var data = await res.Content.ReadFromJsonAsync<DataEnvelope<CustomerTransferEnvelope>>(_json, token);
        // As above, a missing Transferred count is reported as 0.
        return data?.Data?.Transferred ?? 0;
    }

    private async Task<JsonElement> ParseOcrAsync(IReadOnlyList<string> paths, CancellationToken token)
    {
        using var form = new MultipartFormDataContent();
        foreach (var p in paths)
        {
            var name = Path.GetFileName(p);
            // A missing file throws here before any request is sent; disposing the form disposes
            // each part and its stream.
            var stream = File.OpenRead(p);
            var content = new StreamContent(stream);
            content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue(GuessContentType(name));
            // Every part uses the same form field name, "file".
            form.Add(content, "file", name);
        }

        using var res = await _http.PostAsync(baa.dvb.anF(), form, token);
        await EnsureOkAsync(res, token);
        var raw = await res.Content.ReadAsStringAsync(token);
        using var doc = JsonDocument.Parse(raw);
        // Clone keeps the element usable after doc is disposed at return.
        return doc.RootElement.Clone();
    }
}
