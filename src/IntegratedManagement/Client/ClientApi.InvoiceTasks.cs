/*
 * Invoice task calls: list, get one, preview, create and retry. Each builds a
 * ClientApiRequestScope over a RuntimeApiPaths constant in the "invoice-tasks" module and sends it
 * through SendTypedReadAsync or SendTypedWriteAsync. In the list, get, preview and create calls
 * the two routes share the scope, body and result mapping; they differ only in the URI builder,
 * CreateSharedApiUri when the direct-path check is false and CreateApiUri otherwise. Failures
 * collapse to an empty page, null or 0 instead of throwing, and the retry call is simply awaited.
 */
namespace IntegratedManagement.Client;

internal sealed partial class ClientApi
{
    public async Task<InvoiceTaskPage> GetInvoiceTasksAsync(int page, int limit, string? status, string? keyword, CancellationToken token = default)
    {
        var d = InitializeReadDispatchDomain(_input.ServerUrl);
        int? firstAttemptTimeoutMs = await GetReadRequestTimeoutMsAsync(
            GetOwnedListPageSizeHint(limit)).ConfigureAwait(false);
        var filters = new Dictionary<string, string?>();
        // Blank status and keyword values are left out of the filter dictionary entirely.
        if (!string.IsNullOrWhiteSpace(status))
        {
            filters["status"] = status;
        }

        if (!string.IsNullOrWhiteSpace(keyword))
        {
            filters["keyword"] = keyword;
        }

        // The scope is built once and shared by both branches, and the list is requested with
        // POST.
        var requestScope = new ClientApiRequestScope(
            RuntimeApiPaths.GongShangTaskList,
            CreateHttpPost(),
            CreateApiModule("invoice-tasks"),
            CreateApiOperation("GetInvoiceTasksAsync"));
        if (!ShouldUseDirectReadPath(d.SharedDomain))
        {
            // Page and limit travel twice, in the query string and again inside the owned list
            // body together with the filters.
            var gatewayResult = await SendTypedReadAsync<InvoiceTaskListRawRow[]>(
                requestScope,
                CreateSharedApiUri(_input.ServerUrl, RuntimeApiPaths.GongShangTaskList, BuildQueryString(
                    ("page", page),
                    ("limit", limit))),
                TimeSpan.FromMilliseconds(CombineTimeoutBudgetMs(firstAttemptTimeoutMs, SharedReadRequestTimeoutMs)),
                token,
                BuildOwnedListBody(page, limit, filters)).ConfigureAwait(false);
            // An empty array is handled like a failure and yields a default InvoiceTaskPage.
            if (gatewayResult.IsSuccess
                && gatewayResult.Data is { Length: > 0 })
            {
                return BuildInvoiceTaskPage(gatewayResult.Data, page, limit);
            }

            return new InvoiceTaskPage();
        }

        var result = await SendTypedReadAsync<InvoiceTaskListRawRow[]>(
            requestScope,
            CreateApiUri(_input.ServerUrl, RuntimeApiPaths.GongShangTaskList, BuildQueryString(
                ("page", page),
                ("limit", limit))),
            TimeSpan.FromMilliseconds(CombineTimeoutBudgetMs(firstAttemptTimeoutMs, SharedReadRequestTimeoutMs)),
            token,
            BuildOwnedListBody(page, limit, filters)).ConfigureAwait(false);
        if (result.IsSuccess
            && result.Data is { Length: > 0 })
        {
            return BuildInvoiceTaskPage(result.Data, page, limit);
        }

        return new InvoiceTaskPage();
    }

    public async Task<InvoiceTask?> GetInvoiceTaskAsync(long id, CancellationToken token = default)
    {
        var d = InitializeRequestDispatchDomain(_input.ServerUrl);
        if (!ShouldUseDirectReadPath(d.SharedDomain))
        {
            // No timeout is passed here, so the helper's default applies; only the token is given
            // by name.
            var gatewayResult = await SendTypedReadAsync<InvoiceTaskRawRow>(
                new ClientApiRequestScope(
                    RuntimeApiPaths.GongShangTask,
                    CreateHttpGet(),
                    CreateApiModule("invoice-tasks"),
                    CreateApiOperation("GetInvoiceTaskAsync")),
                CreateSharedApiUri(_input.ServerUrl, RuntimeApiPaths.GongShangTask, BuildQueryString(("taskId", id))),
                token: token).ConfigureAwait(false);
            if (gatewayResult.IsSuccess && gatewayResult.Data is not null)
            {
                return InvoiceTaskRawRow.ToModel(gatewayResult.Data);
            }

            return null;
        }

        var result = await SendTypedReadAsync<InvoiceTaskRawRow>(
            new ClientApiRequestScope(
                RuntimeApiPaths.GongShangTask,
                CreateHttpGet(),
                CreateApiModule("invoice-tasks"),
                CreateApiOperation("GetInvoiceTaskAsync")),
            CreateApiUri(_input.ServerUrl, RuntimeApiPaths.GongShangTask, BuildQueryString(("taskId", id))),
            token: token).ConfigureAwait(false);
        if (result.IsSuccess && result.Data is not null)
        {
            return InvoiceTaskRawRow.ToModel(result.Data);
        }

        return null;
    }

    public async Task<InvoicePreview?> PreviewInvoiceAsync(string rawText, string? companyName, CancellationToken token = default)
    {
        var d = InitializeRequestDispatchDomain(_input.ServerUrl);
        // The preview body is built before the route decision, so both branches post the same
        // request.
        var body = new InvoicePreviewRequest(rawText, companyName);
        if (!ShouldUseDirectWritePath(d.SharedDomain))
        {
            var gatewayResult = await SendTypedWriteAsync<InvoicePreviewRequest, InvoicePreviewRawResult>(
                new ClientApiRequestScope(
                    RuntimeApiPaths.GongShangPreview,
                    CreateHttpPost(),
                    CreateApiModule("invoice-tasks"),
                    CreateApiOperation("PreviewInvoiceAsync")),
                CreateSharedApiUri(_input.ServerUrl, RuntimeApiPaths.GongShangPreview),
                body,
                token: token).ConfigureAwait(false);
            // The original rawText is passed to ToModel together with the server's result.
            InvoicePreview? gatewayPreview = gatewayResult.IsSuccess && gatewayResult.Data is not null
                ? InvoicePreviewRawResult.ToModel(gatewayResult.Data, rawText)
                : null;
            return gatewayPreview;
        }

        var result = await SendTypedWriteAsync<InvoicePreviewRequest, InvoicePreviewRawResult>(
            new ClientApiRequestScope(
                RuntimeApiPaths.GongShangPreview,
                CreateHttpPost(),
                CreateApiModule("invoice-tasks"),
                CreateApiOperation("PreviewInvoiceAsync")),
            CreateApiUri(_input.ServerUrl, RuntimeApiPaths.GongShangPreview),
            body,
            token: token).ConfigureAwait(false);
        InvoicePreview? preview = result.IsSuccess && result.Data is not null
            ? InvoicePreviewRawResult.ToModel(result.Data, rawText)
            : null;
        return preview;
    }

    public async Task<long> CreateInvoiceTaskAsync(string rawText, string? companyName, string? orderNo, CancellationToken token = default)
    {
        var d = InitializeRequestDispatchDomain(_input.ServerUrl);
        var body = new InvoiceTaskCreateRequest(rawText, companyName, orderNo);
        if (!ShouldUseDirectWritePath(d.SharedDomain))
        {
            var gatewayResult = await SendTypedWriteAsync<InvoiceTaskCreateRequest, InvoiceTaskCreateRawResult>(
                new ClientApiRequestScope(
                    RuntimeApiPaths.GongShangTasks,
                    CreateHttpPost(),
                    CreateApiModule("invoice-tasks"),
                    CreateApiOperation("CreateInvoiceTaskAsync")),
                CreateSharedApiUri(_input.ServerUrl, RuntimeApiPaths.GongShangTasks),
                body,
                token: token).ConfigureAwait(false);
            if (gatewayResult.IsSuccess && gatewayResult.Data is not null)
            {
                return InvoiceTaskCreateRawResult.ToId(gatewayResult.Data);
            }

            // An id of 0 tells the caller that no task was created.
            return 0;
        }

        var result = await SendTypedWriteAsync<InvoiceTaskCreateRequest, InvoiceTaskCreateRawResult>(
            new ClientApiRequestScope(
                RuntimeApiPaths.GongShangTasks,
                CreateHttpPost(),
                CreateApiModule("invoice-tasks"),
                CreateApiOperation("CreateInvoiceTaskAsync")),
            CreateApiUri(_input.ServerUrl, RuntimeApiPaths.GongShangTasks),
            body,
            token: token).ConfigureAwait(false);
        if (result.IsSuccess && result.Data is not null)
        {
            return InvoiceTaskCreateRawResult.ToId(result.Data);
        }

        return 0;
    }

    public async Task RetryInvoiceTaskAsync(long id, CancellationToken token = default)
    {
        var d = InitializeRequestDispatchDomain(_input.ServerUrl);
        // The conditional operator starts only the chosen send. The gateway send uses a 10-second
        // timeout, while the direct send turns retry off and keeps the default timeout. Both post
        // an empty object with the id in the query.
        await (!ShouldUseDirectWritePath(d.SharedDomain)
            ? SendTypedWriteAsync<object?, object?>(
                new ClientApiRequestScope(
                    RuntimeApiPaths.GongShangTaskRetry,
                    CreateHttpPost(),
                    CreateApiModule("invoice-tasks"),
                    CreateApiOperation("RetryInvoiceTaskAsync")),
                CreateSharedApiUri(_input.ServerUrl, RuntimeApiPaths.GongShangTaskRetry, BuildQueryString(("id", id))),
                new { },
                TimeSpan.FromSeconds(10),
                token)
            : SendTypedWriteAsync<object?, object?>(
                new ClientApiRequestScope(
                    RuntimeApiPaths.GongShangTaskRetry,
                    CreateHttpPost(),
                    CreateApiModule("invoice-tasks"),
                    CreateApiOperation("RetryInvoiceTaskAsync")),
                CreateApiUri(_input.ServerUrl, RuntimeApiPaths.GongShangTaskRetry, BuildQueryString(("id", id))),
                new { },
                allowRetry: false,
                token: token)).ConfigureAwait(false);
    }
}
