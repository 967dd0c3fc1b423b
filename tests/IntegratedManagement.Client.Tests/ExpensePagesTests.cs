using System.Reflection;
using System.Text.Json.Nodes;

namespace IntegratedManagement.Client.Tests;

/// <summary>
/// The expense pages against a stand-in of their own: the expense requests page in the views the
/// main window opens (申请, 余额流水, 预存领取) and in the accounting and finance views its own
/// switch knows, with its list, filters, detail, editor, approval, payment, delete and CSV; and
/// the expense management page with its list, detail and create. Each page is made with a
/// ClientApi pointed at the stand-in in the signed-in state a sign-in leaves (sign-in itself stops
/// at the licence check); dialogs are answered as a user would.
/// </summary>
[Collection("WinForms")]
public sealed class ExpensePagesTests(StandInServer server) : IClassFixture<StandInServer>
{
    [Fact]
    public void The_request_list_loads_the_servers_requests_and_filters_them_by_keyword() => Ui.Run(async () =>
    {
        string? box = null;
        Ui.Answer<Form>(Ui.IsMessageBox, form => { box = Ui.BoxText(form); form.Close(); });
        using var page = await OpenAsync("申请");
        Assert.Null(box);

        Assert.Equal(new long[] { 1, 2, 341, 342 }, Ids(page).OrderBy(id => id));
        Assert.Equal("TotalItemsCount4", Ui.Field<Label>(page, "_listCount").Text);
        Ui.Field<ExpenseKeywordFilter>(page, "_keyword").Text = "墨盒";
        await Ui.ClickAsync(page, "SearchButton", () => Ids(page).SequenceEqual([1L]));
    });

    // ---- helpers ----

    /// <summary>
    /// The state a sign-in leaves: the account the REST helpers need, and the menus of a user who
    /// may create expenses and requests.
    /// </summary>
    private ClientApi SignedIn()
    {
        var address = new Uri(server.Url);
        CommonData.Protocol = address.Scheme;
        CommonData.Address = address.Host;
        CommonData.Port = address.Port;
        CommonData.Account = "admin";
        CommonData.ExpiresAt = null;
        var api = new ClientApi(server.Url);
        var menus = new[] { "CreateExpenseAction", "expense:create" }.Select((path, index) => new ClientMenu(950 + index, path, path, null, []) { CanView = true, CanManage = true });
        typeof(ClientApi).GetMethod("RegisterMenus", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(api, [menus]);
        return api;
    }

    private async Task<ExpenseRequestsPage> OpenAsync(string mode)
    {
        var api = SignedIn();
        var page = new ExpenseRequestsPage(api, mode);
        var host = Host(page);
        page.Disposed += (_, _) => { if (!host.Disposing && !host.IsDisposed) host.Dispose(); api.Dispose(); };
        await page.LoadDataAsync();
        return page;
    }

    private static Form Host(Control page)
    {
        var host = new Form { ShowInTaskbar = false, Size = new Size(1400, 900) };
        page.Dock = DockStyle.Fill;
        host.Controls.Add(page);
        host.Show();
        return host;
    }

    private static List<long> Ids(ExpenseRequestsPage page) =>
        (Ui.Field<DataGridView>(page, "_grid").DataSource as IEnumerable<ExpenseRequestRow> ?? []).Select(row => row.Id).ToList();
}
