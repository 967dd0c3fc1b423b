/*
 * A WinForms page that shows an AI billing account: balance, today's spend and request count, an
 * API key, and a paged list of recharge records, all filled from one ClientApi call. Every action
 * goes through RunWorkAsync, which drops clicks while other work runs and then re-derives button
 * states from the last loaded account. Writing the key and recharging reload the page afterwards.
 * Recharge asks for an amount, creates an order, shows its base64 QR image and polls the order
 * state until it is paid, expires or the window closes.
 */
using System.Drawing;

namespace IntegratedManagement.Client;

internal sealed class AiBillingPage : UserControl
{
    private readonly ClientApi _api;
    private readonly Label _balance = ReferenceUi.Text("0.00 元", 17, true);
    private readonly Label _today = ReferenceUi.Text("0.00 元", 17, true);
    private readonly Label _requests = ReferenceUi.Text("0.00 元", 17, true);
    private readonly Label _status = ReferenceUi.Text("等待同步。", 9, false, ReferenceUi.Muted);
    private readonly TextBox _key = new() { ReadOnly = true, BorderStyle = BorderStyle.FixedSingle, UseSystemPasswordChar = true };
    private readonly DataGridView _bills = new();
    private readonly Button _recharge = ReferenceUi.Button("充值", true, 70);
    private readonly Button _write = ReferenceUi.Button("写入配置", true, 122);
    private readonly Button _show = ReferenceUi.Button("查看", false, 64);
    private readonly Button _copy = ReferenceUi.Button("复制", false, 64);
    private readonly Button _sync = ReferenceUi.Button("终端同步", false, 104);
    private readonly Button _previous = ReferenceUi.Button("上一页", false, 72);
    private readonly Button _next = ReferenceUi.Button("下一页", false, 72);
    private readonly Label _pageLabel = ReferenceUi.Text("第 1 页", 9, false, ReferenceUi.Muted);
    /// <summary>
    /// Last account loaded. It stays null until the first load succeeds, so UpdateButtons keeps the
    /// key, recharge and paging buttons disabled until then.
    /// </summary>
    private AiBillingAccount? _account;
    /// <summary>
    /// True while a RunWorkAsync call is in flight. Any click that arrives during that time returns
    /// without doing anything.
    /// </summary>
    private bool _working;

    public AiBillingPage(ClientApi api)
    {
        _api = api;
        Tag = "aiBilling";
        BackColor = ReferenceUi.Background;
        var scroll = new Panel { Dock = DockStyle.Fill, AutoScroll = true, Padding = new Padding(22, 16, 20, 10) };
        var content = new Panel { Dock = DockStyle.Top, Height = 760, MinimumSize = new Size(530, 0) };
        var heading = ReferenceUi.Heading("AI 账户", null, 54);
        var refresh = ReferenceUi.Button("刷新", false, 76);
        // Reloads the current page, or page 1 if no account has been loaded yet.
        refresh.Click += async (_, _) => await RunWorkAsync(() => LoadPageAsync(_account?.Page ?? 1));
        ReferenceUi.Right(heading, refresh);
        var card = ReferenceUi.Card(444, 18);
        var billHeading = ReferenceUi.Heading("充值记录", null, 46);
        var pager = ReferenceUi.Flow(40);
        pager.Dock = DockStyle.Bottom;
        _pageLabel.Margin = new Padding(0, 10, 12, 0);
        pager.Controls.AddRange(new Control[] { _previous, _next, _pageLabel });
        ReferenceUi.Grid(_bills, 36);
        ReferenceUi.Column(_bills, "Balance", "账户余额", 130, 65);
        ReferenceUi.Column(_bills, "Category", "类型", 72, 65);
        ReferenceUi.Column(_bills, "Amount", "金额", 80, 65);
        ReferenceUi.Column(_bills, "Balance", "变动后余额", 80, 65);
        card.Controls.AddRange(new Control[] { _bills, pager, billHeading });
        // WinForms docks controls in reverse collection order, so the heading, added last, is laid
        // out first and ends up at the top. Summary, Credential and the card follow below it.
        content.Controls.AddRange(new Control[] { card, Credential(), Summary(), heading });
        scroll.Controls.Add(content);
        Controls.Add(scroll);
        _recharge.Click += async (_, _) => await RunWorkAsync(CreateRechargeAsync);
        _write.Click += async (_, _) => await RunWorkAsync(RefreshAndWriteAsync);
        _sync.Click += async (_, _) => await RunWorkAsync(SyncTerminalsAsync);
        _show.Click += (_, _) => { _key.UseSystemPasswordChar = !_key.UseSystemPasswordChar; _show.Text = _key.UseSystemPasswordChar ? "查看" : "隐藏"; };
        _copy.Click += (_, _) => { if (_key.Text.Length > 0) { Clipboard.SetText(_key.Text); _status.Text = "已复制 API Key。"; } };
        // The fallbacks 2 and 0 both give page 1 when no account is loaded. The paging buttons are
        // disabled in that state anyway.
        _previous.Click += async (_, _) => await RunWorkAsync(() => LoadPageAsync((_account?.Page ?? 2) - 1));
        _next.Click += async (_, _) => await RunWorkAsync(() => LoadPageAsync((_account?.Page ?? 0) + 1));
        UpdateButtons();
        // The first load also goes through RunWorkAsync, so the buttons stay disabled until the
        // data arrives.
        Load += async (_, _) => await RunWorkAsync(() => LoadPageAsync(1));
    }

    private Control Summary()
    {
        var row = new TableLayoutPanel { Dock = DockStyle.Top, Height = 98, ColumnCount = 3, RowCount = 1 };
        // Three equal-width columns, one per summary tile.
        for (var index = 0; index < 3; index++) row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.333332F));
        foreach (var item in new[] { ("账户余额", _balance), ("今日用量", _today), ("今日次数", _requests) })
        {
            var panel = new Panel { Dock = DockStyle.Fill, BackColor = Color.White, Margin = new Padding(0, 0, 10, 12), Padding = new Padding(14, 10, 10, 6) };
            var title = ReferenceUi.Text(item.Item1, 9, false, ReferenceUi.Muted);
            title.Location = new Point(14, 12);
            var line = ReferenceUi.Flow(36);
            line.WrapContents = false;
            line.Dock = DockStyle.Bottom;
            item.Item2.Margin = new Padding(0, 0, 10, 0);
            line.Controls.Add(item.Item2);
            // Only the balance tile carries the recharge button.
            if (item.Item1 == "账户余额") line.Controls.Add(_recharge);
            panel.Controls.AddRange(new Control[] { line, title });
            // Value-tuple equality compares the title string and the label reference. IndexOf
            // therefore finds the tile's own entry and places tiles 0, 1 and 2 in columns 0, 1 and
            // 2.
            row.Controls.Add(panel, Array.IndexOf(new[] { ("账户余额", _balance), ("今日用量", _today), ("今日次数", _requests) }, item), 0);
        }
        return row;
    }

    private Control Credential()
    {
        var card = ReferenceUi.Card(144, 18);
        var heading = ReferenceUi.Heading("API 凭证", null, 44);
        var actions = ReferenceUi.Flow(40);
        actions.Dock = DockStyle.Bottom;
        _status.Margin = new Padding(0, 9, 0, 0);
        actions.Controls.AddRange(new Control[] { _write, _copy, _show, _sync, _status });
        _key.Dock = DockStyle.Fill;
        _key.PlaceholderText = "余额为 0 时保持为空";
        var keyPanel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(0, 0, 0, 6) };
        keyPanel.Controls.Add(_key);
        card.Controls.AddRange(new Control[] { keyPanel, actions, heading });
        return card;
    }

    private async Task RunWorkAsync(Func<Task> work)
    {
        if (_working) return;
        _working = true;
        UpdateButtons();
        // Failures are reported through MainForm.Error unless the page has already been disposed.
        // The finally block always clears the busy flag.
        try { await work(); }
        catch (Exception exception) { if (!IsDisposed) MainForm.Error("AI 账户", exception.Message); }
        finally { _working = false; if (!IsDisposed) UpdateButtons(); }
    }

    private void UpdateButtons()
    {
        // A key counts as present only when ApiKey is not null, empty or whitespace.
        var exists = !string.IsNullOrWhiteSpace(_account?.ApiKey);
        _write.Text = exists ? "重新生成并写入" : "写入配置";
        // Writing is allowed for any loaded account whose Status is not "unavailable". A null
        // account fails the pattern and disables the button.
        _write.Enabled = !_working && _account is { Status: not "unavailable" };
        _copy.Enabled = _show.Enabled = !_working && exists;
        _sync.Enabled = !_working && exists && _account?.Status == "configured";
        _recharge.Enabled = !_working && _account is { Status: "configured", RechargeAvailable: true };
        // With no account loaded, the lifted comparison null > 1 is false, so the button is
        // disabled.
        _previous.Enabled = !_working && _account?.Page > 1;
        // Example: Page 2, Limit 20, Total 45 gives 40 < 45, so Next is enabled. With Total 40 it
        // is disabled.
        _next.Enabled = !_working && _account is not null && _account.Page * _account.Limit < _account.Total;
    }

    private async Task LoadPageAsync(int page)
    {
        var account = await _api.GetAiBillingAccountAsync(page: page);
        // The control may be closed while the request is pending, so nothing is touched after
        // disposal.
        if (IsDisposed) return;
        _account = account;
        // Amounts arrive in cents. For example, 12345 is shown as "123.45 元".
        _balance.Text = $"{(decimal)account.BalanceCents / 100:0.00} 元";
        _today.Text = $"{(decimal)account.TodayCents / 100:0.00} 元";
        _requests.Text = account.TodayRequests.ToString("0");
        // Every reload masks the key again and resets the toggle label.
        _key.UseSystemPasswordChar = true;
        _show.Text = "查看";
        _key.Text = account.ApiKey;
        // "unavailable" takes precedence. Otherwise RechargeAvailable picks between the two
        // remaining messages.
        _status.Text = account.Status == "unavailable" ? "账户暂不可用。" : account.RechargeAvailable ? "账户已生成。" : "当前余额为 0，不能创建终端账户。";
        _bills.DataSource = account.Bills.ToList();
        _pageLabel.Text = $"第 {account.Page} 页，共 {account.Total:0} 条";
    }

    private async Task RefreshAndWriteAsync()
    {
        // Whether a key exists is judged from the text box. If one does, the user must confirm,
        // and the flag is passed to RotateLocalAiKeyAsync.
        var exists = _key.Text.Length > 0;
        if (exists && MessageBox.Show(this, "重新生成后旧的 API Key 会立即停止调用。继续吗？", "重新生成并写入", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK) return;
        await _api.RotateLocalAiKeyAsync(exists);
        // Reloads the same page so the key and status reflect the server. The success message is
        // set afterwards because LoadPageAsync overwrites _status.
        await LoadPageAsync(_account?.Page ?? 1);
        _status.Text = "配置已写入。";
    }

    private async Task CreateRechargeAsync()
    {
        using var confirm = new Form { Text = "充值", StartPosition = FormStartPosition.CenterParent, ClientSize = new Size(315, 120), MinimizeBox = false, MaximizeBox = false };
        var cents = new NumericUpDown { Minimum = 1, Maximum = 1000, DecimalPlaces = 2, Value = 10, Width = 145, Location = new Point(115, 16) };
        confirm.Controls.AddRange(new Control[] { ReferenceUi.Text("充值金额（元）", 10), cents, ReferenceUi.Button("创建订单", true, 116) });
        // These indexes follow the AddRange order: 0 is the label and 2 is the order button.
        confirm.Controls[0].Location = new Point(14, 20);
        confirm.Controls[2].Location = new Point(144, 68);
        ((Button)confirm.Controls[2]).DialogResult = DialogResult.OK;
        // Clicking the button or pressing Enter closes the dialog with OK. Cancel or the close box
        // returns early.
        confirm.AcceptButton = (IButtonControl)confirm.Controls[2];
        if (confirm.ShowDialog(this) != DialogResult.OK) return;
        var order = await _api.CreateAiRechargeOrderAsync((int)(cents.Value * 100));
        using var window = new Form { Text = "扫码支付", StartPosition = FormStartPosition.CenterParent, ClientSize = new Size(350, 405), MinimizeBox = false, MaximizeBox = false };
        // GDI+ needs the source stream open for the image's lifetime. Both are disposed together
        // when the method ends.
        using var stream = new MemoryStream(Convert.FromBase64String(order.QrImage));
        using var image = Image.FromStream(stream);
        var picture = new PictureBox { Image = image, SizeMode = PictureBoxSizeMode.Zoom, Bounds = new Rectangle(47, 57, 256, 256) };
        var amount = ReferenceUi.Text($"{(decimal)order.AmountCents / 100:0.00} 元", 18, true);
        amount.Location = new Point(32, 18);
        var info = ReferenceUi.Text("请使用手机扫一扫完成支付。", 10, false, ReferenceUi.Muted);
        info.Location = new Point(32, 336);
        var check = ReferenceUi.Button("确认支付", false, 112);
        check.Location = new Point(204, 329);
        window.Controls.AddRange(new Control[] { amount, picture, info, check });
        // Polls the order state every 4.5 seconds while the payment window is open.
        using var timer = new System.Windows.Forms.Timer { Interval = 4500 };
        var polling = false;
        var paid = false;

        async Task PollAsync()
        {
            // The flag keeps a timer tick and a button click from querying at the same time.
            if (polling || window.IsDisposed) return;
            polling = true;
            try
            {
                var state = await _api.GetAiRechargeStateAsync(order.OrderNo);
                if (window.IsDisposed) return;
                // Closing on "paid" also stops the timer through FormClosed. "expired" stops
                // polling and disables the manual check.
                if (state.Status == "paid") { paid = true; window.Close(); }
                else if (state.Status == "expired") { timer.Stop(); check.Enabled = false; info.Text = "订单已过期，请重新发起充值。"; }
                else info.Text = "请使用手机扫一扫完成支付。";
            }
            catch (Exception) { if (!window.IsDisposed) info.Text = "支付状态暂时无法查询。"; }
            finally { polling = false; }
        }

        timer.Tick += async (_, _) => await PollAsync();
        check.Click += async (_, _) => await PollAsync();
        // Polling starts only once the window is visible.
        window.Shown += (_, _) => timer.Start();
        window.FormClosed += (_, _) => timer.Stop();
        // ShowDialog blocks until the window closes, whether or not payment happened. Page 1 is
        // then reloaded so the balance and records are current.
        window.ShowDialog(this);
        await LoadPageAsync(1);
        if (paid) _status.Text = "支付已确认，账户余额已更新。";
    }

    private async Task SyncTerminalsAsync()
    {
        // Passes false, the same value RefreshAndWriteAsync sends when no key exists. It asks no
        // confirmation and does not reload the page.
        await _api.RotateLocalAiKeyAsync(false);
        _status.Text = "配置已写入。";
    }
}
