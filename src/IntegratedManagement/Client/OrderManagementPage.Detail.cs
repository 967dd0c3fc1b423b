/*
 * Builds and shows the detail module for one order. LoadView fetches the order's detail, adds
 * images to the order and its logs, and hands the result to ShowDetail, which replaces the list
 * viewport with a newly built tree in the detail host. That tree stacks a toolbar, a header card,
 * a strip of eight tab buttons and a two-column content area, and a local Show function rebuilds
 * both columns whenever a tab is picked. Table and Attach build the per-tab cards, framed by Wrap
 * and stacked with Add, while CloseDetail hides the module again. Context builds a per-row menu of
 * order actions, and Export writes the order's header fields to a workbook.
 */
using System.Drawing.Drawing2D;
using OrderManagement;

namespace IntegratedManagement.Client;

/// <summary>Reference order-management screen.</summary>
internal sealed partial class OrderManagementPage : UserControl
{
    /// <summary>Appends a control to a new auto-sized row of a stacked layout.</summary>
    private static void Add(TableLayoutPanel layout, Control control)
    {
        // Growing RowCount first makes RowCount - 1 the new row's index, so each call places its
        // control below all earlier ones; with two rows, the control lands in row 2 of three.
        layout.RowCount++;
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.Controls.Add(control, 0, layout.RowCount - 1);
    }

    /// <summary>Wraps a control in an auto-sized rounded card.</summary>
    private static Control Wrap(Control content, int padding = 14)
    {
        var card = ReferenceUi.Card(0, 16);
        card.AutoSize = true;
        // GrowAndShrink lets the card follow its content's size in both directions rather than
        // only grow.
        card.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        card.Padding = new Padding(padding);
        // The bottom margin of 14 spaces consecutive cards in a stacked layout.
        card.Margin = new Padding(0, 0, 0, 14);
        card.Controls.Add(content);
        return card;
    }

    /// <summary>Loads the order's detail and shows it in the detail host.</summary>
    private async Task LoadView(long id, int page = 0, Func<Task>? detailOpened = null)
    {
        // Do not flash the order list centered over the existing detail view while this order hydrates.
        _scroll.Visible = false;
        // The finally restores the list viewport when no detail is shown, even when the request or a
        // later step throws; the exception still propagates.
        try
        {
            // The detail request comes first; WithImages then runs on the order and on the logs in
            // turn, and the with-expression keeps every other field of the response.
            var baseInfo = await _api.GetOrderDetailAsync(id);
            var detail = baseInfo with { Order = await WithImages(baseInfo.Order), Logs = await WithImages(baseInfo.Logs) };
            // ShowDetail runs before detailOpened, so the callback already finds the new module in
            // the host.
            ShowDetail(detail, page);
            if (detailOpened is not null) await detailOpened();
        }
        finally { if (!_detailHost.Visible) _scroll.Visible = true; }
    }

    /// <summary>Releases the refreshable module before showing its reusable list viewport.</summary>
    private void CloseDetail()
    {
        // The version counter changes on every close, before the host is hidden and the list is
        // shown again.
        _detailVersion++;
        _detailHost.Visible = false;
        _scroll.Visible = true;
    }

    /// <summary>Replaces the list viewport with the dedicated order module.</summary>
    private void ShowDetail(OrderManagement.OrderDetail detail, int page)
    {
        // A detail is one refreshable unit; remove and dispose stale controls instead of merely hiding them.
        foreach (Control child in _detailHost.Controls.Cast<Control>().ToArray()) child.Dispose();
        // Because the host is visible from here on, the finally in LoadView leaves the list hidden
        // once a detail has been shown.
        _scroll.Visible = false;
        _detailHost.Visible = true;
        // BringToFront raises the host in its parent's z-order so it is drawn over its siblings.
        _detailHost.BringToFront();
        var order = detail.Order;
        _detailHost.Tag = order;
        // The viewport scrolls the whole stacked root; the root is added to it only at the end of
        // this method.
        var detailViewport = new Panel { Dock = DockStyle.Fill, AutoScroll = true, Padding = new Padding(8, 15, 8, 0), BackColor = Surface };
        var root = Block();
        Add(root, Toolbar());
        Add(root, Header(detail));

        // The eight tab names; a name's position is the tab index used by Show, by page and by the
        // LoadPage calls, e.g. index 2 is the details table and 7 the log table.
        string[] names = [baa.dvb.aFa(), baa.dvb.tc(), baa.dvb.aFB(), baa.dvb.aFb(), baa.dvb.aFC(), baa.dvb.aFc(), baa.dvb.aFD(), baa.dvb.aFd()];
        var card = ReferenceUi.Card(53, 18);
        card.Margin = new Padding(0, 0, 0, 16);
        card.Padding = new Padding(15, 0, 8, 1);
        var tabs = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, AutoScroll = true, BackColor = Color.White };
        card.Controls.Add(tabs);
        // One button per name, in the same order, so buttons[i] and names[i] always refer to the
        // same tab.
        var buttons = names.Select(name => new DetailTabButton(name)).ToArray();
        tabs.Controls.AddRange(buttons);
        Add(root, card);

        // The main column takes the remaining width and the rail a fixed 294 pixels; the second
        // row is used only when the narrow layout moves the rail below main.
        var content = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, ColumnCount = 2, RowCount = 2, Margin = Padding.Empty };
        content.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        content.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 294));
        content.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        content.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        var main = Block();
        main.Margin = new Padding(0, 0, 16, 0);
        var rail = Block();
        content.Controls.Add(main, 0, 0);
        content.Controls.Add(rail, 1, 0);
        Add(root, content);

        // An order with no logs gets one placeholder entry built from the sales name (or a
        // fallback text) and the created date (or the order date), so the log table and the recent
        // list never start empty.
        var logs = detail.Logs.Count > 0 ? detail.Logs : [new(0, baa.dvb.aFE(), Fallback(order.Sales, baa.dvb.aFe()), Fallback(order.CreatedAt, order.OrderDate), null)];
        // This first rail content is short-lived: Show, called at the end of this method, disposes
        // both columns' children before filling them for the chosen tab.
        Add(rail, Info(order, false));
        Add(rail, Overview(order, true));
        Add(rail, Recent(logs.Take(4), () => _ = LoadPage(order.Id, 7)));

        // narrow records whether the rail currently sits below main; false matches the wide layout
        // as built.
        var narrow = false;
        void Show(int n)
        {
            // Clamping keeps any index within 0 to 7, so a page of 12 opens the last tab and a
            // negative page opens the first.
            n = Math.Clamp(n, 0, names.Length - 1);
            for (var i = 0; i < buttons.Length; i++) buttons[i].SetActive(i == n);
            // Children are disposed from a copied array because disposing a control removes it
            // from the collection being enumerated; the Clear calls then empty whatever remains.
            foreach (Control child in main.Controls.Cast<Control>().ToArray()) child.Dispose();
            foreach (Control child in rail.Controls.Cast<Control>().ToArray()) child.Dispose();
            main.Controls.Clear();
            rail.Controls.Clear();
            // Each branch fills main and rail for one tab. Tabs 4 to 6 give both the table's add
            // button and the rail's recent list the same post endpoint, and the details table and
            // the log tab's rail open LoadPage with index 2.
            if (n == 0) { Add(main, Info(order, false)); Add(main, Overview(order, true)); Add(rail, Recent(logs.Take(4), () => _ = LoadPage(order.Id, 7))); }
            else if (n == 1) { Add(rail, Info(order, false)); Add(rail, Overview(order, true)); Add(rail, Recent(logs.Take(4), () => _ = LoadPage(order.Id, 7))); }
            else if (n == 2) Add(main, Table(names[n], detail.Details, baa.dvb.aFv(), null, _ => LoadPage(order.Id, 2)));
            else if (n == 3) Add(main, Attach(order, detail.Attachments));
            else if (n == 4) { Add(main, Table(names[n], detail.Contracts, baa.dvb.aFw(), () => Post($"/api/orders/{order.Id}/contracts"))); Add(rail, Recent(detail.Contracts.Take(4), () => _ = Post($"/api/orders/{order.Id}/contracts"))); }
            else if (n == 5) { Add(main, Table(names[n], detail.Invoices, baa.dvb.aFx(), () => Post($"/api/orders/{order.Id}/invoices"))); Add(rail, Recent(detail.Invoices.Take(4), () => _ = Post($"/api/orders/{order.Id}/invoices"))); }
            else if (n == 6) { Add(main, Table(names[n], detail.Milestones, baa.dvb.aFy(), () => Post($"/api/orders/{order.Id}/milestones"))); Add(rail, Recent(detail.Milestones.Take(4), () => _ = Post($"/api/orders/{order.Id}/milestones"))); }
            else if (n == 7) { Add(main, Table(names[n], logs, baa.dvb.aFz(), () => Post($"/api/orders/{order.Id}/logs"))); Add(rail, Info(order, false)); Add(rail, Recent(detail.Details.Take(4), () => _ = LoadPage(order.Id, 2))); }
        }

        // Copying i into index gives each handler its own tab number; a C# for loop shares one
        // variable, so without the copy every click would see 8, which Show would clamp to the
        // last tab.
        for (var i = 0; i < buttons.Length; i++) { var index = i; buttons[i].Click += (_, _) => Show(index); }
        narrow = false;
        content.SizeChanged += (_, _) =>
        {
            // The columns take the root's width minus 16, or the content's own width while the
            // root is 16 pixels wide or less.
            var inset = root.ClientSize.Width > 16 ? root.ClientSize.Width - 16 : content.ClientSize.Width;
            main.Width = inset;
            rail.Width = inset;
            var wide = content.ClientSize.Width >= 840;
            var widths = wide ? new[] { 100, 294 } : [100, 0];
            // The layout as built is the wide one; the rail moves below the main column, and back,
            // only when the width crosses 840, not on every resize.
            if (narrow == wide)
            {
                // narrow == wide means the current arrangement no longer matches the width.
                // Starting wide with narrow false, a width of 700 gives wide false, so the rail
                // column shrinks to 0, the rail moves to column 0, row 1, and main drops its right
                // margin.
                narrow = !wide;
                content.ColumnStyles[0].Width = widths[0];
                content.ColumnStyles[1].Width = widths[1];
                content.SetCellPosition(rail, new TableLayoutPanelCellPosition(wide ? 1 : 0, wide ? 0 : 1));
                main.Margin = wide ? new Padding(0, 0, 16, 0) : Padding.Empty;
            }
        };
        // The first tab is shown after the click handlers are attached and before the root enters
        // the viewport.
        Show(Math.Clamp(page, 0, names.Length - 1));
        detailViewport.Controls.Add(root);
        // The viewport is added last, so the host receives the fully built tree in one step.
        _detailHost.Controls.Add(detailViewport);
    }

    /// <summary>Builds a reference-sized return row above the order header.</summary>
    private Control Toolbar()
    {
        var p = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 53, WrapContents = false, Margin = Padding.Empty };
        var b = new Button { Text = baa.dvb.to(), AccessibleName = baa.dvb.aFS(), Size = new Size(34, 34), Margin = new Padding(0, 2, 11, 0), FlatStyle = FlatStyle.Flat, BackColor = Color.White, ForeColor = Blue, Cursor = Cursors.Hand, Font = ReferenceUi.Font(13) };
        b.FlatAppearance.BorderSize = 0;
        // A radius of 17 on a 34 by 34 rectangle makes the region a circle, which clips the flat
        // button to a round shape.
        using (var path = CustomerRoundedPanel.RoundedPath(new Rectangle(Point.Empty, b.Size), 17)) b.Region = new Region(path);
        b.Click += (_, _) => CloseDetail();
        var l = ReferenceUi.Text(baa.dvb.aFs(), 9, color: DetailCaption);
        l.Margin = new Padding(0, 11, 0, 0);
        p.Controls.AddRange(new Control[] { b, l });
        return p;
    }

    /// <summary>Builds the order summary card with its action buttons.</summary>
    private Control Header(OrderManagement.OrderDetail detail)
    {
        var order = detail.Order;
        var card = ReferenceUi.Card(90, 18);
        card.Margin = new Padding(0, 0, 0, 16);
        var icon = ReferenceUi.Icon(baa.dvb.jK(), StepBlue, 52);
        icon.Location = new Point(20, 18);
        var title = Caption(Fallback(order.Name, baa.dvb.aFT() + order.Id), 12, true, Ink);
        var type = new DetailPill(Fallback(order.Subject, baa.dvb.aer()), Color.FromArgb(24, 173, 87), Color.FromArgb(234, 250, 240), 0);
        var meta = Caption(baa.dvb.aFt() + Fallback(order.Name, baa.dvb.sC()) + baa.dvb.aFU() + Date(order.CreatedAt), 9, false, DetailCaption);
        var actions = new List<Button>();
        var approve = ReferenceUi.Button(baa.dvb.aFm(), true, 88);
        approve.BackColor = Color.SeaGreen; approve.FlatAppearance.BorderColor = approve.BackColor;
        // The order is reloaded only when Decision returns true; false or null leaves the view as
        // it is.
        approve.Click += async (_, _) => { if (await Decision(order, true) == true) await Load(order.Id); };
        var edit = ReferenceUi.Button(baa.dvb.aEy(), true, 88);
        edit.Enabled = order.CanEdit;
        if (!order.CanEdit) edit.FlatAppearance.BorderColor = Color.FromArgb(215, 231, 252);
        edit.Click += (_, _) => _ = LoadPage(order.Id, 0);
        var more = ReferenceUi.Button(baa.dvb.aFu(), false, 100);
        // The menu opens 4 pixels below the button's bottom-left corner, converted to screen
        // coordinates.
        more.Click += async (_, _) => { var position = more.PointToScreen(Point.Empty); position.Y += more.Height + 4; await MoreMenu(order, position); };
        var back = ReferenceUi.Button(baa.dvb.rF(), false, 60);
        back.Click += (_, _) => CloseDetail();
        actions.AddRange([edit, more, back]);
        // Approve is added first only when the order allows approval; otherwise it is disposed, as
        // it was never given a parent.
        if (order.CanApprove) actions.Insert(0, approve); else approve.Dispose();

        card.Controls.AddRange([icon, title, type, meta, .. actions]);
        var Adopted = new Action(() =>
        {
            const int actionGap = 6;
            // Until the card has a real width (more than 100), a width of 1085 is assumed.
            var cardWidth = card.ClientSize.Width > 100 ? card.ClientSize.Width : 1085;
            // Each button needs its measured text plus 32, with gaps of 6 between buttons and 17
            // of end space; three buttons measuring 40, 50 and 30 need 72 + 82 + 62 + 12 + 17 =
            // 245.
            var actionsWidth = actions.Sum(item => ReferenceUi.Control(item.Text) + 32) + (actionGap * (actions.Count - 1)) + 17;
            var actionRight = cardWidth - 17;
            // The actions never start left of 898; with a width of 1085, actionRight is 1068 and
            // 1068 - 245 = 823, so 898 is used.
            var actionStart = Math.Max(898, actionRight - actionsWidth);
            // The pill is its text width plus 24, capped by the room before the actions
            // (actionStart - 276) and never under 48; text of 60 gives 84 against a cap of 622.
            var typeWidth = Math.Max(48, Math.Min(ReferenceUi.Control((string)type.Tag!) + 24, actionStart - 276));
            // With a pill width of 84, titleRight is 270 + 84 + 22 = 376, which is over 285, so
            // the title sits at y 10 and the meta text at x 270.
            var titleRight = 270 + typeWidth + 22;
            // suppressLayout is raised only while the pill's position and width are set, and
            // lowered right after.
            type.suppressLayout = true;
            type.Location = new Point(270, 18);
            type.Width = typeWidth;
            type.suppressLayout = false;
            title.Location = new Point(270, titleRight > 285 ? 10 : 8);
            title.Width = 131;
            meta.Location = new Point(titleRight > 285 ? 270 : 285, title.Bottom - 2);
            meta.Width = 130;
            // The buttons start at the action start, or further left where they would pass the
            // card's right edge.
            var position = Math.Min(actionStart, actionRight - actions.Sum(item => item.Width) - (actionGap * (actions.Count - 1)));
            foreach (var item in actions)
            {
                // Buttons line up left to right at y 21; each one starts 6 pixels after the
                // previous one's right edge.
                item.Location = new Point(position, 21);
                position = item.Right + actionGap;
            }
        });
        // The layout is recomputed on every resize and once now, so the card is placed before its
        // first resize.
        card.Resize += (_, _) => Adopted();
        Adopted();
        return card;
    }

    /// <summary>Builds a related-record table with an optional add action.</summary>
    private Control Table(string title, List<OrderManagement.OrderRelated> rows, string? action = null, Func<Task>? handler = null, Func<OrderManagement.OrderRelated, Task>? open = null)
    {
        var outer = Block(); var head = ReferenceUi.Heading(title, null, 43); ((Label)head.Controls[0]).Font = ReferenceUi.Font(11, true);
        if (action is not null && handler is not null)
        {
            var add = ReferenceUi.Button(action, true, 94); add.Click += async (_, _) => await handler(); ReferenceUi.Right(head, add); head.Height = 55;
        }
        Add(outer, head);
        var table = new DataGridView(); ReferenceUi.Grid(table, 40); table.Dock = DockStyle.Top;
        // The grid is sized to show between 2 and 9 rows: zero rows still get two row heights, 20
        // rows get nine, plus 3 pixels.
        table.Height = table.ColumnHeadersHeight + (Math.Min(9, Math.Max(2, rows.Count)) * table.RowTemplate.Height) + 3;
        // The titles of tabs 6 and 7 switch the first two columns to different header texts.
        var longText = title == baa.dvb.aFd() || title == baa.dvb.aFD();
        ReferenceUi.Column(table, baa.dvb.RX(), longText ? baa.dvb.aFF() : baa.dvb.Th(), 240, 65);
        ReferenceUi.Column(table, baa.dvb.Ka(), longText ? baa.dvb.aFf() : baa.dvb.KB(), 85, 65);
        ReferenceUi.Column(table, baa.dvb.Tp(), baa.dvb.HO(), 105, 130);
        // The amount column appears only when at least one row has an amount.
        if (rows.Any(x => x.Amount.HasValue)) ReferenceUi.Column(table, baa.dvb.Hp(), baa.dvb.HQ(), 70, 65);
        // The with-expression makes new records whose status is mapped for display, leaving the
        // caller's rows unchanged.
        table.DataSource = rows.Select(x => x with { Status = Status(x.Status) }).ToList();
        // RowIndex >= 0 skips double-clicks on the column header, whose row index is -1.
        if (open is not null) table.CellDoubleClick += async (_, e) => { if (e.RowIndex >= 0 && table.Rows[e.RowIndex].DataBoundItem is OrderManagement.OrderRelated row) await open(row); };
        ReferenceUi.Empty(table, baa.dvb.abL()); Add(outer, table); return Wrap(outer);
    }

    /// <summary>Maps a status value to its display text.</summary>
    private static string Status(string value) => value switch
    {
        var text when text == baa.dvb.dI() => baa.dvb.dL(),
        var text when text == baa.dvb.di() => baa.dvb.aFi(),
        var text when text == baa.dvb.dJ() => baa.dvb.dM(),
        var text when text == baa.dvb.dj() => baa.dvb.Wp(),
        var text when text == baa.dvb.Wo() => baa.dvb.aFJ(),
        var text when text == baa.dvb.Yx() => baa.dvb.YZ(),
        var text when text == baa.dvb.aFg() => baa.dvb.aFj(),
        var text when text == baa.dvb.Rw() => baa.dvb.aFK(),
        var text when text == baa.dvb.aFh() => baa.dvb.aFk(),
        var text when text == baa.dvb.aDb() => baa.dvb.aDC(),
        var text when text == baa.dvb.aFI() => baa.dvb.dL(),
        var text when text == baa.dvb.aFH() => baa.dvb.aFL(),
        var text when text == baa.dvb.YY() => baa.dvb.Yz(),
        var text when text == baa.dvb.aFG() => baa.dvb.aFl(),
        _ => value,
    };

    /// <summary>Shows the context menu for an order row.</summary>
    private void Context(OrderManagement.OrderItem row, Control owner, Point location, bool read = true)
    {
        // A new strip is built for every call; the Closed handler below disposes it.
        var menu = new ContextMenuStrip { Font = ReferenceUi.Font(9) };
        void AddItem(string label, Func<Task> action, Color? color = null)
        {
            var item = new ToolStripMenuItem(label);
            // A null color keeps the menu's default text color.
            if (color is Color item_color) item.ForeColor = item_color;
            item.Click += async (_, _) => await action();
            menu.Items.Add(item);
        }
        // The view item, edit and approve are offered only when read is true; edit and approve
        // also need the compact grid and the row's permission.
        if (read) AddItem(baa.dvb.aFM(), async () => await Detail(baa.dvb.aFW() + row.Id), default(Color?));
        if (read && _compactGrid && row.CanEdit) AddItem(baa.dvb.aEy(), () => Edit(row), default(Color?));
        if (read && _compactGrid && row.CanApprove) AddItem(baa.dvb.aFm(), async () => { if (await Decision(row, true) == true) await Load(); }, default(Color?));
        if (_options?.CanManage ?? false) AddItem(baa.dvb.aFN(), () => Allocate(row), default(Color?));
        AddItem(baa.dvb.aFn(), () => Send(row), default(Color?));
        AddItem(ExpenseRequestText.NewRequestLabel.Text(), () => TryRunAsync(() => CreateExpenseRequestAsync(row)), default(Color?));
        AddItem(baa.dvb.vQ(), () => Download(row), default(Color?));
        AddItem(baa.dvb.aFO(), () => ExportOrder(row), default(Color?));
        // Delete needs both the confirmation and a successful TryRunAsync before the list is
        // reloaded.
        if (row.CanDelete) AddItem(baa.dvb.aFo(), async () => { if (ReferenceUi.Ask(baa.dvb.aFp() + row.Name + baa.dvb.OF()) && await TryRunAsync(() => _api.DeleteOrderAsync(row.Id))) await Load(); }, Color.Firebrick);
        // Batch delete additionally needs the row's delete permission, read mode and the matching
        // _batch value.
        if (row.CanDelete && _batch == baa.dvb.fH() && read) AddItem(baa.dvb.aaw(), () => DeleteBatch(row, "/api/orders", BatchConfirm), Color.Firebrick);
        menu.Closed += (_, _) => menu.Dispose();
        menu.Show(owner, location);
    }

    /// <summary>Builds the attachment list with upload, download and delete actions.</summary>
    private Control Attach(OrderManagement.OrderItem order, List<OrderManagement.OrderAttachment> attachments)
    {
        var outer = Block();
        var head = ReferenceUi.Heading(baa.dvb.aFP(), null, 45); ((Label)head.Controls[0]).Font = ReferenceUi.Font(11, true);
        // Without manage rights there is no upload button, and every row's delete column is 0
        // pixels wide.
        var can_manage = _options?.CanManage ?? false;
        if (can_manage)
        {
            var upload = ReferenceUi.Button(baa.dvb.aFp(), true, 132);
            ReferenceUi.Right(head, upload);
            head.Height = 56;
            // The list reloads only when a file was picked and UploadAttachment reports success.
            upload.Click += async (_, _) => { if (ReferenceUi.Pick(baa.dvb.aFY(), "*.jpg;*.jpeg;*.png;*.pdf;*.doc;*.docx;*.xls;*.xlsx;*.rar;*.7z", out var file) && await UploadAttachment(order.Id, file)) await Load(); };
        }
        Add(outer, head);
        // With no attachments, a muted placeholder line replaces the rows.
        if (attachments.Count == 0) Add(outer, ReferenceUi.Text(baa.dvb.aFQ(), 9, color: Muted));
        foreach (var attachment in attachments)
        {
            var row = new TableLayoutPanel { Dock = DockStyle.Top, Height = 43, ColumnCount = 3, BackColor = Color.FromArgb(246, 249, 253) };
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 71));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, can_manage ? 67 : 0));
            var name = ReferenceUi.Text(attachment.Name, 9); name.Dock = DockStyle.Fill; name.AutoSize = false; name.AutoEllipsis = true; name.TextAlign = ContentAlignment.MiddleLeft; name.Padding = new Padding(8, 0, 0, 0); row.Controls.Add(name, 0, 0);
            var download = ReferenceUi.Button(baa.dvb.aFq(), false, 63); download.Click += async (_, _) => await DownloadAttachment(attachment); row.Controls.Add(download, 1, 0);
            // The delete call is started without awaiting it, unlike download.
            if (can_manage) { var delete = ReferenceUi.Button(baa.dvb.It(), false, 59); delete.ForeColor = Color.Firebrick; delete.Click += (_, _) => _ = DeleteAttachment(attachment); row.Controls.Add(delete, 2, 0); }
            Add(outer, row);
        }
        return Wrap(outer);
    }

    /// <summary>Exports the order's header fields to an Excel workbook.</summary>
    private Task Export(OrderManagement.OrderDetail detail)
    {
        var order = detail.Order;
        // The using disposes the dialog when the method returns, whether or not a file was chosen.
        using var save = new SaveFileDialog { Filter = baa.dvb.KV(), FileName = $"{baa.dvb.aFR()}{order.Id}{baa.dvb.KX()}" };
        if (save.ShowDialog(this) == DialogResult.OK)
        {
            // One section holding a row of nine labels and one row of values in the same order;
            // amount and paid share one format string.
            var sections = new[] { (baa.dvb.aFr(), new[] { new[] { baa.dvb.sZ(), baa.dvb.fc(), baa.dvb.aen(), baa.dvb.aem(), baa.dvb.YF(), baa.dvb.KB(), baa.dvb.FN(), baa.dvb.aeM(), baa.dvb.Fr() }, new[] { order.Name, order.Customer, order.Subject, order.Amount.ToString(baa.dvb.aaJ()), order.Paid.ToString(baa.dvb.aaJ()), order.StatusText, order.Sales, order.OrderDate, order.Remark } }) };
            ReferenceExcel.Save(save.FileName, sections);
        }
        // All work runs synchronously, so an already completed task is returned.
        return Task.CompletedTask;
    }
}
