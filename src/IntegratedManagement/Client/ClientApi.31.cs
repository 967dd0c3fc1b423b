using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;
using baa;

namespace IntegratedManagement.Client;

internal sealed partial class ClientApi : IDisposable {
    public async Task<IReadOnlyList<PaymentAccountOption>> GetPaymentAccountOptionsAsync(CancellationToken token) {
        using HttpResponseMessage response = await _http.GetAsync(dvb.apU(), token);
        await EnsureSuccessAsync(response, token);
        DataEnvelope<List<PaymentAccountOption>>? envelope = await response.Content.ReadFromJsonAsync<DataEnvelope<List<PaymentAccountOption>>>(_json, token);
        // A missing body or Data gives an empty list, never null.
        return envelope?.Data ?? new List<PaymentAccountOption>();
    }

    public async Task<PaymentApplicationDetail?> GetPaymentApplicationAsync(long id, CancellationToken token) {
        using HttpResponseMessage response = await _http.GetAsync($"{dvb.anC()}{id}", token);
        await EnsureSuccessAsync(response, token);
        DataEnvelope<PaymentApplicationDetail>? envelope = await response.Content.ReadFromJsonAsync<DataEnvelope<PaymentApplicationDetail>>(_json, token);
        // Returns null when the body or its Data is missing.
        return envelope?.Data;
    }

    public async Task<PaymentApplicationPage> GetPaymentApplicationsAsync(int page, int limit, string? keyword, string? status, long? accountId, string? payDate, string? startDate, string? endDate, CancellationToken token) {
        // Page and limit are always sent, as given, with no range check.
        List<string> query = new List<string> {
            $"{dvb.Ha()}{page}",
            $"{dvb.HB()}{limit}"
        };
        AddFilter(dvb.Hb(), keyword);
        AddFilter(dvb.HC(), status);
        // A null, zero or negative account id sends no account filter.
        if (accountId is > 0) {
            query.Add($"{dvb.apu()}{accountId}");
        }
        AddFilter(dvb.apV(), payDate);
        AddFilter(dvb.il(), startDate);
        AddFilter(dvb.aNJ(), endDate);

        using HttpResponseMessage response = await _http.GetAsync(dvb.apv() + string.Join('&', query), token);
        await EnsureSuccessAsync(response, token);
        DataEnvelope<PaymentApplicationPage>? envelope = await response.Content.ReadFromJsonAsync<DataEnvelope<PaymentApplicationPage>>(_json, token);
        return envelope?.Data ?? new PaymentApplicationPage();

        // Adds a filter only when the value has text, trimmed and percent-escaped, so null, empty
        // or blank filters are left out. For example, " a b " is sent as "a%20b".
        void AddFilter(string name, string? value) {
            if (!string.IsNullOrWhiteSpace(value)) {
                query.Add($"{name}={Uri.EscapeDataString(value.Trim())}");
            }
        }
    }

    public async Task<IReadOnlyList<PaymentOrderOption>> GetPaymentOrderOptionsAsync(CancellationToken token) {
        using HttpResponseMessage response = await _http.GetAsync(dvb.apW(), token);
        await EnsureSuccessAsync(response, token);
        DataEnvelope<List<PaymentOrderOption>>? envelope = await response.Content.ReadFromJsonAsync<DataEnvelope<List<PaymentOrderOption>>>(_json, token);
        return envelope?.Data ?? new List<PaymentOrderOption>();
    }

    public async Task<PositionListResponse> GetPositionsAsync(int page, int limit, string? keyword, long? departmentId, CancellationToken token) {
        List<string> query = new List<string> {
            $"{dvb.Ha()}{page}",
            $"{dvb.HB()}{limit}"
        };
        if (!string.IsNullOrWhiteSpace(keyword)) {
            query.Add(dvb.aPb() + Uri.EscapeDataString(keyword.Trim()));
        }
        if (departmentId is > 0) {
            query.Add($"{dvb.app()}{departmentId.Value}");
        }

        using HttpResponseMessage response = await _http.GetAsync(dvb.apw() + string.Join('&', query), token);
        await EnsureSuccessAsync(response, token);
        // This response is parsed as a whole, not through DataEnvelope as the other calls are.
        PositionListResponse? result = await response.Content.ReadFromJsonAsync<PositionListResponse>(_json, token);
        return result ?? new PositionListResponse();
    }

    public async Task<PersonalProfile> GetPersonalProfileAsync() {
        using HttpResponseMessage response = await _http.GetAsync(dvb.apX());
        // No cancellation token is taken, so the status check and the read run uncancelled.
        await EnsureSuccessAsync(response, default);
        DataEnvelope<PersonalProfile>? envelope = await response.Content.ReadFromJsonAsync<DataEnvelope<PersonalProfile>>(_json);
        // Unlike the other calls, a missing envelope or Data throws instead of returning an empty
        // default, because callers always get a profile back.
        return envelope?.Data ?? throw new InvalidDataException(dvb.apx());
    }
}
