/*
 * Sends DELETE and JSON POST requests through the shared HTTP client, prefixing each path with a
 * base path and passing the response to the class's checking or reading helpers.
 */
using System.Net.Http.Json;
using OrderManagement;
using System.Text.Json;

namespace IntegratedManagement.Client;

internal sealed partial class ClientApi : IDisposable
{
    public async Task DeleteAsync(string path)
    {
        using var resp = await _http.DeleteAsync(InventoryPath + path);
        await EnsureSuccessAsync(resp);
    }

    async Task<T> PostAsync<T>(string path, object? value, bool fromOrders)
    {
        // Deletes always go under InventoryPath, while posts go under OrderSalePath only when
        // fromOrders is true.
        var segment = fromOrders ? OrderSalePath : InventoryPath;
        using var resp = await _http.PostAsJsonAsync(string.Concat(segment, path), value, _json);
        return await ReadGeneric<T>(resp);
    }
}
