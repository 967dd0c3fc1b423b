/*
 * Handles the payment application workflow: list, order and account lookups, detail, create,
 * update, cancel, delete, approve, reject, batch approve, pay, and attachment upload and download.
 * Reads take the owned legacy route when RequiresOwnedListFallback holds and map loose rows with
 * the Of helpers; otherwise they call the Effective typed endpoints. Writes go through
 * SendTypedWriteAsync with a final false argument and throw InvalidOperationException with the
 * server's failure message or a fixed text. Where the direct-write test is made, the other branch
 * often posts to a fixed payment-applications path and repeats the arguments in both query and
 * body. Attachments use raw multipart POSTs and GETs through ExecuteRequestWithRetryAsync.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace IntegratedManagement.Client;

internal sealed partial class ClientApi
{
    public async Task<PaymentApplicationPage> GetPaymentApplicationsAsync(int page, int limit, string? keyword, string? status, long? accountId, string? payDate, string? startDate, string? endDate, CancellationToken token = default)
    {
        var d = InitializeReadDispatchDomain(_input.ServerUrl); int? to = await GetReadRequestTimeoutMsAsync(GetOwnedListPageSizeHint(limit)).ConfigureAwait(false);
        // Limit is sent as a filter as well as being used for paging.
        var body = new Dictionary<string, string?>(); AddFilter(body, "keyword", keyword); AddFilter(body, "status", status); AddFilter(body, "accountId", accountId); AddFilter(body, "payDate", payDate); AddFilter(body, "startDate", startDate); AddFilter(body, "endDate", endDate); AddFilter(body, "limit", limit);
        if (RequiresOwnedListFallback(d.ControllerBaseUrl, d.SharedDomain, d.OwnedDomain, "/payment/legacy/payApply/list", "/prod-api/payApply/list", "/prod-api/api/finance/payment-applications"))
        { int ps=GetOwnedListPageSizeHint(limit); var loose=await SendOwnedListPageAsync(new("/payment/legacy/payApply/list",new("GET"),new("finance"),new(nameof(GetPaymentApplicationsAsync))),body,page,ps,to,token).ConfigureAwait(false); if(loose is null) return new PaymentApplicationPage(); var data=Array.ConvertAll(loose.data??[],PaymentApplicationRowOf); int total=DynamicLooseCodec.TryReadInt(loose.JsonValue,"totalCount")!??data.Length; return new PaymentApplicationPage(data.ToList(),total,data.Sum(row=>row.Amount),0,0,0,0,0,page,limit); }
        // The direct route posts the list body, and the wrapper supplies the totals and status
        // counts.
        var r=await SendTypedReadAsync<GatewayAnswers.FinanceRaw.PayApplyWrapper>(new ClientApiRequestScope(EffectivePaymentApplicationsPath(),CreateHttpPost(),CreateApiModule("finance"),CreateApiOperation(nameof(GetPaymentApplicationsAsync))),CreateExactUri(_input.ServerUrl,EffectivePaymentApplicationsPath()),SharedReadRequestTimeout,token,BuildOwnedListBody(page,limit,body)).ConfigureAwait(false);
        if(!r.IsSuccess||r.Data is not {} w) return new PaymentApplicationPage();
        var rows=w.data??[];
        return new PaymentApplicationPage(rows.ToList(),w.total??rows.Length,w.totalAmount,w.pendingAmount,w.pendingCount,w.approvedCount,w.rejectedCount,w.cancelledCount,page,limit);
    }

    public async Task<IReadOnlyList<PaymentOrderOption>> GetPaymentOrdersAsync(CancellationToken token = default)
    {
        var d = InitializeReadDispatchDomain(_input.ServerUrl);
        // On the fallback route orders come from one page of up to 100 rows; the direct route
        // posts an empty filter dictionary.
        if(RequiresOwnedListFallback(d.ControllerBaseUrl,d.SharedDomain,d.OwnedDomain,"/orderManagement/legacy/orderManagement/queryOrderList","/prod-api/orderManagement/queryOrderList","/prod-api/api/finance/payment-orders")){var loose=await SendOwnedListPageAsync(new("/orderManagement/legacy/orderManagement/queryOrderList",new("GET"),new("finance"),new(nameof(GetPaymentOrdersAsync))),new Dictionary<string,string?>(),1,100,null,token).ConfigureAwait(false);return loose?.data is{Length:>0}?Array.ConvertAll(loose.data,PaymentOrderOptionOf):[];}
        var r=await SendTypedReadAsync<PaymentOrderOption[]>(new ClientApiRequestScope(EffectivePaymentOrdersPath(),CreateHttpPost(),CreateApiModule("finance"),CreateApiOperation(nameof(GetPaymentOrdersAsync))),CreateExactUri(_input.ServerUrl,EffectivePaymentOrdersPath()),SharedReadRequestTimeout,token,new Dictionary<string,string?>()).ConfigureAwait(false);
        return r.IsSuccess&&r.Data is{Length:>0}?r.Data:[];
    }

    public async Task<IReadOnlyList<PaymentAccountOption>> GetPaymentAccountsAsync(CancellationToken token = default)
    {
        var d=InitializeReadDispatchDomain(_input.ServerUrl);
        // The fallback reads the same account endpoint as the finance account list but maps rows
        // with PaymentAccountOptionOf; the direct route is a GET.
        if(RequiresOwnedListFallback(d.ControllerBaseUrl,d.SharedDomain,d.OwnedDomain,"/financeManagement/queryFinanceAccount","/prod-api/financeManagement/queryFinanceAccount","/prod-api/api/finance/payment-accounts")){var loose=await SendOwnedListPageAsync(new("/financeManagement/queryFinanceAccount",new("GET"),new("finance"),new(nameof(GetPaymentAccountsAsync))),new Dictionary<string,string?>(),1,100,null,token).ConfigureAwait(false);return loose?.data is{Length:>0}?Array.ConvertAll(loose.data,PaymentAccountOptionOf):[];}
        var r=await SendTypedReadAsync<PaymentAccountOption[]>(new ClientApiRequestScope(EffectivePaymentAccountsPath(),CreateHttpGet(),CreateApiModule("finance"),CreateApiOperation(nameof(GetPaymentAccountsAsync))),CreateExactUri(_input.ServerUrl,EffectivePaymentAccountsPath()),SharedReadRequestTimeout,token).ConfigureAwait(false);
        return r.IsSuccess&&r.Data is{Length:>0}?r.Data:[];
    }

    public async Task<PaymentApplicationDetail?> GetPaymentApplicationAsync(long id, CancellationToken token = default)
    {
        var d=InitializeReadDispatchDomain(_input.ServerUrl);
        // The id is written with the invariant culture, so it contains no group separators.
        var body=new Dictionary<string,string?>{["id"]=id.ToString(System.Globalization.CultureInfo.InvariantCulture)};
        // The fallback asks the list helper for a single-row page and uses the first row, or null
        // when there is none.
        if(RequiresOwnedListFallback(d.ControllerBaseUrl,d.SharedDomain,d.OwnedDomain,"/payment/legacy/payApply/get","/prod-api/payApply/get","/prod-api/api/finance/payment-applications/get")){var loose=await SendOwnedListPageAsync(new("/payment/legacy/payApply/get",new("GET"),new("finance"),new(nameof(GetPaymentApplicationAsync))),body,1,1,null,token).ConfigureAwait(false);return loose?.data?.FirstOrDefault() is{}raw?PaymentApplicationDetail(raw):null;}
        var r=await SendTypedReadAsync<GatewayAnswers.FinanceRaw.PayApplyRow>(new ClientApiRequestScope(EffectivePaymentApplicationGetPath(),CreateHttpGet(),CreateApiModule("finance"),CreateApiOperation(nameof(GetPaymentApplicationAsync))),CreateExactUri(_input.ServerUrl,$"{EffectivePaymentApplicationGetPath()}?id={id.ToString(System.Globalization.CultureInfo.InvariantCulture)}"),SharedReadRequestTimeout,token).ConfigureAwait(false);
        if(!r.IsSuccess||r.Data is null) return null;
        // The typed row is serialised back into a JsonElement and wrapped, so one
        // PaymentApplicationDetail mapper serves both routes.
        var row=new DynamicLooseValue(System.Text.Json.JsonSerializer.SerializeToElement(r.Data));return PaymentApplicationDetail(row);
    }

    public async Task<long> CreatePaymentApplicationAsync(PaymentApplicationInput input, CancellationToken token = default)
    {
        var path=EffectivePaymentApplicationsPath();
        // Creation does not check the route; Created turns the write result into the new id.
        return Created(await SendTypedWriteAsync<PaymentApplicationInput,JsonElement?>(new ClientApiRequestScope(path,CreateHttpPost(),CreateApiModule("finance"),CreateApiOperation(nameof(CreatePaymentApplicationAsync))),CreateExactUri(_input.ServerUrl,path),input,SharedWriteRequestTimeout,token,false).ConfigureAwait(false));
    }

    public async Task UpdatePaymentApplicationAsync(long id, PaymentApplicationInput input, CancellationToken token = default)
    {
        var d=InitializeRequestDispatchDomain(_input.ServerUrl);
        var scope=new ClientApiRequestScope(EffectivePaymentApplicationUpdatePath(),CreateHttpPost(),CreateApiModule("finance"),CreateApiOperation(nameof(UpdatePaymentApplicationAsync)));
        // Both routes post to the same update URL. The direct route builds its body with
        // ToSharedBody, and the other route sends Remark as payReason.
        object body=ShouldUseDirectWritePath(d.SharedDomain)?ToSharedBody(id,input):new{id,orderId=input.OrderId,paymentTerm=input.PaymentTerm,payReason=input.Remark,amount=input.Amount,accountId=input.AccountId,payDate=input.PayDate};
        var r=await SendTypedWriteAsync<object,JsonElement?>(scope,CreateExactUri(_input.ServerUrl,EffectivePaymentApplicationUpdatePath()),body,SharedWriteRequestTimeout,token,false).ConfigureAwait(false);
        if(!r.IsSuccess)throw new InvalidOperationException(r.FailureMessage is{Length:>0}?r.FailureMessage:"更新付款申请失败");
    }

    /// <summary>
    /// Cancellation sends an empty object with the id in the query, a 10-second timeout and the
    /// final false argument.
    /// </summary>
    public async Task CancelPaymentApplicationAsync(long id, CancellationToken token = default) { var r=await SendTypedWriteAsync<object?,object?>(new ClientApiRequestScope(EffectivePaymentApplicationCancelPath(),CreateHttpPost(),CreateApiModule("finance"),CreateApiOperation(nameof(CancelPaymentApplicationAsync))),CreateExactUri(_input.ServerUrl,$"{EffectivePaymentApplicationCancelPath()}?id={id.ToString(System.Globalization.CultureInfo.InvariantCulture)}"),new{},TimeSpan.FromSeconds(10),token,false).ConfigureAwait(false); if(!r.IsSuccess)throw new InvalidOperationException(r.FailureMessage is{Length:>0}?r.FailureMessage:"取消付款申请失败"); }
    /// <summary>
    /// Deletion follows the same pattern as cancellation, on the remove path.
    /// </summary>
    public async Task DeletePaymentApplicationAsync(long id, CancellationToken token = default) { var r=await SendTypedWriteAsync<object?,object?>(new ClientApiRequestScope(EffectivePaymentApplicationRemovePath(),CreateHttpPost(),CreateApiModule("finance"),CreateApiOperation(nameof(DeletePaymentApplicationAsync))),CreateExactUri(_input.ServerUrl,$"{EffectivePaymentApplicationRemovePath()}?id={id.ToString(System.Globalization.CultureInfo.InvariantCulture)}"),new{},TimeSpan.FromSeconds(10),token,false).ConfigureAwait(false); if(!r.IsSuccess)throw new InvalidOperationException(r.FailureMessage is{Length:>0}?r.FailureMessage:"删除付款申请失败"); }

    public async Task ApprovePaymentApplicationAsync(long id, string? remarks, CancellationToken token = default)
    {
        var d=InitializeRequestDispatchDomain(_input.ServerUrl);
        var body=new{id,remarks=remarks??""};
        // The direct route posts to the Effective approve path with SharedWriteRequestTimeout. The
        // other route puts id and remarks in both the query and the body with a 10-second timeout.
        // A null remark becomes an empty string in the body but is passed as null to the query
        // builder.
        var r=await (ShouldUseDirectWritePath(d.SharedDomain)?SendTypedWriteAsync<object,JsonElement?>(new ClientApiRequestScope(EffectivePaymentApprovePath(),CreateHttpPost(),CreateApiModule("finance"),CreateApiOperation(nameof(ApprovePaymentApplicationAsync))),CreateSharedApiUri(_input.ServerUrl,EffectivePaymentApprovePath()),body,SharedWriteRequestTimeout,token,false):SendTypedWriteAsync<object,JsonElement?>(new ClientApiRequestScope("/prod-api/api/finance/payment-applications/approve",CreateHttpPost(),CreateApiModule("finance"),CreateApiOperation(nameof(ApprovePaymentApplicationAsync))),CreateApiUri(_input.ServerUrl,"/prod-api/api/finance/payment-applications/approve",BuildQueryString(("id",id),("remarks",remarks))),body,TimeSpan.FromSeconds(10),token,false)).ConfigureAwait(false);
        if(!r.IsSuccess)throw new InvalidOperationException(r.FailureMessage is{Length:>0}?r.FailureMessage:"审批失败");
    }

    /// <summary>
    /// Rejection does not check the route and always posts to the fixed reject path.
    /// </summary>
    public async Task RejectPaymentApplicationAsync(long id, string? remarks, CancellationToken token = default) { var r=await SendTypedWriteAsync<object,JsonElement?>(new ClientApiRequestScope("/prod-api/api/finance/payment-applications/reject",CreateHttpPost(),CreateApiModule("finance"),CreateApiOperation(nameof(RejectPaymentApplicationAsync))),CreateApiUri(_input.ServerUrl,"/prod-api/api/finance/payment-applications/reject",BuildQueryString(("id",id),("remarks",remarks))),new{id,remarks=remarks??""},TimeSpan.FromSeconds(10),token,false).ConfigureAwait(false); if(!r.IsSuccess)throw new InvalidOperationException(r.FailureMessage is{Length:>0}?r.FailureMessage:"驳回失败"); }

    public async Task<PaymentBatchApprovalResult> BatchApprovePaymentApplicationsAsync(IReadOnlyList<long> ids, string? remarks, CancellationToken token = default)
    {
        var d=InitializeRequestDispatchDomain(_input.ServerUrl);
        var body=new{ids,remarks=remarks??""};
        // On the direct route the server's batch result is returned as is, and a missing result
        // throws.
        if(ShouldUseDirectWritePath(d.SharedDomain)){var result=await SendTypedWriteAsync<object,PaymentBatchApprovalResult>(new ClientApiRequestScope(EffectivePaymentBatchApprovePath(),CreateHttpPost(),CreateApiModule("finance"),CreateApiOperation(nameof(BatchApprovePaymentApplicationsAsync))),CreateSharedApiUri(_input.ServerUrl,EffectivePaymentBatchApprovePath()),body,SharedWriteRequestTimeout,token,false).ConfigureAwait(false);if(result.IsSuccess&&result.Data is not null)return result.Data;throw new InvalidOperationException(result.FailureMessage is{Length:>0}?result.FailureMessage:"批量审批失败");}
        // The other route hands the ids and the remarks, with null replaced by an empty string, to
        // SendWriteAndNormalizeOwnedBatchAsync, which builds the result.
        return await SendWriteAndNormalizeOwnedBatchAsync(d.ControllerBaseUrl,ids,remarks??"",token).ConfigureAwait(false);
    }

    public async Task PayPaymentApplicationAsync(long id, long accountId, string? date, string? remarks, CancellationToken token = default)
    {
        var d=InitializeRequestDispatchDomain(_input.ServerUrl);
        // On the direct route a null date or null remarks become empty strings in the typed
        // request.
        if(ShouldUseDirectWritePath(d.SharedDomain)){var req=new PaymentApplicationPayRequest(id,accountId,date??"",remarks??"");var sr=await SendTypedWriteAsync<PaymentApplicationPayRequest,JsonElement?>(new ClientApiRequestScope(EffectivePaymentPayPath(),CreateHttpPost(),CreateApiModule("finance"),CreateApiOperation(nameof(PayPaymentApplicationAsync))),CreateSharedApiUri(_input.ServerUrl,EffectivePaymentPayPath()),req,SharedWriteRequestTimeout,token,false).ConfigureAwait(false);if(!sr.IsSuccess)throw new InvalidOperationException(sr.FailureMessage is{Length:>0}?sr.FailureMessage:"付款失败");return;}
        var path="/prod-api/api/finance/payment-applications/pay";
        // The other route repeats id, accountId, date and remarks in both the query and the body.
        var r=await SendTypedWriteAsync<object,JsonElement?>(new ClientApiRequestScope(path,CreateHttpPost(),CreateApiModule("finance"),CreateApiOperation(nameof(PayPaymentApplicationAsync))),CreateApiUri(_input.ServerUrl,path,BuildQueryString(("id",id),("accountId",accountId),("date",date),("remarks",remarks))),new{id,accountId,date=date??"",remarks=remarks??""},TimeSpan.FromSeconds(10),token,false).ConfigureAwait(false);
        if(!r.IsSuccess)throw new InvalidOperationException(r.FailureMessage is{Length:>0}?r.FailureMessage:"付款失败");
    }

    public async Task UploadPaymentAttachmentAsync(long id, string filePath, CancellationToken token = default)
    {
        // Uploads go to the Effective upload path on the direct route, and to uploadAttachment
        // under the controller base URL otherwise.
        var d=InitializeRequestDispatchDomain(_input.ServerUrl);string path=ShouldUseDirectWritePath(d.SharedDomain)?EffectivePaymentUploadPath():$"{d.ControllerBaseUrl}payApplyTemplate/uploadAttachment";
        // The id is sent as a text part ahead of the file part. The file is opened with
        // FileShare.Read and stays open until the method returns.
        string boundaryText="----RequestBoundary"+Guid.NewGuid().ToString("N");using var body=new MultipartFormDataContent(boundaryText);body.Add(CreateOptionalTextContent(id),"id");using var fs=new FileStream(filePath,FileMode.Open,FileAccess.Read,FileShare.Read);var fileContent=new StreamContent(fs);fileContent.Headers.ContentType=new System.Net.Http.Headers.MediaTypeHeaderValue("application/octet-stream");body.Add(fileContent,"file",Path.GetFileName(filePath));
        // The upload reuses InvoiceFileUploadTimeout and is sent with the retry flag false.
        var r=await ExecuteRequestWithRetryAsync((timeout,ct)=>SendHttpAsync(()=>httpCl.PostAsync(path,body,ct),timeout,ct),InvoiceFileUploadTimeout,false,token).ConfigureAwait(false);if(!r.IsSuccess||r.Response is null)throw new InvalidOperationException(r.FailureMessage is{Length:>0}?r.FailureMessage:"上传附件失败");
    }

    public async Task<string?> DownloadPaymentAttachmentAsync(long id, long attachmentId, string fileName, string? legacyUrl = null, bool isLocal = true, CancellationToken token = default)
    {
        // The direct route passes id and attachmentId as query parameters, while the other route
        // puts them in the URL path.
        var d=InitializeRequestDispatchDomain(_input.ServerUrl);string path=ShouldUseDirectWritePath(d.SharedDomain)?$"{EffectivePaymentAttachmentPath()}?id={id}&attachmentId={attachmentId}":$"{d.ControllerBaseUrl}payApplyTemplate/previewOrDownloadAttachment/{id}/{attachmentId}";
        // Only a missing response returns null. A blank fileName is saved as "attachment", and the
        // download folder is created if it does not exist yet.
        var r=await ExecuteRequestWithRetryAsync((timeout,ct)=>SendHttpAsync(()=>httpCl.GetAsync(path,ct),timeout,ct),InvoiceFileUploadTimeout,true,token).ConfigureAwait(false);if(r.Response is null)return null;using var rsp=r.Response;var folder=PathService.GetFixedDownloadDirectory();Directory.CreateDirectory(folder);string saveName=string.IsNullOrWhiteSpace(fileName)?"attachment":fileName;var filePath=Path.Combine(folder,saveName);
        // Text-like content is decoded as UTF-8 and written as "attachment" plus the guessed
        // extension instead of the given name; anything else is written as raw bytes under
        // saveName. An existing file with the same name is overwritten, and the method returns the
        // folder rather than the file path.
        byte[] content=await rsp.Content.ReadAsByteArrayAsync().ConfigureAwait(false);string? contentType=rsp.Content.Headers.ContentType?.MediaType;var ext=GuessExtByContentType(rsp);if(IsTextLike(content,contentType,ext)){filePath=Path.Combine(folder,"attachment"+ext);string t=System.Text.Encoding.UTF8.GetString(content);await System.IO.File.WriteAllTextAsync(filePath,t,token).ConfigureAwait(false);return Path.GetDirectoryName(filePath);}else{await System.IO.File.WriteAllBytesAsync(filePath,content,token).ConfigureAwait(false);return Path.GetDirectoryName(filePath);}
    }
}
