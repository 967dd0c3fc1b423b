/*
 * Sends an object as a JSON POST to the base API path plus a relative path, checks the response,
 * and returns the Data member of the deserialized envelope.
 */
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
        public async Task<T> PostAsync<T>(string path, object? input) where T : class
        {
            using var response = await _http.PostAsJsonAsync(ApiPaths.Base + path, input);
            await EnsureSuccessAsync(response);
            var envelope = await response.Content.ReadFromJsonAsync<DataEnvelope<T>>(_json);
            // A null envelope or null Data throws InvalidDataException, so callers never get null
            // back.
            return envelope?.Data ?? throw new InvalidDataException(LocalizationConstants.InvalidServerDataFormat);
        }
    }
}
