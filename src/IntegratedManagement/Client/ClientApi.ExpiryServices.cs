/*
 * Wraps the expiry-service calls: a paged statistical list, the follow-up history of an archive,
 * and two writes that record a follow-up or abandon an archive. Each method builds a
 * ClientApiRequestScope under the "delivery" module and sends it through the shared typed read or
 * write helper. The dispatch domain decides which of two routes each method takes. Reads test
 * ShouldUseDirectReadPath and writes test ShouldUseDirectWritePath; when the test is false the
 * gateway branch runs and returns early, otherwise the direct branch runs. Read failures become an
 * empty result, while the writes return nothing to the caller.
 */
using System.Text.Json;

namespace IntegratedManagement.Client;

internal sealed partial class ClientApi
{
    public async Task<ExpiryServiceResult> GetExpiryServicesAsync(
        string type, string scope, string stat, string keyword, string status,
        string startDate, string endDate, int page, int limit,
        CancellationToken token = default, long? managerId = null)
    {
        // The read form of the dispatch domain; only its SharedDomain is used here, to pick
        // between the gateway branch and the direct branch below.
        var d = InitializeReadDispatchDomain(_input.ServerUrl);
        // The first-attempt timeout hint comes from the expense page-size hint for limit and may
        // be null. Both branches merge it with SharedReadRequestTimeoutMs through
        // CombineTimeoutBudgetMs, so the gateway and direct routes share one time budget.
        int? firstAttemptTimeoutMs = await GetReadRequestTimeoutMsAsync(GetOwnedExpenseListPageSizeHint(limit)).ConfigureAwait(false);
        if (!ShouldUseDirectReadPath(d.SharedDomain))
        {
            // The scope path and the URI built further down repeat the same literal route, so a
            // change to one has to be made to the other as well.
            var gatewayPath = CreateSharedApiPath("/api/expense/expiry-service/list");
            var gatewayMethod = CreateApiRequestMethod(
                "GET");
            var gatewayModule = CreateApiModule(
                "delivery");
            var gatewayOperation = CreateApiOperation(
                nameof(GetExpiryServicesAsync));
            var gatewayScope = new ClientApiRequestScope(
                gatewayPath,
                gatewayMethod,
                gatewayModule,
                gatewayOperation);
            // All ten filters go into the query string, including the optional managerId;
            // BuildQueryString decides how null or empty values are written.
            var gatewayQuery = BuildQueryString(
                ("type", type),
                ("scope", scope),
                ("stat", stat),
                ("keyword", keyword),
                ("status", status),
                ("startDate", startDate),
                ("endDate", endDate),
                ("page", page),
                ("limit", limit),
                ("managerId", managerId));
            var gatewayUri = CreateSharedApiUri(
                _input.ServerUrl,
                "/api/expense/expiry-service/list",
                gatewayQuery);
            // The response is read as an array of raw rows, and the caller's token can cancel the
            // request.
            var gatewayResult = await SendTypedReadAsync<ExpiryServiceListRawRow[]>(
                gatewayScope,
                gatewayUri,
                TimeSpan.FromMilliseconds(CombineTimeoutBudgetMs(firstAttemptTimeoutMs, SharedReadRequestTimeoutMs)),
                token).ConfigureAwait(false);
            // A failed call and a missing or empty array both produce a default
            // ExpiryServiceResult, so callers cannot tell a failure from an empty page. Non-empty
            // rows are summarised by BuildStats together with page and limit.
            return gatewayResult.IsSuccess && gatewayResult.Data is { Length: > 0 }
                ? BuildStats(gatewayResult.Data, page, limit)
                : new ExpiryServiceResult();
        }

        // The direct branch targets the owned StatisticalExpiryService endpoint and builds its URI
        // with CreateExactUri, but it sends the same query and uses the same timeout budget as the
        // gateway branch.
        var path = CreateOwnedApiPath("/expense/ExpenseAccountService/StatisticalExpiryService");
        var requestMethod = CreateApiRequestMethod(
            "GET");
        var module = CreateApiModule(
            "delivery");
        var operation = CreateApiOperation(
            nameof(GetExpiryServicesAsync));
        var scopeModel = new ClientApiRequestScope(
            path,
            requestMethod,
            module,
            operation);
        var query = BuildQueryString(
            ("type", type),
            ("scope", scope),
            ("stat", stat),
            ("keyword", keyword),
            ("status", status),
            ("startDate", startDate),
            ("endDate", endDate),
            ("page", page),
            ("limit", limit),
            ("managerId", managerId));
        var uri = CreateExactUri(_input.ServerUrl, "/expense/ExpenseAccountService/StatisticalExpiryService", query);
        var result = await SendTypedReadAsync<ExpiryServiceListRawRow[]>(
            scopeModel,
            uri,
            TimeSpan.FromMilliseconds(CombineTimeoutBudgetMs(firstAttemptTimeoutMs, SharedReadRequestTimeoutMs)),
            token).ConfigureAwait(false);
        return result.IsSuccess && result.Data is { Length: > 0 }
            ? BuildStats(result.Data, page, limit)
            : new ExpiryServiceResult();
    }

    public async Task<IReadOnlyList<ExpiryServiceFollow>> GetExpiryServiceFollowsAsync(long archiveId, CancellationToken token = default)
    {
        // The request form of the dispatch domain is used here, yet the route is still decided by
        // the read-path test.
        var d = InitializeRequestDispatchDomain(_input.ServerUrl);
        if (!ShouldUseDirectReadPath(d.SharedDomain))
        {
            // The shared follow path and the expense follow path are both handed to CreateApiPath,
            // and both branches build an identical scope this way; only the URI builder differs
            // between them.
            var gatewayPath = CreateApiPath(
                RuntimeApiPaths.ExpiryServiceFollow,
                RuntimeApiPaths.ExpenseExpiryServiceFollow);
            var gatewayMethod = CreateApiRequestMethod(
                "GET");
            var gatewayModule = CreateApiModule(
                "delivery");
            var gatewayOperation = CreateApiOperation(
                nameof(GetExpiryServiceFollowsAsync));
            var gatewayScope = new ClientApiRequestScope(
                gatewayPath,
                gatewayMethod,
                gatewayModule,
                gatewayOperation);
            // This call uses the fixed SharedMetadataRequestTimeout instead of a page-size-based
            // budget, and archiveId is its only query parameter.
            var gatewayResult = await SendTypedReadAsync<IReadOnlyList<ExpiryServiceFollow>>(
                gatewayScope,
                CreateSharedApiUri(_input.ServerUrl, RuntimeApiPaths.ExpiryServiceFollow, BuildQueryString(("archiveId", archiveId))),
                SharedMetadataRequestTimeout,
                token).ConfigureAwait(false);
            // A failure or a null payload becomes an empty collection, so callers never receive
            // null.
            return gatewayResult.IsSuccess && gatewayResult.Data is not null ? gatewayResult.Data : [];
        }

        var path = CreateApiPath(
            RuntimeApiPaths.ExpiryServiceFollow,
            RuntimeApiPaths.ExpenseExpiryServiceFollow);
        var requestMethod = CreateApiRequestMethod(
            "GET");
        var module = CreateApiModule(
            "delivery");
        var operation = CreateApiOperation(
            nameof(GetExpiryServiceFollowsAsync));
        var scopeModel = new ClientApiRequestScope(
            path,
            requestMethod,
            module,
            operation);
        // The direct URI is built by CreateApiUri from both follow paths, with archiveId as the
        // query.
        var result = await SendTypedReadAsync<IReadOnlyList<ExpiryServiceFollow>>(
            scopeModel,
            CreateApiUri(_input.ServerUrl, RuntimeApiPaths.ExpiryServiceFollow, RuntimeApiPaths.ExpenseExpiryServiceFollow, BuildQueryString(("archiveId", archiveId))),
            SharedMetadataRequestTimeout,
            token).ConfigureAwait(false);
        return result.IsSuccess && result.Data is not null ? result.Data : [];
    }

    public async Task FollowExpiryServiceAsync(long archiveId, string content, CancellationToken token = default)
    {
        var d = InitializeRequestDispatchDomain(_input.ServerUrl);
        if (!ShouldUseDirectWritePath(d.SharedDomain))
        {
            var gatewayPath = CreateSharedApiPath(
                RuntimeApiPaths.ExpiryServiceFollow);
            var gatewayMethod = CreateApiRequestMethod(
                "POST");
            var gatewayModule = CreateApiModule(
                "delivery");
            // The operation name is a string literal rather than nameof, so renaming the method
            // does not update what the scope reports.
            var gatewayOperation = CreateApiOperation(
                "FollowExpiryServiceAsync");
            var gatewayScope = new ClientApiRequestScope(
                gatewayPath,
                gatewayMethod,
                gatewayModule,
                gatewayOperation);
            // The POST body carries archiveId and content, retry is switched off, and the write
            // result is discarded.
            await SendTypedWriteAsync<ExpiryServiceFollowRequest, JsonElement?>(
                gatewayScope,
                CreateSharedApiUri(_input.ServerUrl, RuntimeApiPaths.ExpiryServiceFollow),
                new ExpiryServiceFollowRequest(archiveId, content),
                SharedMetadataRequestTimeout,
                token,
                allowRetry: false).ConfigureAwait(false);
            // Returning here keeps the direct branch below from posting the same follow-up a
            // second time.
            return;
        }

        var path = CreateOwnedApiPath(
            RuntimeApiPaths.ExpenseExpiryServiceFollow);
        var requestMethod = CreateApiRequestMethod(
            "POST");
        var module = CreateApiModule(
            "delivery");
        var operation = CreateApiOperation(
            "FollowExpiryServiceAsync");
        var scopeModel = new ClientApiRequestScope(
            path,
            requestMethod,
            module,
            operation);
        await SendTypedWriteAsync<ExpiryServiceFollowRequest, JsonElement?>(
            scopeModel,
            CreateApiUri(_input.ServerUrl, RuntimeApiPaths.ExpenseExpiryServiceFollow),
            new ExpiryServiceFollowRequest(archiveId, content),
            SharedMetadataRequestTimeout,
            token,
            allowRetry: false).ConfigureAwait(false);
    }

    public async Task AbandonExpiryServiceAsync(long archiveId, string reason, CancellationToken token = default)
    {
        var d = InitializeRequestDispatchDomain(_input.ServerUrl);
        if (!ShouldUseDirectWritePath(d.SharedDomain))
        {
            // On the gateway route archiveId is part of the path itself. The direct branch puts it
            // in the query instead.
            var gatewayPath = CreateSharedApiPath(
                $"/api/expense/expiry-service/archives/{archiveId}/abandon");
            var gatewayMethod = CreateApiRequestMethod(
                "POST");
            var gatewayModule = CreateApiModule(
                "delivery");
            var gatewayOperation = CreateApiOperation(
                "AbandonExpiryServiceAsync");
            var gatewayScope = new ClientApiRequestScope(
                gatewayPath,
                gatewayMethod,
                gatewayModule,
                gatewayOperation);
            // The gateway route sends the reason exactly as the caller gave it, null included.
            var gatewayReason = reason;
            await SendTypedWriteAsync<ExpiryServiceAbandonRequest, JsonElement?>(
                gatewayScope,
                CreateSharedApiUri(_input.ServerUrl, $"/api/expense/expiry-service/archives/{archiveId}/abandon"),
                new ExpiryServiceAbandonRequest(gatewayReason),
                SharedMetadataRequestTimeout,
                token,
                allowRetry: false).ConfigureAwait(false);
            return;
        }

        var path = CreateOwnedApiPath(
            RuntimeApiPaths.ExpenseExpiryServiceAbandon);
        var requestMethod = CreateApiRequestMethod(
            "POST");
        var module = CreateApiModule(
            "delivery");
        var operation = CreateApiOperation(
            "AbandonExpiryServiceAsync");
        var scopeModel = new ClientApiRequestScope(
            path,
            requestMethod,
            module,
            operation);
        // The direct route first turns a null reason into an empty string, then encodes it with
        // DynamicLooseCodec.Encode before wrapping it in the request.
        var ownedReason = DynamicLooseCodec.Encode(reason ?? string.Empty);
        // The direct URI combines the owned abandon path with archiveId as a query parameter, and
        // retry stays off for this write.
        await SendTypedWriteAsync<ExpiryServiceAbandonRequest, JsonElement?>(
            scopeModel,
            CreateApiUri(_input.ServerUrl, RuntimeApiPaths.ExpenseExpiryServiceAbandon, BuildQueryString(("archiveId", archiveId))),
            new ExpiryServiceAbandonRequest(ownedReason),
            SharedMetadataRequestTimeout,
            token,
            allowRetry: false).ConfigureAwait(false);
    }
}
