/*
 * Renews the server session with a fresh nonce and records when that succeeded, and uploads a
 * finance reconciliation form with a workbook file as multipart data, returning the parsed result.
 * Both calls check the response with EnsureSuccessAsync before doing anything else.
 */
using System.Diagnostics;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using IntegratedManagement.Shared;
using Microsoft.Win32;
using System.Web;

namespace IntegratedManagement.Client;

internal sealed partial class ClientApi : IDisposable
{
    public async Task EnsureSessionRecencyAsync(CancellationToken token = default)
    {
        // Fails before any request is sent if the secure handler is not set.
        if (_secureHandler == null) throw new CryptographicException("Secure handler not ready.");
        using var res = await _http.PostAsJsonAsync("/api/session/renew", new SessionRenew(SecurityProtocol.CreateNonce()), token);
        await EnsureSuccessAsync(res, token);
        // Runs only after a successful renewal, so a failed call keeps the earlier timestamp.
        _lastVerifiedTick = Stopwatch.GetTimestamp();
    }
    public async Task<FinanceReconciliationResult> UploadFinanceWorkbookAsync(FinanceReconciliationForm form, string filePath, CancellationToken token = default)
    {
        using var body = new MultipartFormDataContent();
        body.Add(new StringContent(form.AccountId.ToString()), "accountId");
        body.Add(new StringContent(form.StartDate), "startDate");
        body.Add(new StringContent(form.EndDate), "endDate");
        body.Add(new StringContent(form.IsQrSettlement ? "true" : "false"), "isQrSettlement");
        body.Add(new StringContent(form.SettlementDelayDays.ToString()), "settlementDelayDays");
        // Invariant culture makes a rate such as 0.015 go out with a dot, even under locales that
        // use a decimal comma.
        body.Add(new StringContent(form.FeeRate.ToString(System.Globalization.CultureInfo.InvariantCulture)), "feeRate");
        using var stream = File.OpenRead(filePath);
        using var content = new StreamContent(stream);
        body.Add(content, "file", Path.GetFileName(filePath));
        using var res = await _http.PostAsync("/api/print/finance-reconciliation/import-csv", body, token);
        await EnsureSuccessAsync(res, token);
        var payload = await res.Content.ReadFromJsonAsync<DataEnvelope<FinanceReconciliationResult>>(_json, token);
        var data = payload?.Data;
        // An empty body and an envelope with no Data both end up here.
        if (data is null)
        {
            throw new InvalidDataException("Invalid finance reconciliation response.");
        }
        return data;
    }
}
