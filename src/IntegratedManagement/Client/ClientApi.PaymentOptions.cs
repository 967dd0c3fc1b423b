/*
 * Fetches two lists of payment choices from the server, each with a GET request that is passed to
 * EnsureSuccessAsync and then read as JSON wrapped in a data envelope, using the shared _json
 * options.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;
using static baa;

namespace IntegratedManagement.Client;

internal sealed partial class ClientApi : IDisposable {
    public async Task<IReadOnlyList<PaymentAccountOption>> GetPaymentAccountOptionsAsync(CancellationToken token = default) {
        using HttpResponseMessage response = await _http.GetAsync(dvb.apU(), token);
        await EnsureSuccessAsync(response, token);
        DataEnvelope<List<PaymentAccountOption>>? envelope = await response.Content.ReadFromJsonAsync<DataEnvelope<List<PaymentAccountOption>>>(_json, token);
        // A null envelope or a null Data both give an empty list, so callers never receive null.
        return envelope?.Data ?? new List<PaymentAccountOption>();
    }

    public async Task<IReadOnlyList<PaymentOrderOption>> GetPaymentOrderOptionsAsync(CancellationToken token = default) {
        using HttpResponseMessage response = await _http.GetAsync(dvb.apW(), token);
        await EnsureSuccessAsync(response, token);
        DataEnvelope<List<PaymentOrderOption>>? envelope = await response.Content.ReadFromJsonAsync<DataEnvelope<List<PaymentOrderOption>>>(_json, token);
        // Uses the same fallback as the account options: an empty list when the envelope or its
        // Data is null.
        return envelope?.Data ?? new List<PaymentOrderOption>();
    }
}
