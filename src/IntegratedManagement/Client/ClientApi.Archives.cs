namespace IntegratedManagement.Client;

/// <summary>The archive calls the pages make that the other parts do not declare: the server-side import and the gazette upload.</summary>
internal sealed partial class ClientApi
{
    /// <summary>Imports a workbook into the archives: the given file, or with none the last one imported again; returns the batch to follow.</summary>
    public Task<Guid> ImportArchiveSpreadsheetAsync(string? path, CancellationToken token = default) =>
        path is null ? SendJobAsync("api/archives/import-batches", new { }, token) : StartArchiveFileImportAsync(path);

    /// <summary>Files the gazette rows as trademark notices of the archives they name.</summary>
    public Task<GazetteUploadResult> UploadGazettesAsync(WmSpreadsheet payload, CancellationToken token = default) =>
        PostAsync<GazetteUploadResult>("api/archives/gazettes", new { sheets = payload.Sheets.Select(sheet => new { sheet.Name, sheet.Rows }) }, token);
}
