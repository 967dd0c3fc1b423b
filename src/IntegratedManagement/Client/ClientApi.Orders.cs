using System.Net.Http.Json;

namespace IntegratedManagement.Client;

/// <summary>
/// The order reviews the order page sends that the order family of ClientApi.OrdersAndArchives lacks: one order's review
/// with its remark, and a batch review (approve or reject) with one remark for all. Both go to the
/// order's review route of ApproveOrderAsync ({Ib}{id}{Ic}), carrying the decision and the remark.
/// </summary>
internal sealed partial class ClientApi
{
    public async Task ApproveOrderAsync(long id, string comment, bool approve = true, CancellationToken token = default)
    {
        await EnsureLoginAsync(baa.dvb.Ia()).ConfigureAwait(false);
        await SendRestAsync<object>(new HttpRequestMessage(HttpMethod.Put, $"{baa.dvb.Ib()}{id}{baa.dvb.Ic()}") { Content = JsonContent.Create(new { approve, comment }) },
            token).ConfigureAwait(false);
    }

    /// <summary>Reviews each order in turn; the first refusal stops the batch and is thrown.</summary>
    public async Task BatchOrderAsync(List<long> ids, bool approve, string comment, CancellationToken token = default)
    {
        foreach (var id in ids)
            await ApproveOrderAsync(id, comment, approve, token).ConfigureAwait(false);
    }
}
