using System.Diagnostics;
using System.Text.Json;

namespace IntegratedManagement.Client;

internal sealed partial class ClientApi : IDisposable
{
    private readonly SemaphoreSlim _protectedGate = new(1, 1);
    private int _progressSuppressed;

    /// <summary>True while a protected operation runs whose progress is not suppressed.</summary>
    internal bool ProtectedBusy { get; private set; }

    /// <summary>
    /// Reads a list from the path: the answer itself when it is a JSON list, else the first list
    /// the answer object holds (the rows of a page envelope).
    /// </summary>
    public async Task<IReadOnlyList<T>> GetListAsync<T>(string path, CancellationToken token = default)
    {
        using var request = this.CreateRequest(System.Net.Http.HttpMethod.Get, path);
        using var response = await this.SendAsync(request, token);
        response.EnsureSuccessStatusCode();
        using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(token));
        var list = document.RootElement.ValueKind == JsonValueKind.Array
            ? document.RootElement
            : document.RootElement.ValueKind == JsonValueKind.Object
                ? document.RootElement.EnumerateObject().Select(property => property.Value).FirstOrDefault(value => value.ValueKind == JsonValueKind.Array)
                : default;
        return list.ValueKind == JsonValueKind.Array ? list.Deserialize<List<T>>(_json) ?? [] : [];
    }

    /// <summary>One page of the customer list with the page's filters.</summary>
    public Task<CustomerListResponse> GetCustomersAsync(CustomerListQuery query, int page, int pageSize, CancellationToken token = default) =>
        GetCustomersAsync(query.Keyword, query.Level, query.BookkeepingOnly, page, pageSize, query.TaxLevel, query.StartDate, query.EndDate,
            query.ManagerId, query.IndustryId, query.AccountantId, query.NewThisMonth, query.Deal, query.Active, query.Inactive, token);

    /// <summary>
    /// Writes every customer that the filters find, page by page, to an Excel workbook; returns the
    /// size of the file written.
    /// </summary>
    public async Task<long> ExportCustomersAsync(CustomerListQuery query, string fileName, IProgress<string>? progress = null, CancellationToken token = default)
    {
        const int pageSize = 200;
        var rows = new List<CustomerRow>();
        for (var page = 1; ; page++)
        {
            var response = await GetCustomersAsync(query, page, pageSize, token);
            var data = response.Data ?? [];
            rows.AddRange(data);
            var total = response.Pagination?.Total ?? rows.Count;
            progress?.Report($"{rows.Count} / {total}");
            if (data.Count < pageSize || rows.Count >= total)
                break;
        }
        await Task.Run(() => CustomerWorkbook.Write(fileName, CustomerWorkbook.ExportColumns, rows.Select(CustomerWorkbook.ExportValues)), token);
        return new FileInfo(fileName).Length;
    }

    /// <summary>
    /// Runs a protected operation: one at a time, so a repeated click waits for the first; its
    /// progress shows unless a part of it suppresses progress.
    /// </summary>
    internal async Task InvokeProtectedAsync(Func<Task> operation)
    {
        await _protectedGate.WaitAsync();
        try
        {
            ProtectedBusy = _progressSuppressed == 0;
            await operation();
        }
        finally
        {
            ProtectedBusy = false;
            _protectedGate.Release();
        }
    }

    /// <summary>Hides the progress of protected operations until the returned scope ends.</summary>
    internal IDisposable SuppressProgress()
    {
        Interlocked.Increment(ref _progressSuppressed);
        ProtectedBusy = false;
        return new ProgressScope(this);
    }

    /// <summary>Writes one audit entry (area, action, user, record, source, text) to the client's trace.</summary>
    internal void RecordAudit(string area, string action, string user, string recordId, string source, string text) =>
        Trace.TraceInformation(string.Join("\t", DateTime.Now.ToString("s"), area, action, user, recordId, source, text));

    private sealed class ProgressScope(ClientApi api) : IDisposable
    {
        private ClientApi? _api = api;

        public void Dispose()
        {
            if (_api is null)
                return;
            Interlocked.Decrement(ref _api._progressSuppressed);
            _api = null;
        }
    }
}
