/*
 * Wraps client-side delete endpoints of a web API, each method issuing one HTTP request through
 * the shared _http client and awaiting EnsureSuccessAsync on the response before returning. Most
 * methods append a numeric id to a fixed resource path and send DELETE. The planning-month batch
 * method sends a POST with a JSON body instead.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;

namespace IntegratedManagement.Client
{
    internal sealed partial class ClientApi : IDisposable
    {
        /// <summary>
        /// The id is concatenated straight onto the path, and the using disposes the response only
        /// after EnsureSuccessAsync has finished with it.
        /// </summary>
        public async Task DeleteClientPlanMaterialAsync(long id, CancellationToken token = default)
        {
            using HttpResponseMessage response = await _http.DeleteAsync("/api/client/plan-material/" + id, token);
            await EnsureSuccessAsync(response, token);
        }
        public async Task DeleteClientHistoryPurchaseAsync(long id, CancellationToken token = default)
        {
            using HttpResponseMessage response = await _http.DeleteAsync("/api/client/history-purchase/" + id, token);
            await EnsureSuccessAsync(response, token);
        }
        public async Task DeleteClientActualPurchaseListAsync(long id, CancellationToken token = default)
        {
            using HttpResponseMessage response = await _http.DeleteAsync("/api/client/actual-purchase/" + id, token);
            await EnsureSuccessAsync(response, token);
        }
        public async Task DeleteClientPurchaseOrderAsync(long id, CancellationToken token = default)
        {
            using HttpResponseMessage response = await _http.DeleteAsync("/api/client/purchase-order/" + id, token);
            await EnsureSuccessAsync(response, token);
        }
        public async Task DeleteClientMaterialReceivingAsync(long id, CancellationToken token = default)
        {
            using HttpResponseMessage response = await _http.DeleteAsync("/api/client/material-receiving/" + id, token);
            await EnsureSuccessAsync(response, token);
        }
        /// <summary>
        /// Takes no id: the DELETE targets the shipping-request path itself, trailing slash
        /// included, so no single record is named in the request.
        /// </summary>
        public async Task DeleteClientShippingRequestListAsync(CancellationToken token = default)
        {
            using HttpResponseMessage response = await _http.DeleteAsync("/api/client/shipping-request/", token);
            await EnsureSuccessAsync(response, token);
        }

        public async Task DeleteClientPlanningMonthAsync(long id, CancellationToken token = default)
        {
            using HttpResponseMessage response = await _http.DeleteAsync("/api/client/planning-month/" + id, token);
            await EnsureSuccessAsync(response, token);
        }
        /// <summary>
        /// Sends all ids in one POST to remove-range rather than one DELETE per id; for ids 3 and 7
        /// the body is the JSON array [3,7]. An empty list still sends a request, with an empty
        /// array as its body.
        /// </summary>
        public async Task BatchDeleteClientPlanningMonthAsync(IReadOnlyList<long> ids, CancellationToken token = default)
        {
            var url = $"/api/client/planning-month/remove-range";
            using HttpResponseMessage response = await _http.PostAsJsonAsync(url, ids, cancellationToken: token);
            await EnsureSuccessAsync(response, token);
        }
        public async Task DeleteClientPlanningYearAsync(long id, CancellationToken token = default)
        {
            using HttpResponseMessage response = await _http.DeleteAsync("/api/client/planning-year/" + id, token);
            await EnsureSuccessAsync(response, token);
        }
        /// <summary>
        /// Same pattern as the single deletes: id 42 produces DELETE
        /// /api/client/purchase-request/42.
        /// </summary>
        public async Task DeleteClientPurchaseRequestAsync(long id, CancellationToken token = default)
        {
            using HttpResponseMessage response = await _http.DeleteAsync("/api/client/purchase-request/" + id, token);
            await EnsureSuccessAsync(response, token);
        }
    }
}
