using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Text.Json.Nodes;
using IntegratedManagement.Client;

namespace IntegratedManagement.Client.Tests;

/// <summary>
/// The customer pages against the stand-in: the list with its filters and statistics, create, edit,
/// delete, transfer, merge, import and export, the company status sync, the detail with its follow-ups,
/// the contract monitor and the industries. Each page is created with a ClientApi pointed at the
/// stand-in, as the main window creates it; dialogs are answered as a user would.
/// </summary>
[Collection(StandInCollection.Name)]
public sealed class CustomerPagesTests(StandInServer server)
{
    [Fact]
    public void ListLoadsFiltersAndCountsFromTheServer() => Ui.Run(async () =>
    {
        using var page = await OpenListAsync();
        var grid = Ui.Grid(page);
        Assert.Contains(Rows(grid), row => row.Name == "华联贸易");
        Assert.Equal((await ServerCustomersAsync()).Count.ToString(), Ui.Field<Label[]>(page, "_statValues")[0].Text);
        Ui.Find<CustomerRoundedTextBox>(page).Text = "星河";
        await Ui.ClickAsync(page, "查询", () => Rows(grid).All(row => row.Name.Contains("星河")));
        Assert.Single(Rows(grid));
    });

    [Fact]
    public void CreateFromTheListSavesTheCustomer() => Ui.Run(async () =>
    {
        using var page = await OpenListAsync();
        Ui.Answer<CustomerEditorDialog>(dialog =>
        {
            Ui.Field<Control>(dialog, "_name").Text = "新建测试客户";
            Ui.Field<Control>(dialog, "_contact").Text = "13900000009";
            dialog.DialogResult = DialogResult.OK;
        });
        await Ui.ClickAsync(page, "+ 新建客户", () => Rows(Ui.Grid(page)).Any(row => row.Name == "新建测试客户"));
        Assert.Contains(await ServerCustomersAsync(), row => (string?)row["name"] == "新建测试客户");
    });

    [Fact]
    public void EditAndDeleteFromTheDetailChangeTheServer() => Ui.Run(async () =>
    {
        using var page = await OpenListAsync();
        var id = await AddCustomerAsync("待编辑客户");
        Ui.Answer<CustomerCreateDialog>(form => { Ui.Field<Control>(form, "_name").Text = "已编辑客户"; form.DialogResult = DialogResult.OK; });
        await ShowDetailAsync(page, id, async detail => await Ui.ClickAsync(detail, "编辑档案", () => Ui.Find<Label>(detail, label => label.Text == "已编辑客户") is not null));
        Assert.Contains(await ServerCustomersAsync(), row => (string?)row["name"] == "已编辑客户");

        Ui.Answer<Form>(box => box.GetType().Name.Contains("MessageBox"), box => box.DialogResult = DialogResult.Yes);
        await Ui.InvokeAsync(page, "QueryCustomersAsync");
        var open = new ToolStripMenuItem();
        var delete = new ToolStripMenuItem();
        await Ui.InvokeAsync(page, "AttachCustomerActions", open, delete, Rows(Ui.Grid(page)).Single(row => row.Id == id));
        delete.PerformClick();
        await Ui.Until(async () => (await ServerCustomersAsync()).All(row => (long)row["id"]! != id));
        Assert.DoesNotContain(await ServerCustomersAsync(), row => (long)row["id"]! == id && row["isDelete"]?.GetValue<bool>() != true);
    });

    [Fact]
    public void BatchTransferMovesTheSelectedCustomers() => Ui.Run(async () =>
    {
        using var page = await OpenListAsync();
        var id = await AddCustomerAsync("待转交客户");
        await Ui.InvokeAsync(page, "QueryCustomersAsync");
        Select(page, id);
        Ui.Answer<CustomerBatchTransferDialog>(dialog => dialog.Controls.OfType<FlowLayoutPanel>().Single().Controls.OfType<Button>().First(button => button.DialogResult == DialogResult.None).PerformClick());
        await Ui.ClickAsync(page, "批量转交", async () => (await ServerCustomersAsync()).Any(row => (long)row["id"]! == id && row["managerId"]?.GetValue<long>() is > 0));
    });

    [Fact]
    public void MergeKeepsThePrimaryCustomer() => Ui.Run(async () =>
    {
        using var page = await OpenListAsync();
        var first = await AddCustomerAsync("归并主客户");
        var second = await AddCustomerAsync("归并副客户");
        await Ui.InvokeAsync(page, "QueryCustomersAsync");
        Select(page, first, second);
        Ui.Answer<Form>(box => box.GetType().Name.Contains("MessageBox"), box => box.DialogResult = DialogResult.Yes);
        Ui.Answer<CustomerMergeDialog>(dialog => dialog.Controls.OfType<FlowLayoutPanel>().Single().Controls.OfType<Button>().First(button => button.DialogResult == DialogResult.None).PerformClick());
        await Ui.ClickAsync(page, "批量归并", async () => !(await ServerCustomersAsync()).Any(row => (long)row["id"]! == second && row["isDelete"]?.GetValue<bool>() != true));
        Assert.Contains(await ServerCustomersAsync(), row => (long)row["id"]! == first);
    });

    [Fact]
    public void ExportWritesTheFilteredCustomersToExcel() => Ui.Run(async () =>
    {
        using var api = new ClientApi(server.Url);
        var file = Path.Combine(Path.GetTempPath(), $"customers-{Guid.NewGuid():N}.xlsx");
        var query = new CustomerListQuery("华联", "", null, null, null, null, null, null, null, null, null, null, null);
        Assert.True(await api.ExportCustomersAsync(query, file) > 0);
        using var reader = ExcelDataReader.ExcelReaderFactory.CreateReader(File.OpenRead(file));
        var names = new List<string>();
        while (reader.Read())
            names.Add(reader.GetString(1));
        Assert.Equal(new[] { "name", "华联贸易" }, names);
    });

    [Fact]
    public void ImportReadsTheWorkbookIntoCustomers() => Ui.Run(async () =>
    {
        using var api = new ClientApi(server.Url);
        var file = Path.Combine(Path.GetTempPath(), $"import-{Guid.NewGuid():N}.xlsx");
        CustomerWorkbook.Write(file, CustomerWorkbook.ImportColumns, [["导入测试客户", "13700000001", "张三", "B", "未知"]]);
        var result = await api.ImportCustomerFileAsync(file);
        Assert.Equal(1, result.SuccessCount);
        Assert.Contains(await ServerCustomersAsync(), row => (string?)row["name"] == "导入测试客户");
    });

    [Fact]
    public void SyncReportsEachCustomerOfThePage() => Ui.Run(async () =>
    {
        using var page = await OpenListAsync();
        string? summary = null;
        Ui.Answer<Form>(box => box.GetType().Name.Contains("MessageBox"), box => { summary ??= string.Join(" ", box.Controls.Cast<Control>().Select(control => control.Text)); box.DialogResult = DialogResult.Yes; });
        await Ui.InvokeAsync(page, "SyncCompanyStatusAsync");
        Assert.NotNull(summary);
    });

    [Fact]
    public void DetailShowsRecordsAndAddsFollowUpAndPlan() => Ui.Run(async () =>
    {
        using var api = new ClientApi(server.Url);
        using var detail = new CustomerDetailDialog(api, 101);
        Ui.Answer<Form>(form => form.Text == "建立跟进计划", form => { form.Controls.OfType<TextBox>().First().Text = "回访计划"; form.DialogResult = DialogResult.OK; });
        var shown = detail.ShowAsync(async () =>
        {
            await Ui.Until(() => Ui.Find<Label>(detail, label => label.Text == "华联贸易") is not null);
            detail.A.Text = "电话沟通报价";
            await Ui.ClickAsync(detail, "记录跟进", async () => (await api.GetCustomerFollowsAsync(101)).Any(follow => follow.Content == "电话沟通报价"));
            detail.C();
            await Ui.Until(async () => (await api.GetCustomerFollowPlansAsync(101)).Any(plan => plan.Title == "回访计划"));
        });
        await shown;
    });

    [Fact]
    public void ContractMonitorListsContractsAndOpensOne() => Ui.Run(async () =>
    {
        using var api = new ClientApi(server.Url);
        using var page = new CustomerContractMonitorPage(api);
        await page.LoadDataAsync();
        var grid = Ui.Find<DataGridView>(page);
        var contracts = (IEnumerable<CustomerContractMonitorItem>)grid.DataSource!;
        Assert.NotEmpty(contracts);
        var opened = false;
        await page.OpenCustomerAsync(contracts.First().Id, () => { opened = true; return Task.CompletedTask; });
        Assert.True(opened);
    });

    [Fact]
    public void IndustriesAddRenameBatchAddAndDelete() => Ui.Run(async () =>
    {
        using var api = new ClientApi(server.Url);
        await api.GetMenusAsync();
        using var page = new IndustryManagementPage(api);
        await page.LoadDataAsync();
        Ui.Answer<Form>(form => form.Text == "新增行业", form => { form.Controls.OfType<TextBox>().Single().Text = "测试行业"; form.DialogResult = DialogResult.OK; });
        await Ui.InvokeAsync(page, "AddAsync", 0L);
        var added = Assert.Single(await api.GetIndustriesAsync(), item => item.Name == "测试行业");
        Ui.Field<DataGridView>(page, "_grid").CurrentCell = Ui.Field<DataGridView>(page, "_grid").Rows.Cast<DataGridViewRow>().Single(row => Equals(row.Cells[3].Value, added.Id)).Cells[0];
        Ui.Answer<Form>(form => form.Text == "编辑行业", form => { form.Controls.OfType<TextBox>().Single().Text = "改名行业"; form.DialogResult = DialogResult.OK; });
        await Ui.InvokeAsync(page, "EditAsync");
        Assert.Contains(await api.GetIndustriesAsync(), item => item.Id == added.Id && item.Name == "改名行业");
        Ui.Answer<Form>(form => form.Text == AppText.批量新增行业, form => { form.Controls.OfType<TextBox>().Single().Text = "甲，乙;甲\n丙"; form.DialogResult = DialogResult.OK; });
        await Ui.InvokeAsync(page, "BatchAddAsync");
        Assert.Equal(3, (await api.GetIndustriesAsync()).Count(item => item.Name is "甲" or "乙" or "丙"));
        Ui.Answer<Form>(box => box.GetType().Name.Contains("MessageBox"), box => box.DialogResult = DialogResult.Yes);
        await Ui.InvokeAsync(page, "DeleteAsync");
        Assert.DoesNotContain(await api.GetIndustriesAsync(), item => item.Id == added.Id);
    });

    [Fact]
    public void ListPermissionsFollowTheMenuRights() => Ui.Run(async () =>
    {
        using var api = new ClientApi(server.Url);
        Assert.False(api.CanCreateCustomer("/customer/list"));
        await api.GetMenusAsync();
        Assert.True(api.CanCreateCustomer("/customer/list"));
        Assert.False(api.CanCreateCustomer("/not/a/menu"));
        Assert.True(api.HasEffectivePermission(["/not/a/menu", "/customer/list"]));
    });

    [Fact]
    public void ProtectedOperationsRunOneAtATimeAndHideSuppressedProgress() => Ui.Run(async () =>
    {
        using var api = new ClientApi(server.Url);
        var release = new TaskCompletionSource<bool>();
        var order = new List<int>();
        var first = api.InvokeProtectedAsync(async () => { order.Add(1); Assert.True(api.ProtectedBusy); await release.Task; order.Add(2); });
        var second = api.InvokeProtectedAsync(() => { order.Add(3); using (api.SuppressProgress()) Assert.False(api.ProtectedBusy); return Task.CompletedTask; });
        release.SetResult(true);
        await Task.WhenAll(first, second);
        Assert.Equal(new[] { 1, 2, 3 }, order);
    });

    [Fact]
    public void GridReadersFallBackWhenTheRowLacksTheKey() => Ui.Run(async () =>
    {
        using var page = await OpenListAsync();
        var row = Ui.Grid(page).Rows[0];
        var read = typeof(CustomerListPage).GetMethod("ReadGridLong", BindingFlags.NonPublic | BindingFlags.Static)!;
        Assert.Equal(((CustomerRow)row.DataBoundItem).Id, read.Invoke(null, [row, "internalId", -1L]));
        Assert.Equal(-1L, read.Invoke(null, [row, "schoolName", -1L]));
    });

    private async Task<CustomerListPage> OpenListAsync()
    {
        var api = new ClientApi(server.Url);
        await api.GetMenusAsync();
        var page = new CustomerListPage(api) { Size = new Size(1400, 900) };
        page.Disposed += (_, _) => api.Dispose();
        var host = new Form { ShowInTaskbar = false, Size = new Size(1400, 900) };
        host.Controls.Add(page);
        page.Disposed += (_, _) => host.Dispose();
        host.Show();
        await page.LoadDataAsync(null);
        return page;
    }

    private static IEnumerable<CustomerRow> Rows(DataGridView grid) => (grid.DataSource as IEnumerable<CustomerRow>) ?? [];

    private static void Select(CustomerListPage page, params long[] ids)
    {
        var grid = Ui.Grid(page);
        grid.ClearSelection();
        foreach (DataGridViewRow row in grid.Rows)
            row.Selected = ids.Contains(((CustomerRow)row.DataBoundItem).Id);
    }

    private static async Task ShowDetailAsync(CustomerListPage page, long id, Func<CustomerDetailDialog, Task> act)
    {
        var dialog = (CustomerDetailDialog)typeof(CustomerListPage).GetMethod("CreateDetailDialog", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(page, [id, false])!;
        using (dialog)
            await dialog.ShowAsync(() => act(dialog));
    }

    private async Task<long> AddCustomerAsync(string name)
    {
        using var api = new ClientApi(server.Url);
        return await api.CreateCustomerAsync(new CustomerCreateRequest(name, "13600000000", "联系人", "B", "未知"));
    }

    private async Task<List<JsonObject>> ServerCustomersAsync()
    {
        using var http = new HttpClient();
        var answer = JsonNode.Parse(await http.GetStringAsync(server.Url + "/api/customers?page=1&pageSize=1000"))!;
        var rows = answer as JsonArray ?? answer.AsObject().Select(pair => pair.Value).OfType<JsonArray>().First();
        return rows.Select(row => row!.AsObject()).Where(row => row["isDelete"]?.GetValue<bool>() != true).ToList();
    }
}

/// <summary>Runs a test on a UI thread with a message loop, and answers the dialogs it opens.</summary>
internal static class Ui
{
    public static void Run(Func<Task> body)
    {
        ExceptionDispatchInfo? failure = null;
        var thread = new Thread(() =>
        {
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            var context = new ApplicationContext();
            var start = new System.Windows.Forms.Timer { Interval = 1 };
            start.Tick += async (_, _) =>
            {
                start.Stop();
                try { await body(); }
                catch (Exception ex) { failure = ExceptionDispatchInfo.Capture(ex); }
                finally { foreach (var form in Application.OpenForms.Cast<Form>().ToList()) form.Dispose(); context.ExitThread(); }
            };
            start.Start();
            Application.Run(context);
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        if (!thread.Join(TimeSpan.FromSeconds(90)))
            throw new TimeoutException("the UI test did not finish");
        failure?.Throw();
    }

    /// <summary>Acts once on the next visible form of the type (that matches), as soon as it shows.</summary>
    public static void Answer<T>(Action<T> act) where T : Form => Answer<T>(_ => true, act);

    public static void Answer<T>(Func<T, bool> match, Action<T> act) where T : Form
    {
        var timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += (_, _) =>
        {
            var form = Application.OpenForms.OfType<T>().FirstOrDefault(item => item.Visible && match(item));
            if (form is null)
                return;
            timer.Stop();
            timer.Dispose();
            act(form);
        };
        timer.Start();
    }

    /// <summary>Shows the dialog modally, runs the action while it is open, then closes it.</summary>
    public static async Task ShowAsync(this Form dialog, Func<Task> act)
    {
        var closed = new TaskCompletionSource<bool>();
        dialog.Shown += async (_, _) =>
        {
            try { await act(); closed.TrySetResult(true); }
            catch (Exception ex) { closed.TrySetException(ex); }
            finally { dialog.Close(); }
        };
        dialog.FormClosed += (_, _) => closed.TrySetResult(true);
        dialog.ShowDialog();
        await closed.Task;
    }

    public static async Task ClickAsync(Control root, string text, Func<bool> done) => await ClickAsync(root, text, () => Task.FromResult(done()));

    public static async Task ClickAsync(Control root, string text, Func<Task<bool>> done)
    {
        Find<Button>(root, button => button.Text == text)!.PerformClick();
        await Until(done);
    }

    public static Task Until(Func<bool> done) => Until(() => Task.FromResult(done()));

    public static async Task Until(Func<Task<bool>> done)
    {
        for (var wait = 0; !await done(); wait += 50)
        {
            if (wait > 20000)
                throw new TimeoutException("the page did not reach the expected state");
            await Task.Delay(50);
        }
    }

    public static async Task InvokeAsync(object target, string method, params object[] args)
    {
        var result = target.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance)!.Invoke(target, args);
        if (result is Task task)
            await task;
    }

    public static T Field<T>(object target, string name) =>
        (T)target.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(target)!;

    public static DataGridView Grid(CustomerListPage page) => Field<DataGridView>(page, "_grid");

    public static T Find<T>(Control root) where T : Control => Find<T>(root, _ => true)!;

    public static T? Find<T>(Control root, Func<T, bool> match) where T : Control =>
        root.Controls.Cast<Control>().Select(child => child is T item && match(item) ? item : Find(child, match)).FirstOrDefault(item => item is not null);
}
