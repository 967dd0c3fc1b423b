using System.Net.Http.Json;
using CustomerSearchMaintenance.Helpers;
using OrderManagement;
using System.Text.Json;

namespace IntegratedManagement.Client;

internal sealed partial class ClientApi : IDisposable
{
    async Task<CustomerImportResult> PostFileAsync(string filePath, CancellationToken token)
    {
        using var multipart = new MultipartFormDataContent();
        // The stream is disposed only when the method returns, so it stays open while PostAsync
        // reads it for the upload.
        await using var fileStream = File.OpenRead(filePath);
        using var fileContent = new StreamContent(fileStream);
        fileContent.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/octet-stream");
        multipart.Add(fileContent, "file", Path.GetFileName(filePath));

        using var resp = await _http.PostAsync(ClientAppConstants.CustomerImportFileRoute, multipart, token);
        await EnsureSuccessAsync(resp, token);
        var env = await resp.Content.ReadFromJsonAsync<DataEnvelope<CustomerImportResult>>(_json, token);
        // A response without data yields an empty result, not an error; the order import below
        // throws instead.
        return env?.Data ?? new CustomerImportResult();
    }

    async Task<CustomerImportResult> PostJsonAsync(
        List<CustomerCreateRequest> rows,
        CancellationToken token)
    {
        // Rows are serialized with PostAsJsonAsync's default options, not _json; only the response
        // is read with _json.
        using var resp = await _http.PostAsJsonAsync(ClientAppConstants.CustomerImportJsonRoute, rows, token);
        await EnsureSuccessAsync(resp, token);
        var env = await resp.Content.ReadFromJsonAsync<DataEnvelope<CustomerImportResult>>(_json, token);
        return env?.Data ?? new CustomerImportResult();
    }

    async Task<OrderImportResult> PostOrderImportExcelFileAsync(string file)
    {
        using var multipart = new MultipartFormDataContent();
        await using var fileStream = File.OpenRead(file);
        var fileName = Path.GetFileName(file);
        // No content type is set on this part, unlike the customer file upload.
        multipart.Add(new StreamContent(fileStream), "file", fileName);

        using var response = await _http.PostAsync(ClientAppConstants.OrderImportExcelFileRoute, multipart);
        await EnsureSuccessAsync(response);
        var env = await response.Content.ReadFromJsonAsync<DataEnvelope<OrderImportResult>>(_json);
        var data = env?.Data;
        if (data is null)
            throw new InvalidDataException(ClientAppConstants.ServerReturnedNoData);
        return data;
    }

    public async Task DeleteAsync(string path)
    {
        // Deletes always target the customer admin area, with path appended unchanged.
        using var resp = await _http.DeleteAsync(ClientAppConstants.CustomerAdminPrefix + path);
        await EnsureSuccessAsync(resp);
    }

    async Task<T> GetAsync<T>(string path, bool fromOrders, CancellationToken token)
    {
        // The order management prefix applies only when fromOrders is true.
        var segment = fromOrders ? ClientAppConstants.OrderMgmtPrefix : ClientAppConstants.CustomerAdminPrefix;
        using var resp = await _http.GetAsync(string.Concat(segment, path), token);
        return await ReadGeneric<T>(resp, token);
    }

    async Task<T> PostAsync<T>(string path, object? value, bool fromOrders)
    {
        var segment = fromOrders ? ClientAppConstants.OrderMgmtPrefix : ClientAppConstants.CustomerAdminPrefix;
        using var resp = await _http.PostAsJsonAsync(string.Concat(segment, path), value, _json);
        return await ReadGeneric<T>(resp);
    }
}
