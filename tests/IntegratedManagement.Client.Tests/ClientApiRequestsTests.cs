/*
 * Runs ClientApi's customer, industry, department and position requests against the shared
 * StandInServer and checks each answer against data that server holds. Every test builds its own
 * ClientApi with a using declaration, so that client is disposed when the test ends. The server is
 * shared through the collection, so writes made here, such as a new customer or a follow plan,
 * stay on it for later tests. The reads therefore pick rows out by id or title instead of
 * asserting whole lists.
 */
using System.IO;

namespace IntegratedManagement.Client.Tests;

/// <summary>
/// The request-builder family (ClientApi.CustomerManagement: customers, industries, departments, positions) against
/// the stand-in: one request and its answer per job, the failure path, and the rules its reads rest on.
/// </summary>
[Collection(StandInCollection.Name)]
public class ClientApiRequestsTests(StandInServer server)
{
    [Fact]
    public async Task GetDepartmentsAsync_reads_the_departments_the_server_holds()
    {
        using var api = new ClientApi(server.Url);

        var departments = await api.GetDepartmentsAsync();

        // Assert.Single with a predicate fails on no department with id 52 and also on two of
        // them, so the row must be unique as well as present.
        var department = Assert.Single(departments, item => item.Id == 52);
        Assert.Equal("财税服务部", department.Name);
        Assert.Equal(51, department.ParentId);
    }

    [Fact]
    public async Task A_failed_write_becomes_a_ClientApiException_with_the_servers_message()
    {
        using var api = new ClientApi(server.Url);

        // The server holds no department with this id, so the delete fails; the exception carries
        // the HTTP status and the server's own text as its Message.
        var failure = await Assert.ThrowsAsync<ClientApiException>(() => api.DeleteDepartmentAsync(999_999));

        Assert.Equal(404, failure.StatusCode);
        Assert.Equal("departments 999999 not found", failure.Message);
    }

    [Fact]
    public async Task A_created_customer_reads_back_by_the_id_the_answer_gives()
    {
        using var api = new ClientApi(server.Url);

        var id = await api.CreateCustomerAsync(new CustomerCreateRequest("东岭印务", "13900000099", "孙立", "B", "一般纳税人", IndustryId: 42));
        var customer = await api.GetCustomerAsync(id);

        Assert.True(id > 0);
        Assert.Equal("东岭印务", customer!.Name);
        Assert.Equal(42, customer.IndustryId);
    }

    [Fact]
    public async Task GetCustomerAsync_reads_the_neighbours_and_gives_null_for_the_failure_status()
    {
        using var api = new ClientApi(server.Url);

        var customer = await api.GetCustomerAsync(12);

        Assert.Equal("北辰咨询工作室", customer!.Name);
        Assert.Equal(13, customer.nextCustomerId);
        Assert.Equal(11, customer.previousCustomerId);
        // A customer the server doesn't hold comes back as null, not as the exception that a
        // failed delete raises.
        Assert.Null(await api.GetCustomerAsync(999_999));
    }

    [Fact]
    public async Task GetCustomersAsync_trims_the_keyword_and_sends_blank_filters_as_all()
    {
        using var api = new ClientApi(server.Url);

        // The keyword is padded on both sides, the second filter is blank and the third null;
        // getting only customer 12 shows the padding was trimmed and both empty filters matched
        // everything.
        var page = await api.GetCustomersAsync("  北辰 ", " ", null, 1, 20);

        var row = Assert.Single(page.Data);
        Assert.Equal(12, row.Id);
        Assert.Equal(1, page.Pagination!.Total);
    }

    [Fact]
    public async Task GetPositionsAsync_filters_by_a_trimmed_keyword_and_a_department_and_leaves_a_blank_keyword_out()
    {
        using var api = new ClientApi(server.Url);

        var accountants = await api.GetPositionsAsync(" 会计 ", 52, 1, 20);
        var firstPage = await api.GetPositionsAsync("  ", null, 1, 2);

        // The ids are sorted before comparing, because the order of the answer is not what this
        // test checks.
        Assert.Equal(new long[] { 62, 63 }, accountants.Data.Select(item => item.Id).OrderBy(id => id));
        Assert.Equal(2, firstPage.Data.Count);
        // A page size of 2 with a total of at least 3 shows that the total counts all matching
        // rows, not only the rows on this page.
        Assert.True(firstPage.Pagination!.Total >= 3);
    }

    [Fact]
    public async Task A_follow_plan_is_added_pending_and_completed()
    {
        using var api = new ClientApi(server.Url);

        await api.AddCustomerFollowPlanAsync(11, "年度续约", "确认续约意向", new DateTime(2027, 1, 5, 9, 30, 0));
        var plan = Assert.Single(await api.GetCustomerFollowPlansAsync(11), item => item.Title == "年度续约");
        await api.CompleteCustomerFollowPlanAsync(11, plan.Id);
        // The plans are read again after completing, because the first read's object still holds
        // the pending status that the assertion below expects.
        var done = Assert.Single(await api.GetCustomerFollowPlansAsync(11), item => item.Id == plan.Id);

        Assert.Equal("待跟进", plan.Status);
        Assert.Equal("青禾商贸有限公司", plan.CustomerName);
        Assert.Equal("已完成", done.Status);
    }

    [Fact]
    public async Task Customer_assets_refuse_plain_http_and_foreign_paths_before_any_request()
    {
        using var api = new ClientApi(server.Url);

        await Assert.ThrowsAsync<InvalidDataException>(() => api.ReadCustomerImageAsync(11, "http://127.0.0.1/file.png"));
        await Assert.ThrowsAsync<InvalidDataException>(() => api.DownloadCustomerFileAsync(11, "other/11/file.png"));
    }

    [Fact]
    public async Task A_status_sync_without_a_valid_id_sends_nothing()
    {
        using var api = new ClientApi(server.Url);

        // Zero and negative ids are all invalid, so a batch made only of them yields an empty
        // result.
        Assert.Empty(await api.SyncCustomerCompanyStatusBatchAsync([0, -3, 0]));
    }
}
