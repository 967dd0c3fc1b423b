using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace IntegratedManagement.Client
{
    internal sealed partial class ClientApi : IDisposable
    {
        public async Task PaymentActionWithCustomAccountAsync(long id, string remarks, long accountId, string date, CancellationToken token)
        {
            using var response = await _http.PostAsJsonAsync($"{ApiPaths.PaymentInvoices}/{id}/{ApiPaths.PaymentInvoicesMarkPaid}", new PaymentActionInput(remarks, accountId, date, null), token);
            await EnsureSuccessAsync(response, token);
        }

        public async Task<byte[]?> FetchCustomerImageAsync(long customerId, string url, CancellationToken token = default)
        {
            var uri = ResolveClientImageUri(customerId, url);
            // Absolute URLs go through a separate client; relative ones go to the API client.
            var client = uri.IsAbsoluteUri ? CustomerExternalImageClient : _http;
            // The caller's token is linked with a 20-second limit, so one deadline covers the
            // headers, the body stream and thumbnail creation, and the caller can still cancel
            // earlier.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
            timeout.CancelAfter(TimeSpan.FromSeconds(20));
            // Only headers are awaited here, so the body is streamed into the thumbnail step
            // rather than buffered first.
            using var response = await client.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, timeout.Token);
            // An HTML body counts as no image even with a success status; failures return null
            // rather than throwing.
            if (!response.IsSuccessStatusCode || response.Content.Headers.ContentType?.MediaType == "text/html")
            {
                return null;
            }
            await using var stream = await response.Content.ReadAsStreamAsync(timeout.Token);
            return await CustomerImageThumbnail.CreateThumbnailFromStreamAsync(stream, response.Content.Headers.ContentLength, timeout.Token);
        }

        public async Task<T> GetAsync<T>(string path)
        {
            using var response = await _http.GetAsync(path);
            await EnsureSuccessAsync(response);
            var envelope = await response.Content.ReadFromJsonAsync<DataEnvelope<T>>(_json);
            return envelope?.Data ?? throw new InvalidDataException(LocalizationConstants.InvalidServerDataFormat);
        }

        public async Task<T> PostAsync<T>(string path, object? input) where T : class
        {
            using var response = await _http.PostAsJsonAsync(ApiPaths.Base + path, input);
            await EnsureSuccessAsync(response);
            var envelope = await response.Content.ReadFromJsonAsync<DataEnvelope<T>>(_json);
            return envelope?.Data ?? throw new InvalidDataException(LocalizationConstants.InvalidServerDataFormat);
        }

        public async Task<CaseTask> BatchSetInvoiceStateAsync(long id, string action, object? body, CancellationToken token = default)
        {
            // A null body is sent as an empty JSON object.
            using var response = await _http.PostAsJsonAsync($"{ApiPaths.PaymentInvoices}/{id}/{action}", body ?? new { }, token);
            await EnsureSuccessAsync(response, token);
            var envelope = await response.Content.ReadFromJsonAsync<DataEnvelope<CaseTask>>(_json, token);
            return envelope!.Data;
        }

        public async Task<InvoicePreview> PostInvoicePreviewAsync(string rawText, string? companyName, CancellationToken token = default)
        {
            using var response = await _http.PostAsJsonAsync(ApiPaths.InvoicePreview, new { rawText, companyName, createInvoice = true }, token);
            await EnsureSuccessAsync(response, token);
            var envelope = await response.Content.ReadFromJsonAsync<DataEnvelope<InvoicePreview>>(_json, token);
            // A response without data yields an empty preview instead of an error.
            return envelope?.Data ?? new();
        }

        private async Task<Guid> ReadGuidAsync(HttpResponseMessage response)
        {
            await EnsureSuccessAsync(response);
            var envelope = await response.Content.ReadFromJsonAsync<DataEnvelope<Guid>>(_json);
            // A missing value and an explicit empty Guid are both rejected.
            var id = envelope?.Data ?? Guid.Empty;
            if (id == Guid.Empty)
            {
                throw new InvalidDataException("Invalid server response.");
            }
            return id;
        }

        private async Task<T> ReadDataAsync<T>(HttpResponseMessage response, CancellationToken token)
        {
            await EnsureSuccessAsync(response, token);
            var envelope = await response.Content.ReadFromJsonAsync<DataEnvelope<T>>(_json, token);
            // Only a missing envelope throws; a present envelope with default Data is returned as
            // is.
            if (envelope == null)
            {
                throw new InvalidOperationException("Server response contained no data.");
            }
            return envelope.Data;
        }
    }
}
