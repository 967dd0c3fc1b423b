/*
 * Sends create-or-update requests for departments, finance units, categories, users, roles,
 * positions and menus, and saves a reconciliation draft, all through the shared _http client. Each
 * upsert uses its id to choose between a POST to the collection path and a PUT to that path plus
 * "/{id}". The id test differs from method to method, so a zero, negative or null id is not
 * handled the same way everywhere. Every response is passed to EnsureSuccessAsync and disposed
 * when the method returns.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace IntegratedManagement.Client;

internal sealed partial class ClientApi : IDisposable
{
    /// <summary>
    /// Only Id == 0 creates, so a negative Id is sent as a PUT to that id. The body holds name,
    /// parent, order and status but not the Id, which goes only in the URL.
    /// </summary>
    public async Task UpsertDepartmentItemAsync(DepartmentItem item, CancellationToken token)
    {
        using HttpResponseMessage response = item.Id == 0
            ? await _http.PostAsJsonAsync(Apis.DepartmentItems, new { item.Name, item.ParentId, item.OrderNum, item.Status }, token)
            : await _http.PutAsJsonAsync($"{Apis.DepartmentItems}/{item.Id}", new { item.Name, item.ParentId, item.OrderNum, item.Status }, token);
        await EnsureSuccessAsync(response, token);
    }

    /// <summary>
    /// Any id of zero or below creates; for example, id -1 posts to the collection path.
    /// </summary>
    public async Task UpsertFinanceUnitAsync(long id, FinanceUnitInput input, CancellationToken token)
    {
        using HttpResponseMessage response = id > 0
            ? await _http.PutAsJsonAsync($"{Apis.FinanceUnits}/{id}", input, token)
            : await _http.PostAsJsonAsync(Apis.FinanceUnits, input, token);
        await EnsureSuccessAsync(response, token);
    }

    /// <summary>
    /// This is always a POST. The form, the result and both exclusion key lists go into one draft
    /// input, so they are saved together.
    /// </summary>
    public async Task SaveFinancialReconciliationDraftAsync(FinanceReconciliationForm form, FinanceReconciliationResult result, IReadOnlyList<string> excludedSystemKeys, IReadOnlyList<string> excludedExcelKeys, CancellationToken token)
    {
        using HttpResponseMessage response = await _http.PostAsJsonAsync(Apis.FinanceReconciliationDraft, new FinanceReconciliationDraftSaveInput(form, result, excludedSystemKeys, excludedExcelKeys), token);
        await EnsureSuccessAsync(response, token);
    }

    public async Task UpsertCategoryAsync(string name, long parentId, long? id, CancellationToken token)
    {
        var payload = new { name, parentId };
        using HttpResponseMessage response = id is > 0
            ? await _http.PutAsJsonAsync($"{Apis.Categories}/{id.Value}", payload, token)
            : await _http.PostAsJsonAsync(Apis.Categories, payload, token);
        await EnsureSuccessAsync(response, token);
    }

    public async Task UpsertManagedUserAsync(ManagedUserInput input, CancellationToken token)
    {
        using HttpResponseMessage response = input.Id == 0
            ? await _http.PostAsJsonAsync(Apis.ManagedUsers, input, token)
            : await _http.PutAsJsonAsync($"{Apis.ManagedUsers}/{input.Id}", input, token);
        await EnsureSuccessAsync(response, token);
    }

    public async Task UpsertManagedRoleAsync(ManagedRoleInput input, CancellationToken token)
    {
        using HttpResponseMessage response = input.Id == 0
            ? await _http.PostAsJsonAsync(Apis.ManagedRoles, input, token)
            : await _http.PutAsJsonAsync($"{Apis.ManagedRoles}/{input.Id}", input, token);
        await EnsureSuccessAsync(response, token);
    }

    /// <summary>
    /// Id &lt;= 0 creates, which treats negative ids differently from the Id == 0 test in the user
    /// and role upserts.
    /// </summary>
    public async Task PositionAsync(PositionItem item, CancellationToken token)
    {
        using HttpResponseMessage response = item.Id <= 0
            ? await _http.PostAsJsonAsync(Apis.Positions, new PositionMutationInput(item.Name, item.Status), token)
            : await _http.PutAsJsonAsync($"{Apis.Positions}/{item.Id}", new PositionMutationInput(item.Name, item.Status), token);
        await EnsureSuccessAsync(response, token);
    }

    /// <summary>
    /// Any id with a value updates, so an id of 0 sends a PUT to ".../0" rather than creating.
    /// </summary>
    public async Task UpsertManagedMenuAsync(ManagedMenuInput input, long? id, CancellationToken token)
    {
        using HttpResponseMessage response = id.HasValue
            ? await _http.PutAsJsonAsync($"{Apis.ManagedMenus}/{id.Value}", input, token)
            : await _http.PostAsJsonAsync(Apis.ManagedMenus, input, token);
        await EnsureSuccessAsync(response, token);
    }
}
