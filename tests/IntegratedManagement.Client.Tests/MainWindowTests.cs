using System.Runtime.ExceptionServices;

namespace IntegratedManagement.Client.Tests;

/// <summary>
/// The main window against the stand-in, opened behind the licence check as the program opens it
/// after a sign-in: a ClientApi pointed at the server and the session sign-in makes. Its side bar
/// comes from the stand-in's menus; the security check runs as it does for a user (every 30 to 90
/// seconds, and the stand-in refuses the handshake), so a window that it has closed is opened again.
/// </summary>
[Collection("WinForms")]
public sealed class MainWindowTests(StandInServer server) : IClassFixture<StandInServer>
{
    /// <summary>Every route of the side bar and the page it opens.</summary>
    public static readonly Dictionary<string, string> Pages = new()
    {
        [ClientMenuCatalog.DashboardPath] = nameof(DashboardPage), [ClientMenuCatalog.LegacyHomePath] = nameof(DashboardPage),
        [ClientMenuCatalog.ProfilePath] = nameof(ProfilePage), [ClientMenuCatalog.ServiceArchiveHubPath] = nameof(ServiceArchiveHubPage),
        [DataRoutes.CustomersLarge] = nameof(CustomerListPage), [ClientMenuCatalog.LegacyCustomerListPath] = nameof(CustomerListPage),
        [ClientMenuCatalog.CustomerContractMonitorPath] = nameof(CustomerContractMonitorPage), [ClientMenuCatalog.IndustryManagementPath] = nameof(IndustryManagementPage),
        [ClientMenuCatalog.AiBillingPath] = nameof(AiBillingPage), [ClientMenuCatalog.SystemConfigPath] = nameof(SystemConfigPage),
        [ClientMenuCatalog.DepartmentPath] = nameof(DepartmentPage), [ClientMenuCatalog.PositionPath] = nameof(PositionPage),
        [ClientMenuCatalog.UserManagementPath] = nameof(UserManagementPage), [ClientMenuCatalog.RoleManagementPath] = nameof(RoleManagementPage),
        [ClientMenuCatalog.MenuManagementPath] = nameof(MenuManagementPage), [ClientMenuCatalog.SystemKnowledgePath] = nameof(SystemKnowledgePage),
        [ClientMenuCatalog.SystemAgentPath] = nameof(SystemAgentPage), [ClientMenuCatalog.SystemAiToolsPath] = nameof(SystemAiToolsPage),
        [ClientMenuCatalog.TicketBusinessPath] = nameof(TicketManagementPage), [DataRoutes.TicketsLarge] = nameof(TicketManagementPage),
        [ClientMenuCatalog.TicketPublicPoolPath] = nameof(TicketBoardPage), [ClientMenuCatalog.TicketMyServicePath] = nameof(TicketBoardPage),
        [ClientMenuCatalog.CaseWritingPath] = nameof(CaseWritingPage), [ClientMenuCatalog.ExpiryServicesPath] = nameof(ExpiryServicesPage), [DataRoutes.ServicesLarge] = nameof(ServiceArchivePage),
        [ClientMenuCatalog.LegacyServicesPath] = nameof(ServiceArchivePage), [ClientMenuCatalog.IoArchivePath] = nameof(ArchiveCategoryPage),
        [ClientMenuCatalog.ReportBusinessPath] = nameof(ReportBusinessPage), [ClientMenuCatalog.ReceivedDocumentPath] = nameof(ReceivedDocumentPage),
        [ClientMenuCatalog.LegacyReceivedDocumentPath] = nameof(ReceivedDocumentPage), [ClientMenuCatalog.InvoiceManagementPath] = nameof(InvoiceManagementPage),
        [ClientMenuCatalog.FinanceRecordsPath] = nameof(FinanceRecordsPage), [ClientMenuCatalog.FinanceSubjectsPath] = nameof(FinanceSubjectsPage),
        [ClientMenuCatalog.FinanceAccountsPath] = nameof(FinanceAccountsPage), [ClientMenuCatalog.FinanceSummaryPath] = nameof(FinanceSummaryPage),
        [ClientMenuCatalog.FinanceLedgerPath] = nameof(FinanceLedgerPage), [ClientMenuCatalog.FinanceProfitLossPath] = nameof(FinanceLedgerPage),
        [ClientMenuCatalog.SalesSummaryPath] = nameof(SalesSummaryPage), [ClientMenuCatalog.FinanceRemarksPath] = nameof(FinanceRemarksPage),
        [ClientMenuCatalog.ReceivablesPath] = nameof(FinanceReceivablesPage), [ClientMenuCatalog.LegacyReceivablesPath] = nameof(FinanceReceivablesPage),
        [ClientMenuCatalog.PaymentRecordsPath] = nameof(PaymentManagementPage), [ClientMenuCatalog.LegacyFundFlowPath] = nameof(PaymentManagementPage),
        [ClientMenuCatalog.ExpenseRecordsPath] = nameof(ExpenseRequestsPage), [ClientMenuCatalog.LegacyReimbursementPath] = nameof(ExpenseRequestsPage),
        [ClientMenuCatalog.BalancePath] = nameof(ExpenseRequestsPage), [ClientMenuCatalog.LegacyAccountBalancePath] = nameof(ExpenseRequestsPage),
        [ClientMenuCatalog.PrepaidPath] = nameof(ExpenseRequestsPage), [ClientMenuCatalog.LegacyPrepayForAccountPath] = nameof(ExpenseRequestsPage),
        [ClientMenuCatalog.ExpenseManagementPath] = nameof(ExpenseManagementPage), [ClientMenuCatalog.OrdersPath] = nameof(OrderManagementPage),
        [ClientMenuCatalog.OrdersShortPath] = nameof(OrderManagementPage), [ClientMenuCatalog.LegacyOrderDetailPath] = nameof(OrderManagementPage),
        [ClientMenuCatalog.SalaryPath] = nameof(UnifiedSalaryPage), [ClientMenuCatalog.SalaryWritePath] = nameof(UnifiedSalaryPage),
        [ClientMenuCatalog.SalaryConfigPath] = nameof(SalaryConfigPage), [ClientMenuCatalog.PayrollPath] = nameof(PayrollPage),
        [ClientMenuCatalog.PayrollWritePath] = nameof(PayrollPage), [ClientMenuCatalog.InventoryWritePath] = nameof(InventoryPage),
        [ClientMenuCatalog.LegacyPayrollPath] = nameof(PayrollPage), [ClientMenuCatalog.InventoryPath] = nameof(InventoryPage),
        [ClientMenuCatalog.LegacyAssetInventoryPath] = nameof(InventoryPage), [ClientMenuCatalog.LegacyProcurementListPath] = nameof(InventoryPage),
        [ClientMenuCatalog.AttendanceManagementPath] = nameof(AttendanceManagementPage), [ClientMenuCatalog.AttendancePath] = nameof(AttendancePage),
        ["/native/module"] = nameof(NativeModulePage),
    };

    [Fact]
    public void Each_menu_button_opens_its_page_with_its_data() => DashUi.Run(async () =>
    {
        using var watch = new MessageWatch();
        var errors = watch.Said;
        var form = await OpenAsync();
        var seen = new HashSet<string>();
        foreach (var route in Pages)
        {
            // A window the security check has closed meanwhile is opened again, as after a new sign-in.
            if (form.IsDisposed)
                form = await OpenAsync();
            // What the menu button runs, awaited to its end (the page's load with it).
            var menu = MenuButton(form, route.Key)?.Tag as ClientMenu;
            Assert.True(menu is not null, route.Key + " has no menu button");
            await DashUi.Invoke(form, "OpenRouteAsync", menu!.Path, menu.Name, null!);
            if (!form.IsDisposed)
                Assert.Equal(route.Value, Page(form)!.GetType().Name);
            if (!form.IsDisposed)
                seen.Add(route.Key);
            Assert.True(errors.Count == 0, route.Key + ": " + string.Join(" | ", errors));
        }
        Assert.True(seen.Count > Pages.Count / 2);

        if (form.IsDisposed)
            form = await OpenAsync();
        await OpenMenuAsync(form, DataRoutes.CustomersLarge);
        var customers = DashUi.Field<DataGridView>(Page(form)!, "_grid");
        await DashUi.Until(() => customers.Rows.Count > 0);
        await OpenMenuAsync(form, ClientMenuCatalog.FinanceRecordsPath);
        await DashUi.Until(() => DashUi.Find<DataGridView>(Page(form)!, grid => grid.Rows.Count > 0) is not null);
        var native = await OpenMenuAsync(form, "/native/module");
        Assert.NotNull(DashUi.Find<Label>(native, label => label.Text == "/native/module"));
        // A page's permission entry (FinanceRecord, under the records' entry; a key with colons, which parses as a URI) is a right, not a button.
        Assert.All(new[] { "FinanceRecord", "finance:received:update", "expense:create", "role:perm" }, path => Assert.Null(MenuButton(form, path)));
        Assert.True(errors.Count == 0, string.Join(" | ", errors));
    });

    [Fact]
    public void The_security_check_shows_why_the_session_ends_and_only_then_closes_the_window_when_the_handshake_is_refused() => RunLong(async () =>
    {
        var api = SignedIn();
        var form = new MainForm(api, await server.SessionAsync(api)) { ShowInTaskbar = false };
        string? said = null;
        var openWhileShown = false;
        _ = DashUi.AnswerAsync<Form>(box => Ui.IsMessageBox(box) && box.Text == UiText.SessionEndedTitle(), box =>
        {
            said = Ui.BoxText(box);
            openWhileShown = !form.IsDisposed && form.Visible;
            box.DialogResult = DialogResult.OK;
            return Task.CompletedTask;
        });

        // As Program.Main runs the window (Application.Run; here a modal loop, as the tests' one UI
        // thread runs its own): the call returns once the window has closed.
        form.ShowDialog();

        Assert.Equal("licence refused: this server does not issue leases", said);
        Assert.True(openWhileShown);
        Assert.False(form.RequestRelogin);
    });

    [Fact]
    public void Logout_closes_the_window_and_asks_for_a_new_sign_in() => DashUi.Run(async () =>
    {
        var form = await OpenAsync();
        Assert.False(form.RequestRelogin);

        DashUi.Find<Button>(form, button => button.AccessibleName == UiText.LogoutLabel())!.PerformClick();

        Assert.True(form.IsDisposed);
        Assert.True(form.RequestRelogin);
    });

    [Fact]
    public void An_account_without_menus_is_asked_to_sign_in_with_another() => DashUi.Run(async () =>
    {
        // A stand-in of its own, whose menus are all taken away, so the others keep theirs.
        using var own = new StandInServer();
        using var http = new HttpClient { BaseAddress = new Uri(own.Url) };
        foreach (var menu in System.Text.Json.Nodes.JsonNode.Parse(await http.GetStringAsync("/api/desktop/inventory/menus/manage"))!["data"]!.AsArray())
            (await http.DeleteAsync("/api/desktop/inventory/menus/" + menu!["id"])).EnsureSuccessStatusCode();
        var asked = DashUi.AnswerMessage(DialogResult.Yes);
        var api = new ClientApi(own.Url);
        var form = new MainForm(api, await own.SessionAsync(api)) { ShowInTaskbar = false };
        form.Show();

        Assert.Contains("当前账号没有左侧功能权限", await asked);
        await DashUi.Until(() => form.IsDisposed);
        Assert.True(form.RequestRelogin);
    });

    [Fact]
    public void The_badge_counts_the_pending_notices_and_a_new_one_pops_up_and_opens_its_page() => DashUi.Run(async () =>
    {
        var form = await OpenAsync();
        var badge = DashUi.Field<Label>(form, "_notificationBadge");
        var pending = (await SignedIn().GetDashboardNotificationsAsync()).PendingCount;
        await DashUi.Until(() => badge.Visible && badge.Text == pending.ToString());

        await DashUi.Until(() => DashUi.Field<Form>(form, "_noticePopup") is not null);
        var popup = DashUi.Field<Form>(form, "_noticePopup");
        Assert.Equal("服务器升级提醒", popup.Text);
        popup.Controls.OfType<Button>().Single(button => button.Text == UiText.NoticeOpenLabel()).PerformClick();

        await DashUi.Until(() => Page(form) is FinanceRecordsPage page && DashUi.Find<DataGridView>(page, grid => grid.Rows.Count > 0) is not null);
        await DashUi.Until(() => badge.Text == (pending - 1).ToString() && DashUi.Field<Form>(form, "_noticePopup") is null);
        var after = await SignedIn().GetDashboardNotificationsAsync();
        Assert.True(after.Todos.Single(item => item.Title == "服务器升级提醒").IsRead);
    });

    [Fact]
    public void The_profile_shows_the_user_and_changes_the_avatar_and_the_password() => DashUi.Run(async () =>
    {
        using var watch = new MessageWatch();
        var errors = watch.Said;
        var form = await OpenAsync();
        DashUi.Field<ContextMenuStrip>(form, "_accountMenu").Items.Cast<ToolStripItem>().Single(item => item.Text == UiText.ProfileLabel()).PerformClick();
        await DashUi.Until(() => Page(form) is ProfilePage);
        var page = (ProfilePage)Page(form)!;
        await DashUi.Until(() => DashUi.Find<Label>(page, label => label.Text == "admin") is not null);
        Assert.Equal("管理员", DashUi.Field<Label>(form, "_userText").Text);

        var picture = Path.Combine(Path.GetTempPath(), $"avatar-{Guid.NewGuid():N}.png");
        using (var image = new Bitmap(24, 24)) image.Save(picture, System.Drawing.Imaging.ImageFormat.Png);
        typeof(ProfilePage).GetField("_selectedFile", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.SetValue(page, picture);
        var save = DashUi.Field<Button>(page, "_saveAvatar");
        save.Enabled = true;
        save.PerformClick();
        await DashUi.Until(() => DashUi.Field<Label>(page, "_feedback").Text == baa.dvb.BAz());
        Assert.NotEmpty((await SignedIn().GetProfileAsync()).Avatar);
        await DashUi.Until(() => DashUi.Field<PictureBox>(form, "_avatarPicture").Visible);

        DashUi.Field<TextBox>(page, "_current").Text = "admin123";
        DashUi.Field<TextBox>(page, "_password").Text = DashUi.Field<TextBox>(page, "_confirm").Text = "admin456";
        DashUi.Find<Button>(page, button => button.Text == baa.dvb.agg())!.PerformClick();
        await DashUi.Until(() => DashUi.Field<Label>(page, "_feedback").Text == baa.dvb.BAu());
        DashUi.Field<TextBox>(page, "_current").Text = "admin123";
        DashUi.Field<TextBox>(page, "_password").Text = DashUi.Field<TextBox>(page, "_confirm").Text = "admin789";
        DashUi.Find<Button>(page, button => button.Text == baa.dvb.agg())!.PerformClick();
        await DashUi.Until(() => DashUi.Field<Label>(page, "_feedback").Text.StartsWith(baa.dvb.BAV()));
        // The admin's password goes back, for the sign-ins of the other tests.
        DashUi.Field<TextBox>(page, "_current").Text = "admin456";
        DashUi.Field<TextBox>(page, "_password").Text = DashUi.Field<TextBox>(page, "_confirm").Text = "admin123";
        DashUi.Find<Button>(page, button => button.Text == baa.dvb.agg())!.PerformClick();
        await DashUi.Until(() => DashUi.Field<Label>(page, "_feedback").Text == baa.dvb.BAu());
        Assert.True(errors.Count == 0, string.Join(" | ", errors));
    });

    [Fact]
    public void The_update_check_offers_the_server_update_and_the_button_requests_it() => DashUi.Run(async () =>
    {
        using var watch = new MessageWatch();
        var errors = watch.Said;
        var form = await OpenAsync();
        var button = DashUi.Field<Button>(form, "_softwareUpdateButton");
        await DashUi.Until(() => button.Text == UiText.UpdateAvailableLabel());

        button.PerformClick();

        await DashUi.Until(() => DashUi.Field<bool>(form, "_serverUpdateRequested"));
        Assert.True(errors.Count == 0, string.Join(" | ", errors));
    });

    [Fact]
    public void The_client_update_downloads_the_release_file_before_its_updater_starts()
    {
        var api = SignedIn();
        var started = DateTime.Now.AddSeconds(-1);

        // No updater program is installed here, so starting it fails once the release is on disk.
        Assert.ThrowsAny<Exception>(() => api.DownloadClientUpdateAsync("1.0.0").GetAwaiter().GetResult());

        var folder = new DirectoryInfo(Path.GetTempPath()).GetDirectories("IMClientUpdate_*").Where(dir => dir.CreationTime >= started).OrderBy(dir => dir.CreationTime).Last();
        using var http = new HttpClient();
        var served = http.GetByteArrayAsync(server.Url + "/downloads/IntegratedManagement.Client-1.1.0.zip").GetAwaiter().GetResult();
        var downloaded = File.ReadAllBytes(Path.Combine(folder.FullName, "IntegratedManagement.Client-1.1.0.zip"));
        folder.Delete(true);
        Assert.Equal(served, downloaded);
    }

    /// <summary>The state a sign-in leaves for the REST helpers (sign-in itself stops at the licence check).</summary>
    private ClientApi SignedIn() => server.SignedIn();

    /// <summary>The main window as Program opens it after a sign-in, once its side bar and first page are in.</summary>
    private Task<MainForm> OpenAsync() => OpenAsync(server, SignedIn());

    private static async Task<MainForm> OpenAsync(StandInServer server, ClientApi api, string username = "admin", string password = "admin123")
    {
        var form = new MainForm(api, await server.SessionAsync(api, username, password)) { ShowInTaskbar = false };
        form.Show();
        // The start ends with the dashboard's first load (its time of update shows).
        await DashUi.Until(() => form.IsDisposed || Page(form) is DashboardPage page && DashUi.Field<Label>(page, "_updated").Text.Length > 0);
        return form;
    }

    /// <summary>
    /// The page a side bar button opens, for the tests of the other pages: the main window opened
    /// with the api (signed in as MainWindow's are, or as the given stored user), then its menu button's route. The security
    /// check is stopped: the stand-in refuses its handshake, so it would close the window within 30
    /// to 90 seconds (the test above covers that).
    /// </summary>
    internal static async Task<T> OpenFromSideBarAsync<T>(StandInServer server, ClientApi api, string path, string username = "admin", string password = "admin123") where T : Control
    {
        var form = await OpenAsync(server, api, username, password);
        DashUi.Field<System.Windows.Forms.Timer>(form, "_accessHeartbeatTimer").Stop();
        return (T)await OpenMenuAsync(form, path);
    }

    /// <summary>Opens another route from the side bar of the window that shows the page.</summary>
    internal static Task<Control> OpenSideBarMenuAsync(Control page, string path) => OpenMenuAsync((MainForm)page.FindForm(), path);

    private static Control? Page(MainForm form) => form.IsDisposed ? null : DashUi.Field<Panel>(form, "_content").Controls.Cast<Control>().FirstOrDefault();

    private static Button? MenuButton(MainForm form, string path) =>
        DashUi.Find<Button>(DashUi.Field<FlowLayoutPanel>(form, "_navigationItems"), button => button.Tag is ClientMenu menu && menu.Path == path);

    private static async Task<Control> OpenMenuAsync(MainForm form, string path)
    {
        var menu = (ClientMenu)MenuButton(form, path)!.Tag;
        await DashUi.Invoke(form, "OpenRouteAsync", menu.Path, menu.Name, null!);
        return Page(form)!;
    }

    /// <summary>Collects the text of every message box that shows (and closes it) while the test runs, for it to find none.</summary>
    private sealed class MessageWatch : IDisposable
    {
        private readonly System.Windows.Forms.Timer _timer = new() { Interval = 100 };

        public MessageWatch()
        {
            _timer.Tick += (_, _) =>
            {
                foreach (var box in Application.OpenForms.Cast<Form>().Where(item => !item.InvokeRequired && item.Visible && Ui.IsMessageBox(item)).ToList())
                {
                    // The security check's box says why the session ends; the test opens the window again.
                    if (box.Text != UiText.SessionEndedTitle())
                        Said.Add(box.Text + ": " + Ui.BoxText(box));
                    box.DialogResult = DialogResult.OK;
                }
            };
            _timer.Start();
        }

        public List<string> Said { get; } = [];

        public void Dispose() => _timer.Dispose();
    }

    private static async Task Until(Func<bool> done, TimeSpan limit)
    {
        for (var until = DateTime.UtcNow + limit; !done(); await Task.Delay(100))
        {
            if (DateTime.UtcNow > until)
                throw new TimeoutException("the window did not reach the expected state");
        }
    }

    /// <summary>As DashUi.Run, on the same UI thread, for a test that waits for the security check (up to 90 s and its handshake).</summary>
    private static void RunLong(Func<Task> body)
    {
        ExceptionDispatchInfo? failure = null;
        using var finished = new ManualResetEventSlim();
        DashUi.Context.Post(async _ =>
        {
            try { await body(); }
            catch (Exception ex) { failure = ExceptionDispatchInfo.Capture(ex); }
            finally { finished.Set(); }
        }, null);
        if (!finished.Wait(TimeSpan.FromSeconds(150)))
            throw new TimeoutException("the window test did not finish");
        failure?.Throw();
    }
}
