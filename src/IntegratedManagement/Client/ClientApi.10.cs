/*
 * Sends POST requests over the shared _http client for confirmations, statement editing and record
 * creation, building request paths from baa.dvb values with ids placed between them. Every method
 * passes the response to EnsureSuccessAsync before anything else, so an unsuccessful status ends
 * the call before any body is read. Bodies that are read arrive in a DataEnvelope wrapper and are
 * deserialized with the shared _json options. Each response is disposed when its method returns.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using SkiaSharp;
using ExcelDataReader;

namespace IntegratedManagement.Client;

internal sealed partial class ClientApi : IDisposable
{
    public async Task RequestFinalConfirmationAsync(long id, CancellationToken token)
    {
        // The id sits between two path parts and the POST carries no body, so the target is
        // identified only by the URL.
        using var response = await _http.PostAsync($"{baa.dvb.gj()}{id}{baa.dvb.anK()}", content: null, token);
        await EnsureSuccessAsync(response, token);
    }

    public async Task RequestPlanFinalConfirmationAsync(long id, long planId, CancellationToken token)
    {
        // Both ids go into the path, id first and then planId, so swapping the arguments changes
        // the URL.
        using var response = await _http.PostAsync($"{baa.dvb.gj()}{id}{baa.dvb.ank()}{planId}{baa.dvb.anL()}", content: null, token);
        await EnsureSuccessAsync(response, token);
    }

    public async Task<ReceivableStatementDetail> GetStatementForEditAsync(long id, CancellationToken token)
    {
        using var response = await _http.PostAsync($"{baa.dvb.anl()}{id}{baa.dvb.anM()}", content: null, token);
        await EnsureSuccessAsync(response, token);
        var envelope = await response.Content.ReadFromJsonAsync<DataEnvelope<ReceivableStatementDetail>>(_json, token);
        var data = envelope?.Data;
        // A missing envelope or a missing Data is both treated as malformed and raised as
        // InvalidDataException, so callers never receive null.
        if (data is null)
        {
            throw new InvalidDataException(baa.dvb.anm());
        }
        return data;
    }

    public async Task CreateDashboardAnnouncementAsync(DashboardAnnouncementInput input, CancellationToken token)
    {
        using var response = await _http.PostAsJsonAsync(baa.dvb.anN(), input, token);
        await EnsureSuccessAsync(response, token);
    }

    public async Task<long> CreateCustomerAsync(CustomerCreateRequest request, CancellationToken token)
    {
        using var response = await _http.PostAsJsonAsync(baa.dvb.ann(), request, token);
        await EnsureSuccessAsync(response, token);
        var envelope = await response.Content.ReadFromJsonAsync<DataEnvelope<IdResult>>(_json, token);
        // A missing envelope, Data or Id yields 0 rather than throwing, unlike
        // GetStatementForEditAsync.
        return envelope?.Data?.Id ?? 0;
    }

    public async Task CreateExpenseRequestAsync(ExpenseRequestInput input, CancellationToken token)
    {
        using var response = await _http.PostAsJsonAsync(baa.dvb.anO(), input, token);
        await EnsureSuccessAsync(response, token);
    }

    public async Task CreateFinanceAccountAsync(FinanceAccountInput input, CancellationToken token)
    {
        using var response = await _http.PostAsJsonAsync(baa.dvb.ano(), input, token);
        await EnsureSuccessAsync(response, token);
    }

    public async Task CreateFinanceRecordAsync(FinanceRecordInput input, CancellationToken token)
    {
        using var response = await _http.PostAsJsonAsync(baa.dvb.anP(), input, token);
        await EnsureSuccessAsync(response, token);
    }
}
