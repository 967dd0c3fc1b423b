/*
 * Each method sends one GET request through the shared _http client, building the URL from baa.dvb
 * path pieces plus the caller's ids or query values. It awaits A on the response, then
 * deserializes the JSON body with the shared _json options and returns the envelope's Data. List
 * methods return an empty list when the body or its Data is null; the single-record methods can
 * return null.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;

namespace IntegratedManagement.Client;

internal sealed partial class ClientApi : IDisposable
{
    public async Task<CustomerDetail> GetCustomerAsync(long id, CancellationToken token)
    {
        using HttpResponseMessage response = await _http.GetAsync(baa.dvb.gj() + id, token);
        // A receives the response before the body is read, so its status handling runs first.
        await A(response, token);
        return (await response.Content.ReadFromJsonAsync<CustomerEnvelope>(_json, token))?.Data;
    }

    public async Task<CustomerBusinessRecords> GetCustomerBusinessRecordsAsync(long id, CancellationToken token)
    {
        using HttpResponseMessage response = await _http.GetAsync(baa.dvb.gj() + id + baa.dvb.aPJ(), token);
        await A(response, token);
        return (await response.Content.ReadFromJsonAsync<DataEnvelope<CustomerBusinessRecords>>(_json, token))?.Data;
    }

    public async Task<IReadOnlyList<CustomerContractMonitorItem>> GetCustomerContractMonitorAsync(int page, int limit, string keyword, string status, long? contractId, CancellationToken token)
    {
        // A null keyword or status becomes an empty string. Both are escaped so that spaces or
        // ampersands cannot break the query.
        string text = $"{baa.dvb.aPj()}{page}{baa.dvb.aoy()}{limit}{baa.dvb.gq()}{Uri.EscapeDataString(keyword ?? string.Empty)}{baa.dvb.aov()}{Uri.EscapeDataString(status ?? string.Empty)}";
        // The contract filter is added only for a positive id. Null, 0 or -3 leave it out, while
        // 42 appends it.
        if (contractId.HasValue && contractId.GetValueOrDefault() > 0)
        {
            text = text + $"{baa.dvb.aPK()}{contractId}";
        }
        using HttpResponseMessage response = await _http.GetAsync(text, token);
        await A(response, token);
        return (await response.Content.ReadFromJsonAsync<DataEnvelope<List<CustomerContractMonitorItem>>>(_json, token))?.Data ?? new List<CustomerContractMonitorItem>();
    }

    public async Task<IReadOnlyList<CustomerFollowPlan>> GetCustomerFollowPlansAsync(long id, CancellationToken token)
    {
        using HttpResponseMessage response = await _http.GetAsync(baa.dvb.gj() + id + baa.dvb.aNZ(), token);
        await A(response, token);
        return (await response.Content.ReadFromJsonAsync<DataEnvelope<List<CustomerFollowPlan>>>(_json, token))?.Data ?? new List<CustomerFollowPlan>();
    }

    public async Task<IReadOnlyList<CustomerFollow>> GetCustomerFollowsAsync(long id, CancellationToken token)
    {
        using HttpResponseMessage response = await _http.GetAsync(baa.dvb.gj() + id + baa.dvb.aNy(), token);
        await A(response, token);
        // Follows are read through their own envelope type rather than the generic DataEnvelope.
        return (await response.Content.ReadFromJsonAsync<CustomerFollowsEnvelope>(_json, token))?.Data ?? new List<CustomerFollow>();
    }

    public async Task<IReadOnlyList<CustomerManagerOption>> GetCustomerManagersAsync(CancellationToken token)
    {
        using HttpResponseMessage response = await _http.GetAsync(baa.dvb.aPk(), token);
        await A(response, token);
        return (await response.Content.ReadFromJsonAsync<DataEnvelope<List<CustomerManagerOption>>>(_json, token))?.Data ?? new List<CustomerManagerOption>();
    }
}
