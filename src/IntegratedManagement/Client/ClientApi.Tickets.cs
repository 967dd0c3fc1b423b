/*
 * Sub-ticket workflow calls for the ticket management page, plus a direct field update and an
 * attachment download. Receive, withdraw, status change and the start-approval decisions each pack
 * their inputs into a TicketActionInput and pass it, with an action name, to SubTicketActionAsync.
 * A completing status change first uploads its files, then sends the status action. Field values
 * are posted straight to the sub-ticket's route, and an attachment is copied into a new temp file
 * whose path is returned.
 */
using System.Text.Json;

namespace IntegratedManagement.Client;

internal sealed partial class ClientApi : IDisposable
{
    // ============================================================
    // 子工单流转（工单管理页）
    // ============================================================

    /// <summary>接收子工单</summary>
    public Task ReceiveTicketAsync(long id, long userId, CancellationToken token = default)
        => SubTicketActionAsync(id, "receive", new TicketActionInput(AssigneeId: userId), token);

    /// <summary>退回子工单（附原因）</summary>
    public Task WithdrawTicketAsync(long id, long userId, string reason, CancellationToken token = default)
        => SubTicketActionAsync(id, "withdraw", new TicketActionInput(AssigneeId: userId, Reason: reason), token);

    /// <summary>子工单改状态；完结时先上传完成文件，再提交完成说明、完成字段与商标明细</summary>
    public async Task UpdateSubTicketStatusAsync(long id, long userId, string status, string description, Dictionary<string, string>? completionValues, List<string> completionFiles, List<TicketTrademarkItem>? trademarkItems, CancellationToken token = default)
    {
        // Files are uploaded one at a time, each awaited, before the status action. If an upload
        // throws, the status change is never sent, and uploads already made are not undone here.
        foreach (var file in completionFiles)
            await UploadTicketAttachmentAsync(id, file, true, token);
        // CompletionValues goes in through the object initializer, not the constructor. A null
        // dictionary is passed on as null.
        await SubTicketActionAsync(id, "status", new TicketActionInput(AssigneeId: userId, Status: status, ProgressDescription: description, TrademarkItems: trademarkItems) { CompletionValues = completionValues }, token);
    }

    /// <summary>通过开工审批，并指定下一步处理人与截止时间</summary>
    public Task ApproveStartApprovalAsync(long id, long? approverId, string? comment, string? deadline, CancellationToken token = default)
        => SubTicketActionAsync(id, "approve-start", new TicketActionInput(AssigneeId: approverId, Comment: comment, Deadline: deadline), token);

    /// <summary>驳回开工审批</summary>
    public Task RejectStartApprovalAsync(long id, string? comment, CancellationToken token = default)
        => SubTicketActionAsync(id, "reject-start", new TicketActionInput(Reason: comment), token);

    /// <summary>按字段名更新子工单的值</summary>
    public async Task UpdateTicketSubValueAsync(long id, Dictionary<string, object?> values, CancellationToken token = default)
    {
        // The sub-ticket id is appended to the route, so id 42 posts the JSON dictionary to
        // BaseUrl + "/api/logistics-info/sub-tickets/42".
        await Send(new HttpRequestMessage(HttpMethod.Post, BaseUrl + "/api/logistics-info/sub-tickets/" + id) { Content = Json(values) }, token);
    }

    /// <summary>
    /// The caller owns the returned temp file; nothing here deletes it.
    /// </summary>
    public async Task<string> DownloadAttachmentToTempFileAsync(long subTicketId, TicketAttachment attachment, CancellationToken token = default)
    {
        using var response = await _http.GetAsync($"{baa.dvb.aOi()}{subTicketId}{baa.dvb.aOf()}{attachment.Id}", token);
        // A failed status throws before any file is created.
        await EnsureSuccessAsync(response, token);
        // The extension comes from the bare file name, so a directory part in FileName is ignored.
        // "scan.pdf" gives ".pdf", and a name without an extension gives "".
        var ext = Path.GetExtension(Path.GetFileName(attachment.FileName));
        // A fresh Guid in the name keeps repeated downloads of the same attachment from
        // overwriting each other.
        var path = Path.Combine(Path.GetTempPath(), $"{baa.dvb.aOV()}{subTicketId}{baa.dvb.sC()}{Guid.NewGuid().ToString(baa.dvb.Gd())}{ext}");
        using var file = File.Create(path);
        // If the copy fails or is cancelled, the partly written file stays at path and the path is
        // not returned.
        await response.Content.CopyToAsync(file, token);
        return path;
    }
}
