/*
 * Drives ClientApi's logistics-info calls against the shared collection server: receivables and
 * statements, ticket types and completion fields, income subjects, expense order options and file
 * attachments. Several tests change server state and then read it back. A statement moves from
 * pending to confirmed to settled, a ticket type is created and then renamed, and attachments are
 * uploaded, listed, downloaded and deleted. Local files go under the temp directory with GUID
 * names, and each source file is removed in a finally block, so a failed assertion leaves none
 * behind.
 */
namespace IntegratedManagement.Client.Tests;

/// <summary>
/// The logistics-info family of ClientApi (IntegratedManagement.Client.cs) against the stand-in:
/// receivables, ticket types, finance subjects, expense files and ticket attachments.
/// </summary>
[Collection(StandInCollection.Name)]
public class ClientApiLogisticsTests(StandInServer server)
{
    [Fact]
    public async Task GetReceivablesAsync_sends_the_filters_and_reads_the_page_its_rows_and_totals()
    {
        using var api = new ClientApi(server.Url);

        // Page 1 with a page size of 1, filtered by company name, a month-to-date range and the
        // "updated_at" sort. The filter matches two receivables, but List carries only the first.
        var page = await api.GetReceivablesAsync(1, 1, null, "北辰咨询工作室", null, null, null, null, false, false, "2026-01", "2026-12-31", "updated_at");

        Assert.Equal(2, page.Total);
        Assert.Equal(1, page.Limit);
        var row = Assert.Single(page.List);
        Assert.Equal(353, row.Id);
        Assert.Equal(12, row.CustomerId);
        Assert.Equal("北辰咨询工作室", row.CompanyName);
        // The amounts cover the whole filtered set, not just the page. The rate fits (2100 - 600)
        // / 2100 = 0.714285…, shown as a percentage rounded to 71.43.
        Assert.Equal(2100m, page.TotalAmount);
        Assert.Equal(600m, page.OutstandingAmount);
        Assert.Equal(71.43m, page.ReceiptRate);
        Assert.Contains(page.EmployeeOptions, option => option.Id == 1);
    }

    [Fact]
    public async Task An_error_status_becomes_a_ClientApiException_with_the_servers_message()
    {
        using var api = new ClientApi(server.Url);

        // Deleting an unknown remark id surfaces as ClientApiException with 404 and the server's
        // message.
        var error = await Assert.ThrowsAsync<ClientApiException>(() => api.DeleteFinanceRemarkAsync(999_999));

        Assert.Equal(404, error.StatusCode);
        Assert.Equal("financeRemarks 999999 not found", error.Message);
    }

    [Fact]
    public async Task A_statement_is_created_confirmed_and_settled_and_each_answer_is_read_with_its_entries()
    {
        using var api = new ClientApi(server.Url);

        // The statement is built from receivables 351 and 352, and each of the three calls returns
        // the statement together with its entries.
        var created = await api.CreateReceivableStatementAsync([351, 352]);
        var confirmed = await api.ConfirmReceivableStatementAsync(created.Statement.Id);
        var settled = await api.SettleReceivableStatementAsync(created.Statement.Id);

        Assert.Equal("pending", created.Statement.Status);
        // StatementNo is "ST" plus the id zero-padded to six digits, so id 7 would read
        // "ST000007".
        Assert.Equal($"ST{created.Statement.Id:D6}", created.Statement.StatementNo);
        Assert.Equal([351L, 352L], created.Entries.Select(entry => entry.Id));
        Assert.Equal(2, created.Statement.EntryCount);
        Assert.Equal("confirmed", confirmed.Statement.Status);
        Assert.Equal("settled", settled.Statement.Status);
        // After settling, no entry has any balance left.
        Assert.All(settled.Entries, entry => Assert.Equal(0m, entry.Balance));
    }

    [Fact]
    public async Task SaveTicketTypeAsync_creates_a_type_for_id_0_and_edits_the_type_of_a_positive_id()
    {
        using var api = new ClientApi(server.Url);
        // The GUID suffix makes the name unique, so the type can be found by name among types left
        // by other tests or earlier runs.
        var name = "type-" + Guid.NewGuid().ToString("N");

        // Id 0 asks for a create. The new id is then found by name, and passing it back with a new
        // name edits that same type instead of adding another.
        await api.SaveTicketTypeAsync(new TicketTypeAdminInput(0, name, 302, 1, 2, 2, 100m));
        var created = (await api.GetTicketTypeAdminListAsync()).List.Single(type => type.Name == name);
        await api.SaveTicketTypeAsync(new TicketTypeAdminInput(created.Id, name + "-edited", 302, 1, 2, 2, 100m));
        var types = (await api.GetTicketTypeAdminListAsync()).List;

        // The old name is gone and the edited type keeps the created id, which shows the second
        // save was an update.
        Assert.DoesNotContain(types, type => type.Name == name);
        Assert.Equal(created.Id, types.Single(type => type.Name == name + "-edited").Id);
    }

    [Fact]
    public async Task GetTicketCompletionFieldsAsync_reads_each_fields_required_flag_and_options()
    {
        using var api = new ClientApi(server.Url);

        // Ticket 371 has two completion fields. A field without choices comes back with an empty
        // Options list, not null.
        var fields = await api.GetTicketCompletionFieldsAsync(371);

        Assert.Equal(["bookNo", "taxType"], fields.Select(field => field.Key));
        Assert.True(fields[0].Required);
        Assert.Empty(fields[0].Options);
        Assert.False(fields[1].Required);
        Assert.Equal(["一般纳税人", "小规模纳税人"], fields[1].Options);
    }

    [Fact]
    public async Task GetIncomeSubjectsAsync_keeps_only_the_subjects_of_type_income()
    {
        using var api = new ClientApi(server.Url);

        // Of subjects 301–304, only 301 and 302 are of type income.
        var ids = (await api.GetIncomeSubjectsAsync()).Select(subject => subject.Id).ToList();

        Assert.Contains(301L, ids);
        Assert.Contains(302L, ids);
        Assert.DoesNotContain(303L, ids);
        Assert.DoesNotContain(304L, ids);
    }

    [Fact]
    public async Task GetExpenseOrderOptionsAsync_answers_no_orders_for_a_customer_id_of_0_without_asking_the_server()
    {
        // Nothing is expected to answer on port 9 of loopback, so an empty result here shows that
        // customer id 0 is answered locally without a request.
        using var api = new ClientApi("http://127.0.0.1:9");

        Assert.Empty(await api.GetExpenseOrderOptionsAsync(0));
    }

    [Fact]
    public async Task A_ticket_attachment_is_uploaded_listed_downloaded_to_a_local_file_and_deleted()
    {
        using var api = new ClientApi(server.Url);
        var path = Path.Combine(Path.GetTempPath(), "attachment-" + Guid.NewGuid().ToString("N") + ".txt");
        File.WriteAllText(path, "completion notes");
        try
        {
            // The attachment is listed under the uploaded file's local name, which is how it is
            // found below.
            await api.UploadTicketAttachmentAsync(382, path);
            var attachment = (await api.GetTicketAttachmentsAsync(382)).Single(item => item.FileName == Path.GetFileName(path));
            // The download returns the path of a local copy, which is read back and then deleted
            // within the try block.
            var downloaded = await api.DownloadTicketAttachmentAsync(382, attachment);
            await api.DeleteTicketAttachmentAsync(382, attachment.Id);

            Assert.Equal("completion notes", File.ReadAllText(downloaded!));
            Assert.DoesNotContain(await api.GetTicketAttachmentsAsync(382), item => item.Id == attachment.Id);
            File.Delete(downloaded!);
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public async Task DownloadTicketAttachmentAsync_takes_the_attachments_own_url_before_the_download_route()
    {
        using var api = new ClientApi(server.Url);
        var path = Path.Combine(Path.GetTempPath(), "expense-" + Guid.NewGuid().ToString("N") + ".txt");
        File.WriteAllText(path, "invoice");
        try
        {
            // The expense upload is not tied to a ticket. Its Url goes into a TicketAttachment
            // with id 0, so the download can succeed only by following that Url rather than the
            // ticket's route for an attachment id.
            var uploaded = await api.UploadExpenseAttachmentAsync(path);
            var downloaded = await api.DownloadTicketAttachmentAsync(382, new TicketAttachment(0, 382, "invoice.txt", uploaded.Url, 7, "text/plain", 1, ""));

            // The upload reports the local file name as Originalname.
            Assert.Equal(Path.GetFileName(path), uploaded.Originalname);
            Assert.Equal("invoice", File.ReadAllText(downloaded!));
            File.Delete(downloaded!);
        }
        finally
        {
            File.Delete(path);
        }
    }
}
