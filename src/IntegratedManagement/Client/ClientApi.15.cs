/*
 * Each method sends one HTTP DELETE through the shared _http client to a /api/v3 path built from
 * its arguments, then passes the response to HandleErrorResponseAsync before the using declaration
 * disposes it. None of them returns anything.
 */
namespace IntegratedManagement.Client
{
    internal sealed partial class ClientApi : IDisposable
    {
        public async Task DeleteSubTicketAttachmentAsync(long subTicketId, long attachmentId, CancellationToken token = default)
        {
            // The response stays alive until after HandleErrorResponseAsync has inspected it,
            // because the using declaration disposes it at the end of the method.
            using var res = await _http.DeleteAsync($"/api/v3/subTicket/{subTicketId}/attachments/{attachmentId}", token);
            await HandleErrorResponseAsync(res, token);
        }

        public async Task DeleteSubTicketAsync(long id, CancellationToken token = default)
        {
            using var res = await _http.DeleteAsync($"/api/v3/subTicket/{id}", token);
            await HandleErrorResponseAsync(res, token);
        }

        public async Task DeleteProgramVersionAsync(string id, long? archiveId, CancellationToken token = default)
        {
            // Null, empty or whitespace-only ids are rejected before any request is sent.
            if (string.IsNullOrWhiteSpace(id))
            {
                throw new ArgumentException($"'{nameof(id)}' は null または空白にすることはできません。");
            }

            // A null archiveId compares as not greater than zero, so null, zero and negatives all
            // omit the query; archiveId 5 gives "?archiveId=5".
            var query = archiveId > 0 ? $"?archiveId={archiveId}" : "";
            // Escaping keeps the id as one path segment, so an id such as "a/b" is sent as
            // "a%2Fb".
            using var res = await _http.DeleteAsync($"/api/v3/program-versions/{Uri.EscapeDataString(id)}{query}", token);
            await HandleErrorResponseAsync(res, token);
        }

        public async Task UpdateJournalRepoChangeDetailFieldsAsync(long id, CancellationToken token = default)
        {
            using var res = await _http.DeleteAsync($"/api/v3/journal-repo-003/{id}", token);
            await HandleErrorResponseAsync(res, token);
        }

        private async Task DeleteKbTicketByKbTicketIdAsync(long id, CancellationToken token = default)
        {
            using var res = await _http.DeleteAsync($"/api/v3/kb-tickets/{id}", token);
            await HandleErrorResponseAsync(res, token);
        }

        internal async Task DeleteRevisionAnnotations(long id, CancellationToken token)
        {
            using var res = await _http.DeleteAsync($"/api/v3/mogul-ap/annotation/{id}", token);
            await HandleErrorResponseAsync(res, token);
        }

        private async Task DeleteDraftAndScheduleByScheduleIdAsync(long id, CancellationToken token = default)
        {
            using var res = await _http.DeleteAsync($"/api/v3/draft-and-schedule/{id}", token);
            await HandleErrorResponseAsync(res, token);
        }

        internal async Task DeleteSnapshotAsync(string path)
        {
            // The path is appended as is, with no escaping and no separator, so it must bring its
            // own leading slash: "/abc" gives "/api/v3/snapshot/abc". No cancellation token is
            // passed, so this request cannot be cancelled.
            using var res = await _http.DeleteAsync("/api/v3/snapshot" + path);
            await HandleErrorResponseAsync(res);
        }

        private async Task DeleteRevisionAttachmentAsync(long id, CancellationToken token = default)
        {
            using var res = await _http.DeleteAsync($"/api/v3/revisions/{id}", token);
            await HandleErrorResponseAsync(res, token);
        }
    }
}
