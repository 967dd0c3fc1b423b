using System.Reflection;
using System.Text.Json.Nodes;
using IntegratedManagement.Shared;

namespace IntegratedManagement.Client.Tests;

/// <summary>
/// The service-archive pages against the stand-in, created as the main window creates them (behind
/// the licence check, with a ClientApi pointed at the stand-in): one test per job through the page,
/// then the rules and error paths the jobs rest on. Dialogs are answered as a user would.
/// </summary>
[Collection("WinForms")]
public sealed class ArchivePagesTests(StandInServer server) : IClassFixture<StandInServer>
{
    private static readonly ClientUser Admin = new(1, "admin", "管理员", null, null, null, null, 1);
    private static readonly ClientUser Staff = new(1, "admin", "管理员", null, null, null, null, 2);

    // ---- the hub ----

    [Fact]
    public void HubOpensEachLibraryTheMenusHold() => ArchiveUi.Run(async () =>
    {
        var opened = new List<string>();
        var menus = new List<ClientMenu>
        {
            new(1, "资料", "/files", null, [new(2, "상표", ServiceArchiveApi.TrademarkPath, null, []), new(3, "특허", ServiceArchiveApi.PatentPath, null, [])]),
            new(4, "기타", ServiceArchiveApi.OtherPath, null, null!)
        };
        using var page = new ServiceArchiveHubPage(menus, path => { opened.Add(path); return Task.CompletedTask; });
        var cards = ArchiveUi.All(page).OfType<Panel>().Where(panel => panel.Cursor == Cursors.Hand).ToList();
        foreach (var card in cards) ArchiveUi.Click(card);
        await ArchiveUi.Until(() => opened.Count == 3);
        Assert.Equal([ServiceArchiveApi.TrademarkPath, ServiceArchiveApi.PatentPath, ServiceArchiveApi.OtherPath], opened);
        Assert.False(ServiceArchiveHubPage.HasMenu(ServiceArchiveApi.OtherPath, [menus[0]]));
    });

    // ---- archives ----

    [Fact]
    public void ArchiveListLoadsTheCategoryAndSearches() => ArchiveUi.Run(async () =>
    {
        using var page = await OpenArchivesAsync();
        var grid = ArchiveUi.Field<DataGridView>(page, "_grid");
        Assert.Equal(["激光打印机", "复印机"], Names(grid));
        ArchiveUi.Field<TextBox>(page, "_name").Text = "复印";
        ArchiveUi.Find<Button>(page, button => button.Text == Locales.Current.Archive.Query)!.PerformClick();
        await ArchiveUi.Until(() => Names(grid).SequenceEqual(["复印机"]));
        ArchiveUi.Field<TextBox>(page, "_name").Text = "";
        ArchiveUi.Find<Button>(page, button => button.Text == "商标")!.PerformClick();
        await ArchiveUi.Until(() => Names(grid).Contains("星河"));
    });

    [Fact]
    public void ArchiveCreateAndEditSaveTheirFieldsAndPictures() => ArchiveUi.Run(async () =>
    {
        using var page = await OpenArchivesAsync();
        var picture = TempPicture();
        ArchiveUi.Answer(form => form is ArchiveEditorDialog, async form =>
        {
            await ArchiveUi.Until(() => ArchiveUi.Field<Dictionary<string, Control>>(form, "_extensionControls").ContainsKey("Model"));
            var customer = ArchiveUi.Field<ComboBox>(form, "_customer");
            customer.Text = "华联";
            await ArchiveUi.InvokeAsync(form, "SearchCustomersAsync");
            customer.SelectedIndex = 0;
            ArchiveUi.Field<TextBox>(form, "_name").Text = "新建扫描仪";
            ArchiveUi.Field<ComboBox>(form, "_manager").SelectedIndex = 0;
            ArchiveUi.Field<Dictionary<string, Control>>(form, "_extensionControls")["Model"].Text = "SC-1";
            ArchiveUi.Field<ArchiveImageGallery>(form, "_images").AddFiles([picture]);
            ArchiveUi.Field<Button>(form, "_save").PerformClick();
        });
        await ArchiveUi.InvokeAsync(page, "OpenCreate", 1001L);
        var created = (await ArchivesAsync(1001)).Single(row => (string?)row["name"] == "新建扫描仪");
        Assert.Equal("SC-1", (string?)created["listFieldValues"]!["Model"]);
        var detail = await DataAsync($"/api/archives/{created["id"]}");
        var image = Assert.Single(detail["images"]!.AsArray())!.GetValue<string>();
        using (var http = new HttpClient()) Assert.Equal(File.ReadAllBytes(picture).Length > 0, (await http.GetByteArrayAsync(image)).Length > 0);

        ArchiveUi.Answer(form => form is ArchiveEditorDialog, async form =>
        {
            await ArchiveUi.Until(() => ArchiveUi.Field<Dictionary<string, Control>>(form, "_extensionControls").ContainsKey("Model"));
            ArchiveUi.Field<TextBox>(form, "_name").Text = "改名扫描仪";
            ArchiveUi.Field<Button>(form, "_save").PerformClick();
        });
        await ArchiveUi.InvokeAsync(page, "DoEdit", Row(page, "新建扫描仪"));
        Assert.Contains(await ArchivesAsync(1001), row => (string?)row["name"] == "改名扫描仪" && (long)row["id"]! == (long)created["id"]!);
    });

    [Fact]
    public void RenewMovesTheEndDayAndLinksTheOrder() => ArchiveUi.Run(async () =>
    {
        using var page = await OpenArchivesAsync();
        ArchiveUi.Answer(form => form is ArchiveRenewDialog, form =>
        {
            var end = ArchiveUi.Field<ExpenseDateFilter>(form, "_end");
            end.Value = new DateTime(2101, 1, 31);
            end.Checked = true;
            ArchiveUi.Field<ComboBox>(form, "_order").SelectedIndex = 2;
            ArchiveUi.Field<TextBox>(form, "_reason").Text = "续费一年";
            ArchiveUi.Field<Button>(form, "_save").PerformClick();
            return Task.CompletedTask;
        });
        await ArchiveUi.InvokeAsync(page, "DoRenew", Row(page, "激光打印机"));
        var detail = await DataAsync("/api/archives/1061");
        Assert.Equal("2101-01-31", (string?)detail["archive"]!["serviceEndTime"]);
        Assert.Contains(detail["relatedOrders"]!.AsArray(), order => (long)order!["id"]! == 1042);
        Assert.True(ArchiveUi.Field<Panel>(page, "_detail").Visible);
    });

    [Fact]
    public void DetailAddsARemarkAndAnOfficialDocument() => ArchiveUi.Run(async () =>
    {
        using var page = await OpenArchivesAsync();
        await ArchiveUi.InvokeAsync(page, "DoDetail", 1062L, null);
        var detail = ArchiveUi.Field<Panel>(page, "_detail");
        ArchiveUi.Answer(form => form.Text == "添加备注", form =>
        {
            ArchiveUi.Find<TextBox>(form, _ => true)!.Text = "客户要求上门检修";
            ArchiveUi.Find<Button>(form, button => button.Text == "保存")!.PerformClick();
            return Task.CompletedTask;
        });
        ArchiveUi.Find<Button>(detail, button => button.Text == "备注与记录")!.PerformClick();
        ArchiveUi.Find<Button>(detail, button => button.Text == "添加备注")!.PerformClick();
        await ArchiveUi.Until(async () => (await DataAsync("/api/archives/1062"))["operationLogs"]!.AsArray().Any(log => (string?)log!["details"] == "客户要求上门检修"));

        var document = TempFile(".pdf", "%PDF-1.4\n%%EOF\n");
        ArchiveUi.AnswerFile(document);
        ArchiveUi.Answer(form => form is OrderActionDialog, form =>
        {
            ArchiveUi.Find<Button>(form, button => button.Text == "上传")!.PerformClick();
            return Task.CompletedTask;
        });
        ArchiveUi.Find<Button>(ArchiveUi.Field<Panel>(page, "_detail"), button => button.Text == "官方文件")!.PerformClick();
        ArchiveUi.Find<Button>(ArchiveUi.Field<Panel>(page, "_detail"), button => button.Text == "上传官文")!.PerformClick();
        await ArchiveUi.Until(async () => (await DataAsync("/api/archives/1062"))["officialDocuments"]!.AsArray().Any(row => (string?)row!["fileName"] == Path.GetFileName(document)));
        await ArchiveUi.Until(() => ArchiveUi.Find<Button>(ArchiveUi.Field<Panel>(page, "_detail"), button => button.Text == Path.GetFileNameWithoutExtension(document)) is not null);
        Assert.Contains(ArchiveUi.All(ArchiveUi.Field<Panel>(page, "_detail")).OfType<Label>(), label => label.Text.Contains("客户要求上门检修"));
    });

    [Fact]
    public void BulkImportWritesTheTemplateAndImportsTheWorkbookWithItsProgress() => ArchiveUi.Run(async () =>
    {
        using var page = await OpenArchivesAsync();
        var template = Path.Combine(Path.GetTempPath(), $"template-{Guid.NewGuid():N}.xlsx");
        var workbook = Path.Combine(Path.GetTempPath(), $"import-{Guid.NewGuid():N}.xlsx");
        ReferenceExcel.Save(workbook, [("Sheet1", new[]
        {
            new[] { "客户名称", "服务名称", "申请人", "申请号/办理号", "交易日期", "商品/服务名称", "业务类型", "备注" },
            new[] { "华联贸易", "导入扫描仪", "张三", "IMP-001", "2025-05-01", "扫描仪", "设备采购", "" },
            new[] { "华联贸易", "", "张三", "IMP-002", "2025-05-01", "扫描仪", "设备采购", "" }
        })]);
        var results = new List<string>();
        ArchiveUi.Answer(form => form is OrderActionDialog, form =>
        {
            ArchiveUi.AnswerFile(template);
            ArchiveUi.Find<Button>(form, button => button.Text == "下载导入模板")!.PerformClick();
            ArchiveUi.AnswerFile(workbook);
            ArchiveUi.Find<Button>(form, button => button.Text == "选择文件")!.PerformClick();
            ArchiveUi.Answer(result => Equals(result.Tag, ei.HM), result => { results.Add(result.Controls[0].Text); result.Close(); return Task.CompletedTask; });
            ArchiveUi.Find<Button>(form, button => button.Text == "开始导入")!.PerformClick();
            return Task.CompletedTask;
        });
        await ArchiveUi.InvokeAsync(page, "ImportCurrentExcel", 1001L);
        Assert.Equal("客户名称", FirstCells(template)[0]);
        Assert.Contains(await ArchivesAsync(1001), row => (string?)row["name"] == "导入扫描仪");
        Assert.Contains("row 3", Assert.Single(results));
    });

    [Fact]
    public void TrademarkSyncRunsForAllAndForOne() => ArchiveUi.Run(async () =>
    {
        using var page = await OpenArchivesAsync();
        ArchiveUi.Answer(form => form is OrderActionDialog, form =>
        {
            ArchiveUi.Answer(result => Equals(result.Tag, ei.HM), result => { result.Close(); return Task.CompletedTask; });
            ArchiveUi.Find<Button>(form, button => button.Text == Locales.Current.Archive.SyncModule)!.PerformClick();
            return Task.CompletedTask;
        });
        await ArchiveUi.InvokeAsync(page, "SyncExampleModuleAsync");
        var synced = (await DataAsync("/api/archives/1063"))["extensionData"]![StringAssets.ajL()]!.GetValue<string>();

        await ArchiveUi.InvokeAsync(page, "DoDetail", 1063L, null);
        var bar = ArchiveUi.Find<ArchiveTrademarkSyncBar>(ArchiveUi.Field<Panel>(page, "_detail"), _ => true)!;
        await Task.Delay(1100);
        bar.Controls.OfType<Button>().First().PerformClick();
        await ArchiveUi.Until(() => ArchiveUi.Find<ArchiveTrademarkSyncBar>(ArchiveUi.Field<Panel>(page, "_detail"), item => item != bar) is { } fresh
            && fresh.Controls.OfType<Label>().Any(label => label.Name == baa.dvb.JK() && label.Text.Length > 0));
        Assert.NotEqual(synced, (await DataAsync("/api/archives/1063"))["extensionData"]![StringAssets.ajL()]!.GetValue<string>());
    });

    private static List<string> Names(DataGridView grid) =>
        grid.Rows.Cast<DataGridViewRow>().Select(row => Convert.ToString(row.Cells["DocumentField_DeviceName"].Value) ?? "").ToList();

    private async Task<ServiceArchivePage> OpenArchivesAsync(string? route = null, Func<string, Task>? openRoute = null)
    {
        var api = SignedIn();
        var page = new ServiceArchivePage(api, Admin, route, openRoute) { Size = new Size(1400, 900) };
        Host(page, api);
        await page.LoadDataAsync(null);
        return page;
    }

    private static ArchiveRow Row(ServiceArchivePage page, string name) =>
        ArchiveUi.Field<IReadOnlyList<ArchiveRow>>(page, "_rows").Single(row => row.Name == name);

    private async Task<List<JsonObject>> ArchivesAsync(long categoryId) =>
        (await DataAsync($"/api/desktop/inventoryfnIx1Il1000fi{categoryId}"))["list"]!.AsArray().Select(row => row!.AsObject()).ToList();

    private async Task<JsonNode> DataAsync(string path) => (await GetAsync(path))["data"]!;

    private static string TempFile(string extension, string content)
    {
        var path = Path.Combine(Path.GetTempPath(), $"archive-{Guid.NewGuid():N}{extension}");
        File.WriteAllText(path, content);
        return path;
    }

    private static string TempPicture()
    {
        var path = Path.Combine(Path.GetTempPath(), $"picture-{Guid.NewGuid():N}.png");
        using var bitmap = new Bitmap(12, 8);
        bitmap.Save(path, System.Drawing.Imaging.ImageFormat.Png);
        return path;
    }

    private static string[] FirstCells(string workbook) => Cells(workbook)[0];

    private static List<string[]> Cells(string workbook)
    {
        using var reader = ExcelDataReader.ExcelReaderFactory.CreateReader(File.OpenRead(workbook));
        var rows = new List<string[]>();
        while (reader.Read())
            rows.Add(Enumerable.Range(0, reader.FieldCount).Select(column => Convert.ToString(reader.GetValue(column)) ?? "").ToArray());
        return rows;
    }

    // ---- helpers ----

    /// <summary>The state a sign-in leaves for the REST helpers (sign-in itself stops at the licence check).</summary>
    private ClientApi SignedIn()
    {
        var address = new Uri(server.Url);
        CommonData.Protocol = address.Scheme;
        CommonData.Address = address.Host;
        CommonData.Port = address.Port;
        CommonData.Account = "admin";
        CommonData.ExpiresAt = null;
        return new ClientApi(server.Url);
    }

    private static void Host(Control page, ClientApi api)
    {
        var form = new Form { ShowInTaskbar = false, Size = page.Size };
        form.Controls.Add(page);
        var closed = false;
        page.Disposed += (_, _) =>
        {
            if (closed) return;
            closed = true;
            form.Dispose();
            api.Dispose();
        };
        form.Show();
    }

    private async Task<JsonObject> GetAsync(string path)
    {
        using var http = new HttpClient();
        return JsonNode.Parse(await http.GetStringAsync(server.Url + path))!.AsObject();
    }
}

/// <summary>
/// Runs a test on the UI thread, and answers the dialogs it opens. Mono's Windows Forms runs one
/// message loop per process for good (a loop started on a later thread gets no timers), so the tests
/// share one UI thread that lives as long as the test run.
/// </summary>
internal static class ArchiveUi
{
    private static readonly Lazy<Control> Loop = new(() =>
    {
        Control? marshal = null;
        using var ready = new ManualResetEventSlim();
        var thread = new Thread(() =>
        {
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            // An exception a message handler throws would otherwise end every open form (Application.Exit).
            Application.ThreadException += (_, e) => { lock (Failures) Failures.Add(e.Exception); };
            marshal = new Control();
            _ = marshal.Handle;
            ready.Set();
            Application.Run(new ApplicationContext());
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        ready.Wait();
        return marshal!;
    });

    private static readonly List<Exception> Failures = [];

    public static void Run(Func<Task> body)
    {
        lock (Failures) Failures.Clear();
        var loop = Loop.Value;
        var done = new TaskCompletionSource<bool>();
        var before = new HashSet<Form>();
        loop.BeginInvoke(new Action(async () =>
        {
            before.UnionWith(Application.OpenForms.Cast<Form>());
            try { await body(); done.TrySetResult(true); }
            catch (Exception error) { done.TrySetException(error); }
        }));
        var finished = done.Task.Wait(TimeSpan.FromSeconds(90));
        // Whatever the test left open is closed on the UI thread, which also ends a dialog nobody answered.
        loop.Invoke(new Action(() =>
        {
            foreach (var form in Application.OpenForms.Cast<Form>().Where(form => !before.Contains(form)).Reverse().ToList())
            {
                form.DialogResult = DialogResult.Cancel;
                form.Dispose();
            }
        }));
        lock (Failures)
            if (Failures.Count > 0)
                throw new AggregateException("a message handler failed", Failures);
        if (!finished)
            throw new TimeoutException("the UI test did not finish");
        done.Task.GetAwaiter().GetResult();
    }

    /// <summary>Acts once on the next visible form that matches, as soon as it shows.</summary>
    public static void Answer(Func<Form, bool> match, Func<Form, Task> act)
    {
        var timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += async (_, _) =>
        {
            var form = Application.OpenForms.Cast<Form>().FirstOrDefault(item => item.Visible && match(item));
            if (form is null) return;
            timer.Stop();
            timer.Dispose();
            await act(form);
        };
        timer.Start();
    }

    public static void Answer<T>(Action<T> act) where T : Form => Answer(form => form is T, form => { act((T)form); return Task.CompletedTask; });

    /// <summary>Answers the next message box with the given result, and keeps its text.</summary>
    public static void AnswerMessage(DialogResult result, List<string>? texts = null) =>
        Answer(form => form.GetType().Name.Contains("MessageBox"), form => { texts?.Add(string.Join(" ", All(form).Select(control => control.Text))); form.DialogResult = result; return Task.CompletedTask; });

    /// <summary>Answers the next file dialog with the path, as typed into its file name box.</summary>
    public static void AnswerFile(string path) => Answer(form => form.GetType().FullName!.Contains("CommonDialog"), form =>
    {
        var name = All(form).OfType<Label>().First(label => label.Text.StartsWith("File name", StringComparison.Ordinal));
        var box = All(form).OfType<ComboBox>().Where(combo => combo.GetType() == typeof(ComboBox)).OrderBy(combo => Math.Abs(combo.Top - name.Top)).First();
        box.Text = path;
        ((Button)form.AcceptButton!).PerformClick();
        return Task.CompletedTask;
    });

    /// <summary>A click on a control that has no PerformClick (a panel, a label).</summary>
    public static void T(string text) => File.AppendAllText("/tmp/pa/trace.txt", text + "\n");

    public static void Click(Control control) => typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(control, [EventArgs.Empty]);

    public static Task Until(Func<bool> done) => Until(() => Task.FromResult(done()));

    public static async Task Until(Func<Task<bool>> done)
    {
        for (var wait = 0; !await done(); wait += 50)
        {
            if (wait > 15000)
                throw new TimeoutException("the page did not reach the expected state");
            await Task.Delay(50);
        }
    }

    public static async Task<object?> InvokeAsync(object target, string method, params object?[] args)
    {
        var candidates = target.GetType().GetMethods(BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static)
            .Where(item => item.Name == method && item.GetParameters().Length == args.Length).ToList();
        var chosen = candidates.Count == 1 ? candidates[0] : candidates.First(item => item.GetParameters().Zip(args, (parameter, arg) => arg is null || parameter.ParameterType.IsInstanceOfType(arg)).All(ok => ok));
        var result = chosen.Invoke(target, args);
        if (result is not Task task) return result;
        await task;
        return task.GetType().GetProperty("Result")?.GetValue(task);
    }

    public static T Field<T>(object target, string name) =>
        (T)target.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(target)!;

    public static IEnumerable<Control> All(Control root) => root.Controls.Cast<Control>().SelectMany(child => All(child).Prepend(child));

    public static T? Find<T>(Control root, Func<T, bool> match) where T : Control => All(root).OfType<T>().FirstOrDefault(match);
}
