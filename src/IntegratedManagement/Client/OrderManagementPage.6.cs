/*
 * Builds the order page's create-order dialog and its detail view. AddOrder collects fields and at
 * most one image path in a modal dialog, submits a NewOrder through the API, and after
 * confirmation returns to page 1 and reloads the list. OpenDetail fetches one order's detail and
 * passes it to ShowDetail. ShowDetail rebuilds the detail panel as a rail of section tabs beside a
 * scrolling area, and SelectTab rebuilds that area on each tab click. The rail moves between the
 * side and the top as the content width crosses 916 pixels.
 */
namespace IntegratedManagement.Client;

internal sealed partial class OrderManagementPage : UserControl
{
    private async Task AddOrder()
    {
        using var dialog = new OrderActionDialog("新增订单", "提交后待审核", 600, null);
        // The generated name joins fixed text, the current user's name and today's date as
        // yyyyMMdd. The caret is then placed after it so typing continues at the end.
        var generate = ReferenceUi.Button(Text.caR, true, 88); generate.Click += (_, _) => { string name = $"{Text.caP}{_user.Name}{Text.caQ}{DateOnly.FromDateTime(DateTime.Now):yyyyMMdd}"; dialog.ActName("订单名称")!.Text = name; dialog.ActName("订单名称")!.SelectionStart = name.Length; };
        dialog.Section(Text.caS); dialog.Field(Text.caT, generate, false, true);
        var hint = ReferenceUi.Text(Text.caV, 9F, false, Muted); hint.MaximumSize = new Size(410, 0);
        dialog.Field(Text.caU, hint, false, true);
        dialog.Section(Text.caW);
        var select = ReferenceUi.Button("选择图片", false, 152); string? selected = null; select.AllowDrop = true;
        // Both drag handlers accept only a drop of exactly one path that passes SafeImagePath. A
        // multi-file drop shows no copy effect and leaves the selection unchanged.
        select.DragEnter += (_, e) => { if (e.Data?.GetData(DataFormats.FileDrop) is string[] { Length: 1 } paths && SafeImagePath(paths[0])) e.Effect = DragDropEffects.Copy; };
        select.DragDrop += (_, e) => { if (e.Data?.GetData(DataFormats.FileDrop) is string[] { Length: 1 } paths && SafeImagePath(paths[0])) { selected = paths[0]; select.Text = Path.GetFileName(selected); } };
        select.Click += (_, _) => { using var open = new OpenFileDialog(); if (open.ShowDialog(dialog) == DialogResult.OK && SafeImagePath(open.FileName)) { selected = open.FileName; select.Text = Path.GetFileName(selected); } };
        dialog.Field(Text.caX, select, true, true);
        // Name and customer are trimmed, and if either is empty Submit returns false after showing
        // a message, so nothing is sent. The image list is empty when nothing was chosen;
        // otherwise it holds the single selected path.
        dialog.Submit = async () => { var order = new NewOrder(dialog!.ActValue("订单名称")!.Trim(), dialog.ActValue("客户/公司名称")!.Trim(), selected == null ? Array.Empty<string>() : new[] { selected }, dialog.ActDate("交单日期"), dialog.ActValue("服务合作期"), dialog.ActValue("服务内容"), dialog.ActValue("联系人(称谓,全称)"), dialog.ActValue("电话，邮箱..."), dialog.ActValue("有效时间段"), Primary(dialog.Active(Text.caY)?.Id), ((OrderManagement.OrderOption)dialog.Active("线索来源")!).Id, _user.Id, dialog.ActValue("备注")); if (order.Name.Length == 0 || order.Customer.Length == 0) { ApiClient.FriendlyMessage(Text.caZ); return false; } await Field(() => _api.CreateOrder(_session.Current(), order)); return true; };
        // Only a confirmed dialog resets paging to the first page before reloading.
        if (dialog.ShowDialog(this) != DialogResult.OK) return; _page = 1; await LoadOrders();
    }

    private Task OpenDetail(long id, int page = 0, Func<Task>? detailOpened = null)
    {
        // Each call bumps the shared counter, and a reply that arrives after a newer call or after
        // disposal is dropped. For example, opening order A and then B quickly gives versions 1
        // and 2, so A's late reply cannot overwrite B's detail.
        int version = ++_detailVersion;
        return RunAction(async () =>
        {
            var detail = await _api.GetOrderDetailAsync(id); if (IsDisposed || version != _detailVersion) return; ShowDetail(detail, page);
            // The callback runs only when the detail was actually shown, not when a stale reply
            // was dropped.
            if (detailOpened != null) await detailOpened();
        });
    }

    private void ShowDetail(OrderManagement.OrderDetail detail, int page)
    {
        // narrow starts from the current width, but applied is false, so the first apply run
        // always positions the rail.
        var order = detail.Order; var content = _detailContent; bool narrow = content.Width < 916, applied = false; var logs = detail.Logs;
        // Old section controls are disposed, not just removed, before the panel is rebuilt.
        _detailPanel.SuspendLayout(); content.Visible = false; _detailPanel.Controls.Clear(); foreach (Control old in content.Controls.Cast<Control>().ToArray()) old.Dispose(); content.Controls.Clear(); _detailPanel.Visible = true;
        var rail = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, Width = 294, Padding = Padding.Empty, BackColor = Color.White }; var tabButtons = DetailSections(order).Select(name => new DetailTabButton(name)).ToArray(); foreach (var tab in tabButtons) rail.Controls.Add(tab);
        var viewport = new Panel { Dock = DockStyle.Fill, BackColor = Background, Padding = Padding.Empty };
        var main = new TableLayoutPanel { Dock = DockStyle.Top, ColumnCount = 1, Padding = new Padding(18), BackColor = Background, AutoSizeMode = AutoSizeMode.GrowAndShrink, MinimumSize = new Size(0, 649), Margin = new Padding(0, 0, 16, 0) };
        viewport.AutoScroll = true; viewport.Controls.Add(main);
        EventHandler apply = (_, _) =>
        {
            // At width 900 compact is true, so the rail goes to column 0, row 1 and column 1
            // collapses to 0. At 1000 the rail sits in column 1, row 0 with a 294-pixel column.
            bool compact = content.Width < 916;
            // After the first run, only a change across the 916 width threshold moves the rail and
            // resizes its column, so ordinary resizes do nothing.
            if (applied && narrow == compact) return; applied = true; narrow = compact; content.SetCellPosition(rail, new TableLayoutPanelCellPosition(!narrow ? 1 : 0, narrow ? 1 : 0)); content.ColumnStyles[1].Width = narrow ? 0 : 294; main.Margin = narrow ? Padding.Empty : new Padding(0, 0, 16, 0);
        };
        // With a handle already present the layout is applied at once; otherwise it waits for
        // handle creation. Later size changes rerun the same check.
        if (content.IsHandleCreated) apply(this, EventArgs.Empty); else content.HandleCreated += apply; content.SizeChanged += apply;
        void SelectTab(int index)
        {
            for (int i = 0; i < tabButtons.Length; i++) tabButtons[i].SetActive(i == index);
            // Previous section controls are disposed and the row styles reset, so each selection
            // builds the column from empty.
            main.SuspendLayout(); foreach (Control control in main.Controls.Cast<Control>().ToArray()) control.Dispose(); main.RowStyles.Clear(); main.RowCount = 0;
            // Action buttons appear only when the stated permission checks pass, and a null
            // _options counts as no permission. Maintenance edits are also offered to the order's
            // own salesperson.
            Control[] built = index switch
            {
                0 => new Control[] { Overview(order), Inventory(order, detail.Inventory) },
                1 => new Control[] { Files(order, detail.Attachments), Work("合同", detail.Contracts, _options?.CanManage == true ? "新建合同" : null, () => Contract(order), null) },
                2 => new Control[] { Profile("客户/服务信息", new[] { ("客户名称", order.Customer), ("联系人", order.ContactName), ("联系方式", order.Contact), ("销售", order.Sales), ("服务期", PeriodText(order)), ("来源", order.Source) }, ("备注", Empty(order.Remark, "暂无备注"))) },
                3 => new Control[] { Profit(order, false), Work("费用", detail.Expenses, "费用", () => Expense(order), null), Work("收款", detail.Payments, "记录", () => Payment(order), null) },
                4 => new Control[] { HrRequirement(order, true) },
                5 => new Control[] { Work("工单", detail.Tickets, "新建工单", () => Ticket(order), row => _navigate($"computer-maintenance?orderId={row.Id}")) },
                6 => new Control[] { Work("维护记录", detail.Records, _options?.CanManage == true || _options?.CanApprove == true || order.SalesId == _user.Id ? "修改" : null, () => Maintain(order), null) },
                _ => new Control[] { Logs(logs, null) }
            };
            foreach (Control part in built) AddSection(main, part);
            // Scrolling returns to the top so a newly chosen section does not open at the previous
            // offset.
            main.ResumeLayout(); viewport.AutoScrollPosition = Point.Empty;
        }
        // index copies i so each button's handler selects its own position rather than the loop's
        // final value.
        for (int i = 0; i < tabButtons.Length; i++) { int index = i; tabButtons[i].Click += (_, _) => SelectTab(index); }
        foreach (Control item in new Control[] { rail, viewport }) content.Controls.Add(item);
        // Deferring the first selection lets the resumed layout settle before sections are built;
        // the requested page is selected, and any index past the listed arms shows the logs.
        content.ResumeLayout(); _detailPanel.ResumeLayout(true); BeginInvoke(new Action(() => SelectTab(page))); content.Visible = true;
    }
}
