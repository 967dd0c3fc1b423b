/*
 * Client calls for expense reimbursement, finance remarks, receivables and settlement statements,
 * finance subjects, accounts and records, and tickets and their attachments. Reads go through
 * GetRaw and then Data or UnwrapPage, and tolerant property readers turn the JSON into records,
 * with defaults for absent fields. Writes build an HttpRequestMessage against BaseUrl with a Json
 * body and hand it to Send. Where the reply body is needed, they call http.SendAsync and then
 * Parse instead. Paths given to GetRaw leave out the /api prefix that the hand-built requests
 * spell out. The only state shared across methods is BaseUrl and the http client.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace IntegratedManagement.Client;

internal sealed partial class ClientApi : IDisposable
{
    /// <summary>获取报销科目选项（复用科目管理数据）</summary>
    public async Task<IReadOnlyList<FinanceSubjectRow>> GetExpenseSubjectOptionsAsync(CancellationToken token = default)
    {
        // No filtering is applied here, so the expense picker offers every subject
        // GetFinanceSubjectsAsync returns, of any type.
        return await GetFinanceSubjectsAsync(token);
    }

    /// <summary>获取报销来款账户（走账户管理用的 finance/accounts）</summary>
    public async Task<IReadOnlyList<FinanceAccountRow>> GetExpensePaymentAccountsAsync(CancellationToken token = default)
    {
        // The whole account list is fetched and narrowed on the client, so no extra request
        // parameters are needed for the filter below.
        var accounts = await GetFinanceAccountsAsync(token);
        // Only active accounts (status 1) of type bank, alipay, wechat or cash are offered, matched
        // case-insensitively. Accounts with a blank type are also kept. The result is sorted by
        // name.
        return accounts
            .Where(a => a.Status == 1)
            .Where(a => string.Equals(a.Type, "bank", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(a.Type, "alipay", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(a.Type, "wechat", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(a.Type, "cash", StringComparison.OrdinalIgnoreCase)
                        || string.IsNullOrWhiteSpace(a.Type))
            .OrderBy(a => a.Name)
            .ToArray();
    }

    /// <summary>搜索报销客户（来自客户库）</summary>
    public async Task<IReadOnlyList<ExpenseCustomerOption>> GetExpenseCustomerOptionsAsync(
        string? keyword,
        CancellationToken token = default)
    {
        // Only the first page of 15 matches is requested, so a broad keyword can hide customers;
        // the caller narrows by typing more. Uri.EscapeDataString keeps reserved characters out of
        // the query, e.g. "a b&c" is sent as "a%20b%26c".
        var query = new List<string> { "page=1", "limit=15" };
        if (!string.IsNullOrWhiteSpace(keyword)) query.Add("keyword=" + Uri.EscapeDataString(keyword));

        // The path has no /api prefix, unlike the URLs built for Send in this file.
        var value = await GetRaw("/customers?" + string.Join("&", query), token);
        var data = Data(value);
        var result = new List<ExpenseCustomerOption>();
        // When the reply carries no data array, an empty list is returned instead of an error, so
        // the picker just shows nothing.
        if (!data.HasValue || data.Value.ValueKind != JsonValueKind.Array) return result;

        foreach (var item in data.Value.EnumerateArray())
        {
            // A row whose id reads as 0 is skipped, so a customer without a usable id can never be
            // chosen.
            var id = Int64Prop(item, "id");
            if (id == 0) continue;
            result.Add(new ExpenseCustomerOption(
                id,
                StringProp(item, "name", ""),
                StringProp(item, "contactName", ""),
                StringProp(item, "contact", ""),
                StringProp(item, "managerName", "")));
        }

        return result;
    }

    /// <summary>按客户 ID 获取该客户名下的订单列表（用于报销单「选择订单」）</summary>
    public async Task<IReadOnlyList<ExpenseOrderOption>> GetExpenseOrderOptionsAsync(
        long customerId,
        string? keyword = null,
        CancellationToken token = default)
    {
        // A customer id of 0 or less, for example before any customer is picked, returns an empty
        // list without contacting the server.
        if (customerId <= 0) return Array.Empty<ExpenseOrderOption>();
        // Orders are filtered by customer on the server and capped at 50, with no page parameter,
        // so only the first 50 come back.
        var query = new List<string> { $"customerId={customerId}", "limit=50" };
        if (!string.IsNullOrWhiteSpace(keyword)) query.Add("keyword=" + Uri.EscapeDataString(keyword));
        var value = await GetRaw("/orders?" + string.Join("&", query), token);
        var data = Data(value);
        var result = new List<ExpenseOrderOption>();
        if (!data.HasValue || data.Value.ValueKind != JsonValueKind.Array) return result;

        foreach (var item in data.Value.EnumerateArray())
        {
            var id = Int64Prop(item, "id");
            // As with customers, an order whose id reads as 0 is dropped.
            if (id == 0) continue;
            var code = StringProp(item, "code", "");
            // A missing customerName gives an empty string. The customerId field falls back to the
            // requested id, so each option keeps a customer id even if the server leaves it out.
            var customerName = StringProp(item, "customerName", "");
            // The name falls back to the order code. OrderDate takes the first of dateDisplay,
            // orderDate, date and upd that yields a value, else an empty string.
            result.Add(new ExpenseOrderOption(
                id,
                Int64Prop(item, "customerId", customerId),
                customerName,
                StringProp(item, "name", code),
                FirstString(item, "", "dateDisplay", "orderDate", "date", "upd"),
                DecimalProp(item, "totalAmount"),
                StringProp(item, "trademarkClass", ""),
                StringProp(item, "subjectName", "")));
        }
        // The list may be empty but is never null.
        return result;
    }

    // ============================================================
    // 费用报销 - 附件上传（统计模块 salary 类型）
    // ============================================================

    /// <summary>上传报销单附件，返回统一 ExpenseUploadResult。</summary>
    public async Task<ExpenseUploadResult> UploadExpenseAttachmentAsync(string filePath, CancellationToken token = default)
    {
        // UploadFile sends the local file. Its Name, FileUrl and FileKey feed both the mirror call
        // and the returned result.
        var upload = await UploadFile(filePath, token);
        if (string.IsNullOrWhiteSpace(upload.Name))
            throw new ClientApiException(0, "报销附件上传失败：服务器未返回文件名");
        // 上传接口已直传获得 fileUrl/fileKey，构造一个立即可用的对象；
        // 同时保留 /api/expense/upload，让 IntegratedManagement 镜像入库 _uploads/salary，避免 Gallery404。
        var info = new UnifiedFileInfo
        {
            Name = upload.Name,
            FileUrl = string.IsNullOrWhiteSpace(upload.FileUrl) ? upload.Name : upload.FileUrl,
            FileKey = upload.FileKey ?? ""
        };
        // The mirror post is best-effort. Any failure is swallowed while the token is not
        // cancelled, so the upload still counts as done. If cancellation was requested, the
        // exception propagates to the caller.
        try
        {
            // The body is a one-element JSON array holding the file info, serialized directly
            // rather than through the Json helper.
            var json = JsonSerializer.Serialize(new[] { info });
            var req = new HttpRequestMessage(HttpMethod.Post, BaseUrl + "/api/expense/upload")
            {
                Content = new StringContent(json, Encoding.UTF8, "application/json")
            };
            // The mirror goes to /api/expense/upload, outside the logistics-info routes used by
            // the other expense calls.
            await Send(req, token);
        }
        catch (Exception ex) when (!token.IsCancellationRequested)
        {
            // The failure is written only to debug output; the caller sees no trace of it.
            System.Diagnostics.Debug.WriteLine("expense mirror failed: " + ex.Message);
        }
        // Url is the direct FileUrl and Filename the server's name; Originalname is the local file's
        // name.
        return new ExpenseUploadResult(info.FileUrl, info.Name, Path.GetFileName(filePath));
    }

    // ============================================================
    // 费用报销 - 报销单 CRUD + 审批 + 支付（路径：/api/expense-requests）
    // ============================================================

    /// <summary>创建报销单（个人/公司）</summary>
    public async Task CreateExpenseRequestAsync(ExpenseRequestInput input, CancellationToken token = default)
    {
        // Creation posts to the collection route; editing posts to the per-id route.
        var baseLogistics = UnifiedLogisticsRequest.FromExpenseInput(input);
        // Both create and update convert the input through
        // UnifiedLogisticsRequest.FromExpenseInput, so the server gets the same body shape for
        // both.
        await Send(new HttpRequestMessage(
            HttpMethod.Post,
            BaseUrl + "/api/logistics-info/expense-requests")
        {
            Content = Json(baseLogistics)
        }, token);
    }

    /// <summary>编辑报销单（写 expense-requests 镜像集合）</summary>
    public async Task UpdateExpenseRequestAsync(long id, ExpenseRequestInput input, CancellationToken token = default)
    {
        // Updates use POST to the per-id path, not PUT.
        var baseLogistics = UnifiedLogisticsRequest.FromExpenseInput(input);
        await Send(new HttpRequestMessage(
                               HttpMethod.Post,
                               BaseUrl + "/api/logistics-info/expense-requests/" + id)
                           {
                               Content = Json(baseLogistics)
                           }, token);
    }

    /// <summary>删除报销单（expense-requests 镜像接口）</summary>
    public async Task DeleteExpenseRequestAsync(long id, CancellationToken token = default)
    {
        // Deletion sends no body; the id in the path selects the request.
        await Send(new HttpRequestMessage(
            HttpMethod.Delete,
            BaseUrl + "/api/logistics-info/expense-requests/" + id), token);
    }

    /// <summary>管理员审批报销单（status: approved/rejected）</summary>
    public async Task ApproveExpenseRequestAsync(long id, string status, string? comment, CancellationToken token = default)
    {
        // The status string is forwarded as given; this method does not limit it to approved or
        // rejected. The request id goes in the body, not the path.
        var payload = new
        {
            requestId = id,
            status,
            comment
        };
        // Approvals for every request share one endpoint, with the id carried in requestId.
        await Send(new HttpRequestMessage(
                               HttpMethod.Post,
                               BaseUrl + "/api/logistics-info/approve") { Content = Json(payload) }, token);
    }

    /// <summary>标记已支付（expense-requests 镜像接口）</summary>
    public async Task PayExpenseRequestAsync(long id, long accountId, string date, string? vouchersJson, CancellationToken token = default)
    {
        // Date is sent as the caller's string, unparsed. vouchersJson is a string, so it travels
        // as a JSON string value, not as a nested object.
        var payload = new
        {
            requestId = id,
            accountId,
            date,
            vouchersJson
        };
        // Payment marking posts to one shared endpoint, like approval, with the target request
        // named in the body.
        await Send(new HttpRequestMessage(
                               HttpMethod.Post,
                               BaseUrl + "/api/logistics-info/pay") { Content = Json(payload) }, token);
    }

    // ============================================================
    // 收支备注（备注管理 Tab 内嵌的第二个子 Tab）
    // ============================================================

    /// <summary>新建收支备注</summary>
    public async Task CreateFinanceRemarkAsync(FinanceRemarkInput input, CancellationToken token = default)
    {
        // The input record is serialized as-is; create posts to the collection path and update to
        // the per-id path.
        await Send(new HttpRequestMessage(HttpMethod.Post, BaseUrl + "/api/logistics-info/finance-remarks") { Content = Json(input) }, token);
    }

    /// <summary>编辑收支备注</summary>
    public async Task UpdateFinanceRemarkAsync(long id, FinanceRemarkInput input, CancellationToken token = default)
    {
        await Send(new HttpRequestMessage(HttpMethod.Post, BaseUrl + "/api/logistics-info/finance-remarks/" + id) { Content = Json(input) }, token);
    }

    /// <summary>删除收支备注</summary>
    public async Task DeleteFinanceRemarkAsync(long id, CancellationToken token = default)
    {
        // Deletion by id with no body, as for expense requests.
        await Send(new HttpRequestMessage(HttpMethod.Delete, BaseUrl + "/api/logistics-info/finance-remarks/" + id), token);
    }

    // ============================================================
    // 结算模块 - 应收账款（entries）+ 结算单（receivables）
    // 仅 admin / manager / mgmt / cashier / boss 可调用；服务端会强制 403
    // ============================================================

    /// <summary>查询应收流水（POST /api/logistics-info/finance/receivables/list）</summary>
    public async Task<ReceivablePage> GetReceivablesAsync(
        int page,
        int limit,
        string? keyword,
        string? customerName,
        string? businessType,
        long? responsibleUserId,
        long? agentUserId,
        string? status,
        bool overdueOnly,
        bool normalOnly,
        string? startDate,
        string? endDate,
        string? sortType,
        CancellationToken token = default)
    {
        // Every filter, including nulls, is copied into one ReceivableListRequest. The list query
        // travels as a POST body, not a query string.
        var payload = new ReceivableListRequest
        {
            Page = page,
            Limit = limit,
            Keyword = keyword,
            CustomerName = customerName,
            BusinessType = businessType,
            ResponsibleUserId = responsibleUserId,
            AgentUserId = agentUserId,
            Status = status,
            OverdueOnly = overdueOnly,
            NormalOnly = normalOnly,
            StartDate = startDate,
            EndDate = endDate,
            SortType = sortType
        };

        var request = new HttpRequestMessage(HttpMethod.Post, BaseUrl + "/api/logistics-info/finance/receivables/list")
        {
            Content = Json(payload)
        };
        // The reply body is needed here, so the request goes through http.SendAsync and Parse
        // rather than Send.
        var response = await http.SendAsync(request, token);
        var value = await Parse(response, token);

        var data = Data(value);
        // If data is missing or not an object, a default ReceivablePage is returned with no rows
        // and no totals.
        if (!data.HasValue || data.Value.ValueKind != JsonValueKind.Object)
            return new ReceivablePage();

        var rows = new List<ReceivableRow>();
        // Rows sit in a nested data array inside the data object. A missing or non-array value
        // leaves the list empty.
        if (data.Value.TryGetProperty("data", out var dArr) && dArr.ValueKind == JsonValueKind.Array)
            foreach (var obj in dArr.EnumerateArray())
                rows.Add(ReceivableFromExpander(obj));

        // The employee and agent filter options are read from arrays of objects; anything else
        // gives an empty list.
        static List<T> Options<T>(JsonElement page, string key, Func<JsonElement, T> map) =>
            page.TryGetProperty(key, out var list) && list.ValueKind == JsonValueKind.Array
                ? list.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.Object).Select(map).ToList()
                : new List<T>();

        // The page starts from ReceivablePage defaults and copies totals, counts, rate and filter
        // options from the data object. Absent fields take the property readers' defaults.
        var result = new ReceivablePage() with
        {
            List = rows,
            TotalAmount = DecimalProp(data.Value, "totalAmount"),
            ReceivedAmount = DecimalProp(data.Value, "receivedAmount"),
            OutstandingAmount = DecimalProp(data.Value, "outstandingAmount"),
            OverdueAmount = DecimalProp(data.Value, "overdueAmount"),
            PendingCount = Int64Prop(data.Value, "pendingCount"),
            CompletedCount = Int64Prop(data.Value, "completedCount"),
            OverdueCount = Int64Prop(data.Value, "overdueCount"),
            ReceiptRate = DecimalProp(data.Value, "receiptRate"),
            CanFilterEmployee = BoolProp(data.Value, "canFilterEmployee"),
            EmployeeOptions = Options(data.Value, "employeeOptions", x => new ReceivableEmployeeOption(Int64Prop(x, "id"), StringProp(x, "name"))),
            AgentOptions = Options(data.Value, "agentOptions", x => new ReceivableAgentOption(Int64Prop(x, "id"), StringProp(x, "name"), StringProp(x, "username"), StringProp(x, "realName"), StringProp(x, "agentCompanyName")))
        };

        // Page, total and limit override the defaults only when present. Each must be a JSON
        // number that fits in an int, since GetInt32 throws for anything else.
        if (data.Value.TryGetProperty("page", out var pageVal))
            result = result with { Page = pageVal.GetInt32() };
        if (data.Value.TryGetProperty("total", out var totalVal))
            result = result with { Total = totalVal.GetInt32() };
        if (data.Value.TryGetProperty("limit", out var limitVal))
            result = result with { Limit = limitVal.GetInt32() };

        return result;
    }

    /// <summary>应收流水详情（GET /api/logistics-info/finance/receivables/:id）</summary>
    public async Task<ReceivableRow> GetReceivableAsync(long id, CancellationToken token = default)
    {
        // The detail path has no /api prefix because it goes through GetRaw.
        var value = await GetRaw($"/logistics-info/finance/receivables/{id}", token);
        var data = Data(value);
        // If the reply has no data field, the whole reply is read as the row, so both wrapped and
        // bare replies map.
        var working = data.HasValue ? data.Value : value;
        return ReceivableFromExpander(working);
    }

    /// <summary>更新应收流水备注（PUT /api/logistics-info/finance/receivables/:id/remarks）</summary>
    public async Task UpdateReceivableRemarksAsync(long id, string? remarks, CancellationToken token = default)
    {
        // A null remark is sent as an empty string, so passing null clears the remarks.
        var payload = new { remarks = remarks ?? "" };
        var request = new HttpRequestMessage(HttpMethod.Put, BaseUrl + $"/api/logistics-info/finance/receivables/{id}/remarks")
        {
            Content = Json(payload)
        };
        var response = await http.SendAsync(request, token);
        // The parsed reply is not used; this method returns nothing.
        await Parse(response, token);
    }

    /// <summary>客户应收排行榜（GET /api/logistics-info/finance/receivables/customer-ranking）</summary>
    public async Task<IReadOnlyList<ReceivableRanking>> GetReceivableRankingAsync(CancellationToken token = default)
    {
        var value = await GetRaw("/logistics-info/finance/receivables/customer-ranking", token);
        var data = Data(value);
        // As with the detail call, the reply itself is used when no data field exists.
        var result = data.HasValue ? data.Value : value;

        // Each ranking maps one customer's totals. confirmedCount is read as a long and cast to
        // int.
        static ReceivableRanking Map(JsonElement item)
        {
            // The outstanding amount is the customer's total balance.
            return new ReceivableRanking(
                Int64Prop(item, "customerId"),
                StringProp(item, "customerName"),
                DecimalProp(item, "totalReceivableAmount"),
                DecimalProp(item, "totalReceivedAmount"),
                DecimalProp(item, "totalBalance"),
                DecimalProp(item, "overdueAmount"),
                (int)Int64Prop(item, "confirmedCount"));
        }

        // A non-array result gives an empty array instead of throwing.
        if (result.ValueKind != JsonValueKind.Array)
            return Array.Empty<ReceivableRanking>();

        return result.EnumerateArray().Select(Map).ToArray();
    }

    /// <summary>往来单位（客户）搜索，用于「结算对账单」页面 - 先选往来单位</summary>
    public async Task<IReadOnlyList<ReceivableCustomer>> GetReceivableCustomersAsync(string? keyword = null, CancellationToken token = default)
    {
        // This uses the same customer search as the expense picker, but asks for 20 rows and maps
        // through ReceivableCustomerFromExpander.
        var query = new List<string> { "page=1", "limit=20" };
        if (!string.IsNullOrWhiteSpace(keyword)) query.Add("keyword=" + Uri.EscapeDataString(keyword));
        var value = await GetRaw("/customers?" + string.Join("&", query), token);
        var data = Data(value);
        var result = new List<ReceivableCustomer>();
        if (!data.HasValue || data.Value.ValueKind != JsonValueKind.Array) return result;

        foreach (var item in data.Value.EnumerateArray())
        {
            var id = Int64Prop(item, "id");
            // Entries with an id of 0 are skipped, as in the expense customer search.
            if (id == 0) continue;
            result.Add(ReceivableCustomerFromExpander(item));
        }
        return result;
    }

    /// <summary>按客户预览可生成对账单的流水清单（只读，不会自动创建对账单）</summary>
    public async Task<ReceivableStatementPreview> GetReceivableStatementPreviewAsync(long customerId, CancellationToken token = default)
    {
        // This route sits under /receivables, not /logistics-info, and the preview only reads;
        // nothing is created.
        var value = await GetRaw($"/receivables/statement-preview?customerId={customerId}", token);
        // The ?? unwraps the nullable element, so data is the data field when present and the
        // whole reply otherwise.
        var data = Data(value) ?? value;
        // Without a customer object the customer is known by its id alone (customerId, else the
        // requested id). The outstanding amount is the pending total.
        var customer = data.TryGetProperty("customer", out var cst) && cst.ValueKind == JsonValueKind.Object
            ? ReceivableCustomerFromExpander(cst)
            : new ReceivableCustomer("", Int64Prop(data, "customerId", customerId), null, null, 0);
        // The record is built with empty mutable lists that are filled below. Its totals come from
        // totalAmount, receivedAmount and pendingTotal.
        var result = new ReceivableStatementPreview(
            customer,
            new List<ReceivableRow>(),
            DecimalProp(data, "totalAmount"),
            DecimalProp(data, "receivedAmount"),
            DecimalProp(data, "pendingTotal"),
            new List<ReceivableStatement>());
        // Only object entries are mapped; any other value in the array is dropped.
        if (data.TryGetProperty("entries", out var arr) && arr.ValueKind == JsonValueKind.Array)
            result.Entries.AddRange(arr.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.Object).Select(ReceivableFromExpander));
        // Each history item is parsed as a full statement detail, and only its Statement part is
        // kept.
        if (data.TryGetProperty("history", out var history) && history.ValueKind == JsonValueKind.Array)
            result.History.AddRange(history.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.Object).Select(x => ReceivableStatementFromExpander(x).Statement));
        return result;
    }

    /// <summary>按台账 ID 获取客户的对账单列表</summary>
    public async Task<ReceivableCustomerBills> GetReceivableCustomerBillsAsync(long ledgerId, CancellationToken token = default)
    {
        // The ledger id goes in the query string of a GetRaw path, again without the /api prefix.
        var query = $"ledgerId={ledgerId}";
        var value = await GetRaw("/logistics-info/finance/receivables/customer-bills?" + query, token);
        var data = Data(value);
        var working = data.HasValue ? data.Value : value;

        // A non-object bill becomes an empty bill instead of being dropped, so Bills stays the
        // same length as the server array.
        ReceivableCustomerBill MapBill(JsonElement item) => item.ValueKind == JsonValueKind.Object
            ? new ReceivableCustomerBill(StringProp(item, "date"), StringProp(item, "orderName"), DecimalProp(item, "orderAmount"),
                (int)Int64Prop(item, "paymentTerms"), DecimalProp(item, "receivedAmount"), DecimalProp(item, "balance"))
            : new ReceivableCustomerBill("", "", 0, 0, 0, 0);

        // CompanyName starts empty and totalBalance is read once from the top level.
        var result = new ReceivableCustomerBills("", new List<ReceivableCustomerBill>(), DecimalProp(working, "totalBalance"));
        // The company name is filled only when a customer object is present.
        if (working.TryGetProperty("customer", out var cst) && cst.ValueKind == JsonValueKind.Object)
            result = result with { CompanyName = StringProp(cst, "name") };
        // Bills are appended in server order through MapBill, so every array item yields one bill.
        if (working.TryGetProperty("bills", out var billsArr) && billsArr.ValueKind == JsonValueKind.Array)
            result.Bills.AddRange(billsArr.EnumerateArray().Select(MapBill));
        return result;
    }

    /// <summary>生成对账单（POST /api/receivables）
    /// 返回服务端返回的对账单详情，失败时抛 ClientApiException。</summary>
    public async Task<ReceivableStatementDetail> CreateReceivableStatementAsync(List<long> entryIds, CancellationToken token = default)
    {
        // The body is an object with a single entryIds array. The server builds the statement from
        // those entries.
        var request = new HttpRequestMessage(HttpMethod.Post, BaseUrl + "/api/receivables")
        {
            Content = Json(new { entryIds })
        };
        var response = await http.SendAsync(request, token);
        var value = await Parse(response, token);

        // 单对账单详情
        var data = Data(value);
        // A data object is read as the statement. Otherwise the whole reply is parsed, so a bare
        // statement object also works.
        if (data != null && data.Value.ValueKind == JsonValueKind.Object)
            return ReceivableStatementFromExpander(data.Value);

        // 直接返回的 single object
        return ReceivableStatementFromExpander(value);
    }

    /// <summary>合并申结算单（POST /api/receivables/settlement-applications），生成后状态会变为「申结算」。</summary>
    public async Task<ReceivableSettlementApplicationResult> CreateReceivableSettlementApplicationsAsync(List<long> entryIds, CancellationToken token = default)
    {
        // The same entryIds body as statement creation, but aimed at the settlement-applications
        // route.
        var request = new HttpRequestMessage(HttpMethod.Post, BaseUrl + "/api/receivables/settlement-applications")
        {
            Content = Json(new { entryIds })
        };
        var response = await http.SendAsync(request, token);
        var value = await Parse(response, token);
        var data = Data(value);
        // The summary is taken from the data object when there is one, otherwise from the reply
        // itself.
        var wanted = data != null && data.Value.ValueKind == JsonValueKind.Object ? data.Value : value;
        // Maps one created application. paymentTerm is read as a long and narrowed to int.
        static ReceivableSettlementApplication Created(JsonElement item) => new(
            Int64Prop(item, "id"), Int64Prop(item, "ledgerId"), Int64Prop(item, "orderId"), StringProp(item, "orderName"),
            StringProp(item, "companyName"), DecimalProp(item, "amount"), (int)Int64Prop(item, "paymentTerm"),
            Int64Prop(item, "accountId"), StringProp(item, "accountName"));
        // createdCount and skippedCount are read from the server, not counted from the lists, so
        // they are whatever the server reports.
        return new ReceivableSettlementApplicationResult(
            wanted.TryGetProperty("created", out var created) && created.ValueKind == JsonValueKind.Array
                ? created.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.Object).Select(Created).ToList()
                : new List<ReceivableSettlementApplication>(),
            StringArrayFromJson(wanted, "skipped"),
            Int64Prop(wanted, "createdCount"),
            Int64Prop(wanted, "skippedCount"));
    }

    /// <summary>获取应收结算单详情（GET /api/logistics-info/finance/receivables/statements/:id）</summary>
    public async Task<ReceivableStatementDetail> GetReceivableStatementAsync(long id, CancellationToken token = default)
    {
        // The same data-or-whole-reply fallback as the other detail reads.
        var value = await GetRaw($"/logistics-info/finance/receivables/statements/{id}", token);
        var data = Data(value);
        var working = data.HasValue ? data.Value : value;
        return ReceivableStatementFromExpander(working);
    }

    /// <summary>财务确认结算单（POST /api/receivables/:id/confirm）</summary>
    public async Task<ReceivableStatementDetail> ConfirmReceivableStatementAsync(long id, CancellationToken token = default)
    {
        // The confirm call posts an empty JSON object and returns the statement as the server
        // reports it afterwards.
        var request = new HttpRequestMessage(HttpMethod.Post, BaseUrl + $"/api/receivables/{id}/confirm")
        {
            Content = Json(new { })
        };
        var response = await http.SendAsync(request, token);
        var value = await Parse(response, token);

        var data = Data(value);
        if (data.HasValue && data.Value.ValueKind == JsonValueKind.Object)
            return ReceivableStatementFromExpander(data.Value);

        // Without a data object, the whole reply is mapped as the statement.
        return ReceivableStatementFromExpander(value);
    }

    /// <summary>逐笔结算（POST /api/receivables/:id/settle），当前端汇总不齐时由后端逐笔落地。</summary>
    public async Task<ReceivableStatementDetail> SettleReceivableStatementAsync(long id, CancellationToken token = default)
    {
        // Settle mirrors confirm: an empty-object body and the same reply handling, on the /settle
        // route.
        var request = new HttpRequestMessage(HttpMethod.Post, BaseUrl + $"/api/receivables/{id}/settle")
        {
            Content = Json(new { })
        };
        var response = await http.SendAsync(request, token);
        var value = await Parse(response, token);

        var data = Data(value);
        if (data.HasValue && data.Value.ValueKind == JsonValueKind.Object)
            return ReceivableStatementFromExpander(data.Value);

        return ReceivableStatementFromExpander(value);
    }


    /// <summary>创建收支科目</summary>
    public async Task CreateFinanceSubjectAsync(FinanceSubjectInput input, CancellationToken token = default)
    {
        // Subject create and update send the same FinanceSubjectInput; update POSTs to the per-id
        // path.
        await Send(new HttpRequestMessage(HttpMethod.Post, BaseUrl + "/api/logistics-info/finance/subjects") { Content = Json(input) }, token);
    }

    /// <summary>编辑收支科目</summary>
    public async Task UpdateFinanceSubjectAsync(long id, FinanceSubjectInput input, CancellationToken token = default)
    {
        await Send(new HttpRequestMessage(HttpMethod.Post, BaseUrl + "/api/logistics-info/finance/subjects/" + id) { Content = Json(input) }, token);
    }

    /// <summary>删除收支科目</summary>
    public async Task DeleteFinanceSubjectAsync(long id, CancellationToken token = default)
    {
        await Send(new HttpRequestMessage(HttpMethod.Delete, BaseUrl + "/api/logistics-info/finance/subjects/" + id), token);
    }

    /// <summary>批量删除收支科目（POST 批量接口，规避 Mongo $in BSON 序列化问题）</summary>
    public async Task DeleteFinanceSubjectsAsync(IReadOnlyList<long> ids, CancellationToken token = default)
    {
        // All ids go in one POST body as an ids array, so the whole set is removed in one request
        // instead of one DELETE per id.
        await Send(new HttpRequestMessage(HttpMethod.Post, BaseUrl + "/api/logistics-info/finance/subjects/batch-delete") { Content = Json(new { ids }) }, token);
    }

    /// <summary>创建账户</summary>
    public async Task CreateFinanceAccountAsync(FinanceAccountInput input, CancellationToken token = default)
    {
        // Account create and update follow the same POST pattern as subjects.
        await Send(new HttpRequestMessage(HttpMethod.Post, BaseUrl + "/api/logistics-info/finance/accounts") { Content = Json(input) }, token);
    }

    /// <summary>编辑账户</summary>
    public async Task UpdateFinanceAccountAsync(long id, FinanceAccountInput input, CancellationToken token = default)
    {
        await Send(new HttpRequestMessage(HttpMethod.Post, BaseUrl + "/api/logistics-info/finance/accounts/" + id) { Content = Json(input) }, token);
    }

    /// <summary>删除账户</summary>
    public async Task DeleteFinanceAccountAsync(long id, CancellationToken token = default)
    {
        // Deletion is a plain DELETE by id with no body.
        await Send(new HttpRequestMessage(HttpMethod.Delete, BaseUrl + "/api/logistics-info/finance/accounts/" + id), token);
    }

    // ============================================================
    // 财务统计 - 收支记录（record）+ 账户转账（transfer 走同一个接口，flag isTransfer）
    // ============================================================

    /// <summary>创建收支记录 / 账户转账（依据 input.IsTransfer）</summary>
    public async Task CreateFinanceRecordAsync(FinanceRecordInput input, CancellationToken token = default)
    {
        // Ordinary records and transfers share this endpoint; the server tells them apart by the
        // IsTransfer flag in the input.
        await Send(new HttpRequestMessage(HttpMethod.Post, BaseUrl + "/api/logistics-info/finance/records") { Content = Json(input) }, token);
    }

    /// <summary>编辑收支记录</summary>
    public async Task UpdateFinanceRecordAsync(long id, FinanceRecordInput input, CancellationToken token = default)
    {
        // Update POSTs the full input to the per-id path.
        await Send(new HttpRequestMessage(HttpMethod.Post, BaseUrl + "/api/logistics-info/finance/records/" + id) { Content = Json(input) }, token);
    }

    /// <summary>删除收支记录（转账会双删）</summary>
    public async Task DeleteFinanceRecordAsync(long id, CancellationToken token = default)
    {
        // Only the id is sent; any paired transfer row is left to the server.
        await Send(new HttpRequestMessage(HttpMethod.Delete, BaseUrl + "/api/logistics-info/finance/records/" + id), token);
    }

    // ============================================================
    // 工单系统 —— 管理端
    // ============================================================

    /// <summary>工单类型列表（管理端）</summary>
    public async Task<TicketTypeAdminResponse> GetTicketTypeAdminListAsync(string? keyword = null, int page = 1, int limit = 200, CancellationToken token = default)
    {
        // With the defaults, the first 200 types are requested; a keyword is escaped the same way
        // as in the customer searches.
        var query = new List<string> { $"page={page}", $"limit={limit}" };
        if (!string.IsNullOrWhiteSpace(keyword)) query.Add("keyword=" + Uri.EscapeDataString(keyword));
        var value = await GetRaw("/ticket-types?" + string.Join("&", query), token);
        // Page and limit in the response are copied from the arguments, not from the server. Total
        // must be a JSON number or it reads as 0.
        var data = Data(value);
        // When the envelope or its fields are missing, List is empty and Total is 0.
        return new TicketTypeAdminResponse(
            data.HasValue && data.Value.TryGetProperty("data", out var d) && d.ValueKind == JsonValueKind.Array
                ? d.EnumerateArray().Select(TicketTypeAdminRow).ToList()
                : new List<TicketTypeAdminRow>(),
            data.HasValue && data.Value.TryGetProperty("total", out var t) && t.ValueKind == JsonValueKind.Number ? t.GetInt64() : 0,
            page,
            limit);
    }

    /// <summary>获取收入科目列表（下拉框用）</summary>
    public async Task<IReadOnlyList<FinanceSubjectOption>> GetIncomeSubjectsAsync(CancellationToken token = default)
    {
        var value = await GetRaw("/logistics-info/finance/subjects", token);
        // UnwrapPage yields the item array first; the second part of the tuple is ignored.
        var (data, _) = UnwrapPage(value);
        var result = new List<FinanceSubjectOption>();
        
        // EnumerateArray throws if the unwrapped value is not a JSON array.
        foreach (var item in data.EnumerateArray())
        {
            var type = StringProp(item, "type");
            // The type is compared exactly and case-sensitively, so only "income" qualifies;
            // "Income" is skipped.
            if (type == "income")
            {
                var id = Int64Prop(item, "id");
                var name = StringProp(item, "name");
                // Subjects need a positive id and a non-blank name, so an entry missing either
                // never reaches the dropdown.
                if (id > 0 && !string.IsNullOrWhiteSpace(name))
                    result.Add(new FinanceSubjectOption(id, name));
            }
        }
        
        return result;
    }

    /// <summary>新建/编辑工单类型</summary>
    public async Task SaveTicketTypeAsync(TicketTypeAdminInput input, CancellationToken token = default)
    {
        // An Id of 0 marks a new type and goes to the create endpoint.
        if (input.Id > 0)
            await Send(new HttpRequestMessage(HttpMethod.Post, BaseUrl + "/api/logistics-info/ticket-types/" + input.Id) { Content = Json(input) }, token);
        else
            await Send(new HttpRequestMessage(HttpMethod.Post, BaseUrl + "/api/logistics-info/ticket-types") { Content = Json(input) }, token);
    }

    /// <summary>获取类型的必填字段列表</summary>
    public async Task<IReadOnlyList<TicketCompletionField>> GetTicketCompletionFieldsAsync(long typeId, CancellationToken token = default)
    {
        // Completion fields for one ticket type, read through the same UnwrapPage path as the
        // subject list.
        var value = await GetRaw($"/logistics-info/ticket-types/{typeId}/completion-fields", token);
        var (arr, _) = UnwrapPage(value);
        // Each item is mapped by TicketCompletionField in server order.
        return arr.EnumerateArray().Select(TicketCompletionField).ToArray();
    }

    /// <summary>删除工单类型</summary>
    public async Task DeleteTicketTypeAsync(long id, CancellationToken token = default)
    {
        // Type deletion is a DELETE by id.
        await Send(new HttpRequestMessage(HttpMethod.Delete, BaseUrl + "/api/logistics-info/ticket-types/" + id), token);
    }

    // ============================================================
    // 工单创建 / 更新 / 流转
    // ============================================================

    /// <summary>创建大工单（一次可创建多个子工单）</summary>
    public async Task CreateTicketAsync(TicketCreateInput input, CancellationToken token = default)
    {
        // One post carries the whole TicketCreateInput, including all its sub-tickets.
        await Send(new HttpRequestMessage(HttpMethod.Post, BaseUrl + "/api/logistics-info/tickets") { Content = Json(input) }, token);
    }

    /// <summary>给已有大工单新增子工单</summary>
    public async Task CreateSubTicketAsync(long ticketId, TicketCreateSubInput input, CancellationToken token = default)
    {
        // The parent ticket id goes in the path and the new sub-ticket data in the body.
        await Send(new HttpRequestMessage(HttpMethod.Post, BaseUrl + $"/api/logistics-info/tickets/{ticketId}/sub-tickets") { Content = Json(input) }, token);
    }

    /// <summary>更新大工单的分类（工单类型）</summary>
    public async Task UpdateTicketClassificationAsync(long id, long ticketTypeId, CancellationToken token = default)
    {
        // PATCH is built with new HttpMethod("PATCH"), and the body holds only ticketTypeId.
        await Send(new HttpRequestMessage(new HttpMethod("PATCH"), BaseUrl + "/api/logistics-info/tickets/" + id + "/classification") { Content = Json(new { ticketTypeId }) }, token);
    }

    /// <summary>更新大工单的备注（所有角色均可操作）</summary>
    public async Task UpdateTicketAsync(long id, string? remark, CancellationToken token = default)
    {
        // Only the remark is sent, so this call changes nothing else on the ticket.
        await Send(new HttpRequestMessage(HttpMethod.Post, BaseUrl + "/api/logistics-info/tickets/" + id) { Content = Json(new { remark }) }, token);
    }

    /// <summary>删除工单（需要权限）</summary>
    public async Task DeleteTicketAsync(long id, CancellationToken token = default)
    {
        await Send(new HttpRequestMessage(HttpMethod.Delete, BaseUrl + "/api/logistics-info/tickets/" + id), token);
    }

    /// <summary>大工单操作：状态流转 / 转交</summary>
    public async Task TicketActionAsync(long id, string action, TicketActionInput input, CancellationToken token = default)
    {
        // The action string becomes the last path segment exactly as given, without escaping, so
        // it must be a valid route segment.
        await Send(new HttpRequestMessage(HttpMethod.Post, BaseUrl + $"/api/logistics-info/tickets/{id}/{action}") { Content = Json(input) }, token);
    }

    /// <summary>子工单流转（提交/完结/评价）</summary>
    public async Task SubTicketActionAsync(long id, string action, TicketActionInput input, CancellationToken token = default)
    {
        // Sub-ticket actions use the same pattern under /sub-tickets.
        await Send(new HttpRequestMessage(HttpMethod.Post, BaseUrl + $"/api/logistics-info/sub-tickets/{id}/{action}") { Content = Json(input) }, token);
    }

    /// <summary>获取单据附件列表（文件上传：完工文件/评价文件）</summary>
    public async Task<IReadOnlyList<TicketAttachment>> GetTicketAttachmentsAsync(long id, CancellationToken token = default)
    {
        // The attachment list is unwrapped and mapped in server order.
        var value = await GetRaw("/logistics-info/sub-tickets/" + id + "/attachments", token);
        var (arr, _) = UnwrapPage(value);
        return arr.EnumerateArray().Select(TicketAttachment).ToArray();
    }

    /// <summary>子工单上传附件</summary>
    public async Task UploadTicketAttachmentAsync(long id, string filePath, bool completionFile = false, CancellationToken token = default)
    {
        // The whole file is read into memory before upload, so memory use grows with file size.
        var bytes = await File.ReadAllBytesAsync(filePath, token);
        var fileName = Path.GetFileName(filePath);
        // The multipart content and its file part are disposed when the method returns, after Send
        // has finished with them.
        using var content = new MultipartFormDataContent();
        using var file = new ByteArrayContent(bytes);
        // The form field is named "files" and carries the local file name, stripped of its
        // directory.
        content.Add(file, "files", fileName);
        var path = "/logistics-info/sub-tickets/" + id + "/attachments";
        // When completionFile is set, the upload is flagged as a completion file through the query
        // string.
        if (completionFile) path += "?completionFile=true";
        // Unlike GetRaw paths, this URL adds /api itself.
        var req = new HttpRequestMessage(HttpMethod.Post, BaseUrl + "/api" + path) { Content = content };
        await Send(req, token);
    }

    /// <summary>删除工单附件（需要文件所有权）</summary>
    public async Task DeleteTicketAttachmentAsync(long subTicketId, long attachmentId, CancellationToken token = default)
    {
        // Both ids are in the path; the server checks ownership of the file.
        await Send(new HttpRequestMessage(HttpMethod.Delete, BaseUrl + $"/api/logistics-info/sub-tickets/{subTicketId}/attachments/{attachmentId}"), token);
    }

    /// <summary>下载工单附件（需要文件所有权），返回本地临时文件路径</summary>
    public async Task<string?> DownloadTicketAttachmentAsync(long subTicketId, TicketAttachment attachment, CancellationToken token = default)
    {
        // 若附件有直接 URL（FileUrl，读自 fileUrl、adminFileUrl 或 mediaUrl），直接使用
        var directUrl = attachment.FileUrl;

        // The direct URL is appended to BaseUrl, so it must be a server-relative path.
        var url = !string.IsNullOrEmpty(directUrl)
            ? BaseUrl + directUrl
            // 否则使用下载接口地址
            : $"{BaseUrl}/api/logistics-info/sub-tickets/{subTicketId}/attachments/{attachment.Id}/download";

        // The file is saved to a temporary file named for the attachment, and its path is returned
        // for the caller to open, copy and later delete.
        using var response = await http.GetAsync(url, token);
        // A failing status stops here, before any temp file is written.
        await EnsureSuccessAsync(response, token);
        // The temp name joins the attachment id and the file name with any directory removed. For
        // example, attachment 7 named "docs/a.pdf" becomes IMTicketAttachment_7_a.pdf, and a
        // second download of it overwrites the first.
        var path = Path.Combine(Path.GetTempPath(), $"IMTicketAttachment_{attachment.Id}_{Path.GetFileName(attachment.FileName)}");
        File.WriteAllBytes(path, await response.Content.ReadAsByteArrayAsync());
        // The shown code always returns a path or throws; it never returns null.
        return path;
    }
}
