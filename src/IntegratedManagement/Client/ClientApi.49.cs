/*
 * Sends files, plus one task object, to the server through the shared _http client, mostly as
 * multipart form bodies built from a file opened on disk. Each method awaits the post and passes
 * the response to A or a, and some then read the body as JSON through _json and return the
 * envelope's Data member. The stream and content objects are disposed when the method returns, so
 * each upload completes within its own call.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using InventoryManagement;
using InventoryManagement.Shared;

namespace IntegratedManagement.Client;

internal sealed partial class ClientApi : IDisposable
{
    /// <summary>
    /// The file goes under the form field "file" with the spreadsheet media type whatever its
    /// extension; fileKind is escaped so characters such as &amp; or spaces stay inside the kind
    /// query value.
    /// </summary>
    public async Task UploadCustomerAttachmentAsync(long customerId, string fileKind, string filePath, CancellationToken token)
    {
        using var content = new MultipartFormDataContent();
        await using var stream = File.OpenRead(filePath);
        using var file = new StreamContent(stream);
        file.Headers.ContentType = new MediaTypeHeaderValue(
            "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet");
        content.Add(file, "file", Path.GetFileName(filePath));

        using var response = await _http.PostAsync($"/api/Customers/{customerId}/attachments?kind={Uri.EscapeDataString(fileKind)}", content, token);
        await A(response, token);
    }

    public async Task<CaseTask> CreateTaskFromCaseAsync(
        CaseTask caseTask)
    {

        // The task is posted as JSON and A gets a default token, so the caller has no way to
        // cancel this request.
        using var response = await _http.PostAsJsonAsync(
            $"/api/tasks/from-Task", caseTask);

        await A(response, default(CancellationToken));

        return (await response.Content.ReadFromJsonAsync<DataEnvelope<CaseTask>>(_json)).Data;
    }
    /// <summary>
    /// Besides the file, Title, DepartmentId and Category go as text fields; a null departmentId is
    /// sent as an empty string rather than omitted.
    /// </summary>
    public async Task UploadContractAttachmentAsync(string file, string title, long? departmentId, string category)
    {
        using var content = new MultipartFormDataContent();
        await using var stream = File.OpenRead(file);
        content.Add(new StreamContent(stream), "file", Path.GetFileName(file));
        content.Add(new StringContent(title), "Title");
        content.Add(new StringContent(departmentId?.ToString() ?? ""), "DepartmentId");
        content.Add(new StringContent(category), "Category");
        using var response = await _http.PostAsync("/api/Contracts/attachments/upload", content);
        await A(response, default);
    }
    public async Task<InventoryAttachment> UploadInventorySubjectAttachmentAsync(
        string path,
        bool fromOrders,
        bool image)
    {
        using var content = new MultipartFormDataContent();
        await using var stream = File.OpenRead(path);
        using var file = new StreamContent(stream);
        content.Add(file, "file", Path.GetFileName(path));
        // fromOrders picks the route, and image reaches the server only on the subjects route,
        // where bool interpolation writes it as "True" or "False".
        var url = fromOrders
            ? "/api/inventory/orders/file"
            : $"/api/inventory/subjects/file?image={image}";
        using var response = await _http.PostAsync(url, content);
        return await a<InventoryAttachment>(response, default(CancellationToken));
    }
    public async Task<ExpenseUploadResult> UploadExpenseAsync(string filePath, CancellationToken token)
    {
        using var content = new MultipartFormDataContent();
        await using var stream = File.OpenRead(filePath);
        using var file = new StreamContent(stream);
        file.Headers.ContentType = new MediaTypeHeaderValue(
            "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet");
        content.Add(file, "file", Path.GetFileName(filePath));

        using var response = await _http.PostAsync("/expenses/upload", content, token);
        await A(response, token);
        // If the body deserializes to null, env?.Data makes the method return null.
        var env = await response.Content.ReadFromJsonAsync<DataEnvelope<ExpenseUploadResult>>(_json, token);
        return env?.Data;
    }
    public async Task<string> UploadMenuIconAsync(string filePath, CancellationToken token)
    {
        using var content = new MultipartFormDataContent();
        await using var stream = File.OpenRead(filePath);
        using var fileContent = new StreamContent(stream);
        // GuessContentType chooses the media type from the path, unlike the spreadsheet uploads
        // above, which fix it.
        fileContent.Headers.ContentType = new MediaTypeHeaderValue(GuessContentType(filePath));
        content.Add(fileContent, "file", Path.GetFileName(filePath));
        using var response = await _http.PostAsync("/api/customer-systems/menu-icons/file", content, token);
        await A(response, token);
        // Returns the icon envelope's Data string, or null when the body deserializes to null.
        var env = await response.Content.ReadFromJsonAsync<MenuIconEnvelope>(_json, token);
        return env?.Data;
    }
}
