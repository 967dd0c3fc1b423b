/*
 * Exercises ClientApi's finance-subject, managed-expense, expense-request, expiry-service and
 * sales-summary calls against the test server shared through the xunit collection. Each test
 * builds and disposes its own ClientApi over server.Url. The tests read back data the server
 * holds, check how refusals surface as exceptions, and compare the direct route with the
 * "/prod-api" gateway prefix. Some tests write to the server, such as creating an expense or
 * saving a profit adjustment, so server state is shared across the collection.
 */
namespace IntegratedManagement.Client.Tests;

/// <summary>The gateway parts of ClientApi (finance, expenses, expiry services) against the stand-in.</summary>
[Collection(StandInCollection.Name)]
public class ClientApiGatewayTests(StandInServer server)
{
    [Fact]
    public async Task GetFinanceSubjectsAsync_reads_the_subjects_of_the_server()
    {
        using var api = new ClientApi(server.Url);

        var subjects = await api.GetFinanceSubjectsAsync();

        var agency = Assert.Single(subjects, subject => subject.Id == 2);
        Assert.Equal("代理服务费", agency.Name);
        Assert.Equal(2, agency.Level);
        Assert.Equal(1L, agency.ParentId);
    }

    [Fact]
    public async Task An_error_status_becomes_a_ClientApiException_with_the_servers_message()
    {
        using var api = new ClientApi(server.Url);

        // A 404 surfaces as ClientApiException, carrying the status code and using the server's
        // message text as Message.
        var error = await Assert.ThrowsAsync<ClientApiException>(() => api.GetManagedExpenseAsync(987654));

        Assert.Equal(404, error.StatusCode);
        Assert.Equal("managedExpenses 987654 not found", error.Message);
    }

    [Fact]
    public async Task A_direct_expense_request_list_asks_the_server_for_the_page()
    {
        using var api = new ClientApi(server.Url);

        // Page 2 with a page size of 1 and all four filters null. Total still counts every
        // request, while List holds only the one row on that page.
        var page = await api.GetExpenseRequestsAsync(2, 1, null, null, null, null);

        // Four expense requests are seeded (gateway.json, then logistics.json); page 2 of 1 is the second.
        Assert.Equal(4, page.Total);
        Assert.Equal("快递费", Assert.Single(page.List).Purpose);
        Assert.Equal(2, page.Page);
    }

    [Fact]
    public async Task Through_the_gateway_expense_requests_come_a_page_at_a_time_from_the_owned_list()
    {
        // Adding "/prod-api" to the base URL sends the same call along the gateway path. It must
        // report the same total and return the request with id 2 on page 2.
        using var api = new ClientApi(server.Url + "/prod-api");

        var page = await api.GetExpenseRequestsAsync(2, 1, null, null, null, null);

        Assert.Equal(4, page.Total);
        Assert.Equal(2L, Assert.Single(page.List).Id);
    }

    [Fact]
    public async Task Expiry_services_are_paged_by_the_client_and_counted_over_all_of_them()
    {
        using var api = new ClientApi(server.Url);

        // Page 2, size 1, filtered by "module": Total and Overdue count all four matching
        // services, while Items holds only page 2's single row. Counting therefore happens before
        // paging.
        var result = await api.GetExpiryServicesAsync("", "module", "", "", "", "", "", 2, 1);

        Assert.Equal(4, result.Total);
        Assert.Equal(2, result.Overdue);
        var row = Assert.Single(result.Items);
        Assert.Equal(102L, row.ArchiveId);
        // A positive DaysUntilExpiry means this service has not yet expired.
        Assert.True(row.DaysUntilExpiry > 0);
    }

    [Fact]
    public async Task CreateManagedExpenseAsync_returns_the_new_id_of_an_expense_that_reads_back()
    {
        using var api = new ClientApi(server.Url);

        // The first argument is the order the expense belongs to, as the refused case below shows.
        // The returned id reads back a record whose customer name comes from that order, not from
        // the input.
        long id = await api.CreateManagedExpenseAsync(new ManagedExpenseInput(2, "官费", 120m, "2025-02-02", "专利申请费"));

        var expense = await api.GetManagedExpenseAsync(id);
        Assert.Equal("远山贸易", expense!.CustomerName);
        Assert.Equal(120m, expense.Amount);
    }

    [Fact]
    public async Task A_create_the_server_refuses_fails_with_the_servers_message()
    {
        using var api = new ClientApi(server.Url);

        // A create refused for an unknown order surfaces as InvalidOperationException rather than
        // ClientApiException, still with the server's text as Message.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => api.CreateManagedExpenseAsync(new ManagedExpenseInput(999, "官费", 1m, "2025-02-02", null)));

        Assert.Equal("order 999 not found", error.Message);
    }

    [Fact]
    public async Task A_profit_adjustment_adds_to_that_months_profit_in_the_sales_summary()
    {
        using var api = new ClientApi(server.Url);

        // Adding 700 to February turns 5000 into 5700. Profit amounts are keyed by month number,
        // so with January at 8000 the total of 13700 means every other month is zero.
        await api.SaveSalesProfitAdjustmentAsync(1, "2025-02", 700m);
        var report = await api.GetSalesSummaryAsync(2025, null);

        Assert.Equal(Enumerable.Range(1, 12), report!.Months);
        var profit = Assert.Single(report.ProfitRows);
        Assert.Equal(8000m, profit.Amounts[1]);
        Assert.Equal(5700m, profit.Amounts[2]);
        Assert.Equal(13700m, profit.Total);
        // The payroll row for February stays at 3000, so the adjustment touches only profit.
        Assert.Equal(3000m, Assert.Single(report.PayrollRows).Amounts[2]);
        Assert.Equal(5700m, report.ProfitTotals[2]);
        Assert.True(report.CanEditProfit);
    }
}
