/*
 * Loads one month of payroll from the API and lays it out as a scrolling worksheet: a header with
 * a month filter, four stat cards, a statement review board for non-cashiers, the payroll grid
 * with its own horizontal bar, and a history month picker. ReloadAsync is the central refresh. It
 * stores _data and refills the history list, and Bind then rebuilds the grid and calls
 * UpdateButtons, UpdateSummary (which calls UpdateBoard) and SyncHorizontal. Every save, action or
 * generation request is followed by ReloadAsync, so the screen always shows the server's state.
 * UpdateSummary and UpdateBoard use _formal, _payrollTable and _generate, which only BuildLayout
 * assigns, so BuildLayout has to run before the first bind.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
namespace IntegratedManagement.Client;
/// <summary>正式工资单审核中心。</summary>
internal sealed partial class PayrollPage : SalaryPage
{
    /// <summary>保存登录用户编号。</summary>
    private readonly long _userId;
    /// <summary>保存是否为收银员。</summary>
    private readonly bool _cashier;
    /// <summary>保存工资月份。</summary>
    private readonly ReferenceMonthPicker _month = ReferenceUi.MonthInput();
    /// <summary>保存历史月份。</summary>
    private readonly ComboBox _history = ReferenceUi.Combo(220);
    /// <summary>保存按钮索引。</summary>
    private readonly Dictionary<string, Button> _buttons = new();
    /// <summary>当前数据。</summary>
    private SalaryWorkspace.PayrollPageData? _data;
    /// <summary>保存是否正在加载或统一刷新模块。</summary>
    private bool _binding;
    /// <summary>页面滚动容器。</summary>
    private readonly Panel _worksheetScroll = new() { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Color.FromArgb(237, 243, 250), Padding = new(0, 18, 0, 26) };
    /// <summary>工作表布局。</summary>
    private readonly TableLayoutPanel _worksheet = new() { Dock = DockStyle.Fill, ColumnCount = 1, BackColor = Color.FromArgb(237, 243, 250) };
    /// <summary>四项统计容器。</summary>
    private readonly TableLayoutPanel _statCards = new() { Dock = DockStyle.Fill, Height = 123, ColumnCount = 4, BackColor = Color.FromArgb(237, 243, 250) };
    /// <summary>统计标题。</summary>
    private readonly Label[] _statTitles = new Label[4];
    /// <summary>统计数值。</summary>
    private readonly Label[] _statValues = new Label[4];
    /// <summary>统计说明。</summary>
    private readonly Label[] _statDetails = new Label[4];
    /// <summary>统计单列表。</summary>
    private readonly Panel _statementList = new() { Dock = DockStyle.Top, Height = 0, AutoScroll = true, Padding = new(18, 13, 18, 14), BackColor = Color.White };
    /// <summary>岗位按钮。</summary>
    private readonly FlowLayoutPanel _roles = new() { Dock = DockStyle.Top, Height = 55, Padding = new(18, 10, 18, 10), BackColor = Color.White, WrapContents = false };
    /// <summary>审核模块标题。</summary>
    private readonly Label _boardTitle = ReferenceUi.Text(string.Empty, 13, true);
    /// <summary>审核模块说明。</summary>
    private readonly Label _boardSubtitle = ReferenceUi.Text(string.Empty, 9, false, ReferenceUi.Muted);
    /// <summary>待处理数量。</summary>
    private readonly Label _boardCount = ReferenceUi.Badge(string.Empty, Color.FromArgb(64, 158, 255));
    /// <summary>待审核金额。</summary>
    private readonly Label _boardAmount = ReferenceUi.Badge(string.Empty, Color.FromArgb(1, 142, 94));
    /// <summary>正式工资表打印按钮。</summary>
    private Button _formal = null!;
    /// <summary>生成入口按钮。</summary>
    private Button _generate = null!;
    /// <summary>工资表容器。</summary>
    private Panel _payrollTable = null!;
    /// <summary>工资表底部横向滚动条。</summary>
    private readonly HScrollBar _payrollHorizontal = new() { Dock = DockStyle.Bottom, Height = 17 };
    /// <summary>工资表表格裁剪视口。</summary>
    private readonly Panel _payrollViewport = new() { Dock = DockStyle.Fill, BackColor = Color.White };
    /// <summary>正在同步横向滚动条，避免事件循环。</summary>
    private bool _syncPayrollHorizontal;
    /// <summary>当前工资页签。</summary>
    private string _role = ReferenceDomain.YearSalary;

    /// <summary>添加操作栏按钮并登记索引。</summary>
    private void AddAction(string key, string text, Func<Task> action, bool primary = false)
    {
        // Button is the inherited helper, and 106 is the fixed width shared by every action-bar
        // button.
        var button = Button(text, action, primary, 106);
        // Dictionary.Add throws if a key is registered twice. SetAction and RunActionAsync look
        // buttons up by these same keys and throw KeyNotFoundException for a key that was never
        // added.
        _buttons.Add(key, button);
        Actions.Controls.Add(button);
    }

    /// <summary>加载当前月份的工资数据。</summary>
    private async Task ReloadAsync()
    {
        // The period is captured before the await so it can be compared with the picker once the
        // response arrives.
        var period = Period(_month.Value);
        var data = await Api.GetAsync<SalaryWorkspace.PayrollPageData>(baa.dvb.BGs() + period);
        // The page can be closed while the request is in flight, and touching its controls after
        // that would fail.
        if (IsDisposed)
            return;
        // If the month changed during the await, this response is stale. For example, the user
        // picks month A and then month B before A returns: the periods differ, so A's data is
        // dropped and the method recurses to load B.
        if (period != Period(_month.Value))
        {
            await ReloadAsync();
            return;
        }
        _data = data;
        // The flag stops the SelectedIndex change below from running OnHistoryChanged, which would
        // otherwise push a month back into the picker while it is being refreshed.
        _binding = true;
        _history.Items.Clear();
        // Item 0 is a fixed placeholder ahead of the real history months, and OnHistoryChanged
        // ignores index 0.
        _history.Items.Add(baa.dvb.azH());
        _history.Items.AddRange(data.History.Cast<object>().ToArray());
        _history.SelectedIndex = 0;
        _binding = false;
        Bind();
    }

    /// <summary>绑定工资表。</summary>
    private void Bind()
    {
        if (_data == null)
            return;
        // The data source is detached first so the column set can be rebuilt without the grid
        // reacting to the old bound rows.
        Grid.DataSource = null;
        Grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
        // The first string of the last tuple, baa.dvb.aZz(), is the same key that
        // PrintPayrollAsync filters out by column Name.
        Columns(new (string, string, int)[]
        {
            (baa.dvb.aZM(), baa.dvb.jm(), 104),
            (baa.dvb.jO(), baa.dvb.Jo(), 82),
            (baa.dvb.aZm(), baa.dvb.amX(), 94),
            (baa.dvb.aZN(), baa.dvb.amx(), 92),
            (baa.dvb.aZn(), baa.dvb.aZO(), 100),
            (baa.dvb.aZo(), baa.dvb.aZP(), 91),
            (baa.dvb.aZp(), baa.dvb.aZQ(), 83),
            (baa.dvb.aZq(), baa.dvb.aZR(), 92),
            (baa.dvb.aZr(), baa.dvb.aZS(), 91),
            (baa.dvb.aZs(), baa.dvb.aZT(), 91),
            (baa.dvb.aZt(), baa.dvb.aZU(), 91),
            (baa.dvb.aZu(), baa.dvb.aZV(), 99),
            (baa.dvb.aZv(), baa.dvb.aZW(), 93),
            (baa.dvb.aZw(), baa.dvb.aZX(), 76),
            (baa.dvb.aBy(), baa.dvb.aZx(), 105),
            (baa.dvb.Ka(), baa.dvb.aZY(), 86),
            (baa.dvb.aIu(), baa.dvb.aZy(), 86),
            (baa.dvb.aZZ(), baa.dvb.Fr(), 116),
            (baa.dvb.aZz(), baa.dvb.azA(), 145)
        });
        // Widths must stay fixed. The grid uses only a vertical scrollbar and is scrolled sideways
        // by moving its Left, with the range taken from the summed column widths, so any
        // auto-sizing would break that range.
        Grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
        foreach (DataGridViewColumn column in Grid.Columns)
            column.AutoSizeMode = DataGridViewAutoSizeColumnMode.None;
        Grid.DataSource = _data.Rows;
        Grid.ClearSelection();
        // Order matters: buttons depend on the new selection, the summary resizes the table card,
        // and SyncHorizontal then uses the final column widths.
        UpdateButtons();
        UpdateSummary();
        SyncHorizontal();
    }

    /// <summary>按选中行刷新操作按钮。</summary>
    private void UpdateButtons()
    {
        // Selected is inherited. The single-row actions below only get a row when exactly one row
        // is selected; with two or more selected, row is null.
        var selected = Selected<SalaryWorkspace.PayrollRow>();
        var row = selected.Count == 1 ? selected[0] : null;
        // Cashiers never get audit rights here, even when the server reports CanAudit.
        bool canAudit = (_data?.CanAudit ?? false) && !_cashier;
        // A row counts as pending when it is visible, its status is baa.dvb.dI() or empty, and its
        // payment status is not baa.dvb.Wo().
        bool pending = row is { Visible: true } && (row.Status == baa.dvb.dI() || row.Status == "") && row.PaymentStatus != baa.dvb.Wo();
        // The ! is safe because pending already requires row to be non-null.
        bool own = pending && row!.UserId == _userId;
        // The first argument of each SetAction call decides visibility and the second decides
        // whether the button can be used.
        SetAction(baa.dvb.uk(), canAudit, row != null && IsEditable(row));
        SetAction(baa.dvb.aZI(), canAudit, selected.Count > 0 && selected.All(IsEditable));
        // The baa.dvb.aZi() action needs a persisted row (Id above 0) whose status is not
        // baa.dvb.YY() and whose payment status is not baa.dvb.Wo().
        SetAction(baa.dvb.aZi(), canAudit, row != null && row.Id > 0 && row.Status != baa.dvb.YY() && row.PaymentStatus != baa.dvb.Wo());
        // && binds tighter than ||. The button is enabled for the user's own pending row, or for
        // an auditor on any persisted row with payment status other than baa.dvb.Wo().
        SetAction(baa.dvb.aZj(), !_cashier, own || canAudit && row != null && row.Id > 0 && row.PaymentStatus != baa.dvb.Wo());
        SetAction(baa.dvb.aIO(), !_cashier, own);
        // Pay needs every selected row to be persisted, to have payment status other than
        // baa.dvb.Wo(), and to have a positive Net. One zero-net row in the selection disables the
        // button.
        SetAction(baa.dvb.aGc(), _data?.CanPay ?? false, selected.Count > 0 && selected.All(x => x != null && x.Id > 0 && x.PaymentStatus != baa.dvb.Wo() && x.Net > 0m));
    }

    /// <summary>判断工资行是否仍可修改。</summary>
    private static bool IsEditable(SalaryWorkspace.PayrollRow row)
    {
        // This same test gates SaveSelectedAsync, EditAsync and two of the button states, so
        // changing it changes all of them.
        return row.Status != baa.dvb.YY() && row.PaymentStatus != baa.dvb.Wo();
    }

    /// <summary>批量保存选中工资行。</summary>
    private async Task SaveSelectedAsync()
    {
        var rows = Selected<SalaryWorkspace.PayrollRow>();
        // The guards are repeated here, not left to button state, so an invocation never sends
        // rows that are locked by status or payment state.
        if (_data?.CanAudit != true || rows.Count == 0 || rows.Any(x => !IsEditable(x)))
            return;
        if (!Confirm($"{baa.dvb.BGV()}{rows.Count}{baa.dvb.BGv()}", baa.dvb.BGW()))
            return;
        // All selected rows go in one PUT for the loaded month, not the picker's month. The reload
        // that follows shows the values as the server stored them.
        await Api.SendRestAsync(HttpMethod.Put, baa.dvb.BGw(), new SalaryWorkspace.PayrollSave(_data.Month, rows));
        await ReloadAsync();
    }

    /// <summary>编辑选中工资行。</summary>
    private async Task EditAsync()
    {
        // Cashiers are excluded here as well, matching the hidden edit button.
        if (_data?.CanAudit != true || _cashier)
            return;
        var row = Selected<SalaryWorkspace.PayrollRow>().FirstOrDefault();
        if (row == null || !IsEditable(row))
            return;
        using var dialog = new OrderActionDialog(baa.dvb.BGq() + row.Employee, baa.dvb.Ix(), 610, null);
        // This is the upper bound for every money editor. Attendance is capped separately at 31.
        var limit = 99999999.99m;
        // Array order matters. UpdateTotals and Submit read values by index: 0 attendance, 1–3
        // salary and subsidies, 4 other deduction, 5–9 bonus and commissions, 10 social security,
        // 11 income tax. Only the bonus, commission and social security editors accept negative
        // values.
        var editors = new (string Label, NumericUpDown Editor)[]
        {
            (baa.dvb.Jo(), Number(row.AttendanceDays, 0m, 31m)),
            (baa.dvb.amX(), Number(row.BaseSalary, 0m, limit)),
            (baa.dvb.amx(), Number(row.PositionSubsidy, 0m, limit)),
            (baa.dvb.BGR(), Number(row.TransportSubsidy, 0m, limit)),
            (baa.dvb.aZP(), Number(row.OtherDeduction, 0m, limit)),
            (baa.dvb.aZQ(), Number(row.Bonus, -limit, limit)),
            (baa.dvb.aZR(), Number(row.SettlementCommission, -limit, limit)),
            (baa.dvb.aZS(), Number(row.ReverseCommission, -limit, limit)),
            (baa.dvb.aZT(), Number(row.CurrentCommission, -limit, limit)),
            (baa.dvb.aZU(), Number(row.DeferredCommission, -limit, limit)),
            (baa.dvb.aZW(), Number(row.SocialSecurity, -limit, limit)),
            (baa.dvb.aZX(), Number(row.IncomeTax, 0m, limit))
        };
        foreach (var (label, editor) in editors)
            dialog.Field(label, editor, false, true);
        var note = new CustomerRoundedTextBox { Text = row.Note, Height = 35 };
        dialog.Field(baa.dvb.Fr(), note, false, true);
        var totals = ReferenceUi.Text(baa.dvb.fH(), 10, true);
        dialog.Field(baa.dvb.BGr(), totals, false, true);

        void UpdateTotals()
        {
            var values = editors.Select(x => x.Editor.Value).ToArray();
            // Worked example: base 5000, position 500, transport 200, other deduction 100, bonus
            // 300 and zero commissions give gross 5900. Attendance (0) and income tax (11) are in
            // neither figure.
            decimal gross = values[1] + values[2] + values[3] - values[4] + values[5] + values[6] + values[7] + values[8] + values[9];
            // The second figure adds values[10] to gross, so social security of -600 turns 5900
            // into 5300.
            totals.Text = $"{baa.dvb.BGH()}{gross.ToString(baa.dvb.Gr())}{baa.dvb.BGh()}{(gross + values[10]).ToString(baa.dvb.Gr())}";
        }

        // Each editor recomputes the totals label on change, and the direct call below fills it
        // before the dialog first shows.
        foreach (var (_, editor) in editors)
            editor.ValueChanged += (_, _) => UpdateTotals();
        UpdateTotals();
        dialog.Submit = async () =>
        {
            var values = editors.Select(x => x.Editor.Value).ToArray();
            // The with expression copies the record and replaces only the edited fields. Every
            // other field of the row is sent back unchanged.
            var changed = row with
            {
                AttendanceDays = values[0],
                BaseSalary = values[1],
                PositionSubsidy = values[2],
                TransportSubsidy = values[3],
                OtherDeduction = values[4],
                Bonus = values[5],
                SettlementCommission = values[6],
                ReverseCommission = values[7],
                CurrentCommission = values[8],
                DeferredCommission = values[9],
                SocialSecurity = values[10],
                IncomeTax = values[11],
                Note = note.Text
            };
            // A single-item list goes to the same PUT endpoint as the batch save, for the loaded
            // month.
            await Api.SendRestAsync(HttpMethod.Put, baa.dvb.BGw(), new SalaryWorkspace.PayrollSave(_data!.Month, new List<SalaryWorkspace.PayrollRow>(1) { changed }));
            return true;
        };
        // The data is reloaded only when the dialog reports OK, so a cancel leaves the grid
        // unchanged.
        if (dialog.ShowDialog(this) != DialogResult.OK)
            return;
        await ReloadAsync();
    }

    /// <summary>执行工资行审核、确认、驳回或发放。</summary>
    private async Task RunActionAsync(string action)
    {
        var rows = Selected<SalaryWorkspace.PayrollRow>();
        if (_data == null || rows.Count == 0)
            return;
        // Only pay uses the whole selection. Every other action sends just the first selected
        // row's user id.
        var row = rows[0];

        Task Send(string? note, long account = 0L, string? date = null)
        {
            // The extra user id list is filled only for pay, so a batch payment names every
            // selected user while row.UserId is still the first one.
            return Api.SendRestAsync(HttpMethod.Post, baa.dvb.BGI(), new SalaryWorkspace.PayrollAction(_data!.Month, row.UserId, action, note, account, date,
                action == baa.dvb.aGc() ? rows.Select(x => x.UserId).ToList() : null));
        }

        if (action == baa.dvb.aGc())
        {
            var accounts = await Api.GetAsync<List<SalaryWorkspace.SalaryAccount>>(baa.dvb.BGJ());
            // With no accounts to choose from, the dialog is not shown at all.
            if (accounts.Count == 0)
                throw new InvalidOperationException(baa.dvb.BGj());
            using (var dialog = new OrderActionDialog(baa.dvb.BGK(), baa.dvb.BGk(), 520, null))
            {
                var account = ReferenceUi.Combo(104);
                account.Items.AddRange(accounts.Cast<object>().ToArray());
                // MaxDate stops a payment date later than today from being picked.
                var date = new DateTimePicker { Format = DateTimePickerFormat.Short, MaxDate = DateTime.Today };
                // Several rows show a count with a suffix string; a single row shows the employee
                // name.
                dialog.Field(baa.dvb.jm(), ReferenceUi.Text(rows.Count != 1 ? $"{rows.Count}{baa.dvb.BBL()}" : row.Employee, 10, false), false, true);
                // The amount shown is the sum of Net over all selected rows, which Pay's
                // enablement already requires to be positive.
                dialog.Field(baa.dvb.BGL(), ReferenceUi.Text(baa.dvb.GR() + rows.Sum(x => x.Net).ToString(baa.dvb.Gr()), 10, true), false, true);
                dialog.Field(baa.dvb.BGl(), account, true, true);
                dialog.Field(baa.dvb.BGM(), date, true, true);
                dialog.Submit = async () =>
                {
                    // If no account is selected, an exception is thrown before any request is
                    // sent.
                    if (account.SelectedItem is not SalaryWorkspace.SalaryAccount selected)
                        throw new ArgumentException(baa.dvb.BhP());
                    await Send(null, selected.Id, date.Value.ToString(baa.dvb.gV()));
                    return true;
                };
                if (dialog.ShowDialog(this) != DialogResult.OK)
                    return;
            }
        }
        else if (action == baa.dvb.aIO())
        {
            // AskReason returns false on cancel, and then the reload is skipped.
            if (!AskReason(baa.dvb.BGm(), reason => Send(reason)))
                return;
        }
        else
        {
            // The confirmation wording reuses the action button's caption, so the action key must
            // be registered in _buttons.
            var text = _buttons[action].Text;
            if (!Confirm($"{baa.dvb.BGN()}{row.Employee}{baa.dvb.BGn()}{text}{baa.dvb.BGO()}", baa.dvb.aZg()))
                return;
            await Send(null);
        }
        await ReloadAsync();
    }

    /// <summary>打开统计单明细，审核人可编辑。</summary>
    private async Task OpenStatementAsync(SalaryWorkspace.PayrollStatement row, bool addManual = false)
    {
        // The statement must exist on the server (Id above 0) before its lines can be fetched by
        // id, so a not-yet-generated one is created first.
        row = await EnsureStatementAsync(row);
        var lines = await Api.GetAsync<List<SalaryWorkspace.PayrollStatementLine>>($"{baa.dvb.BGX()}{row.Id}");
        // A statement is editable only by auditors, and only while its status is not baa.dvb.YY().
        bool editable = (_data?.CanAudit ?? false) && row.Status != baa.dvb.YY();
        using var dialog = new OrderActionDialog(baa.dvb.BGx() + row.Employee, editable ? baa.dvb.Ix() : baa.dvb.zs(), 930, null);
        var grid = new DataGridView { Height = 340 };
        SystemWorkspaceUi.Grid(grid, 39);
        foreach (var (name, header, width) in new (string, string, int)[]
        {
            (baa.dvb.RX(), baa.dvb.ahf(), 145),
            (baa.dvb.acJ(), baa.dvb.rD(), 112),
            (baa.dvb.Ho(), baa.dvb.TM(), 101),
            (baa.dvb.aBY(), baa.dvb.BGY(), 88),
            (baa.dvb.Bdm(), baa.dvb.azt(), 88),
            (baa.dvb.BdN(), baa.dvb.azU(), 88),
            (baa.dvb.Hp(), baa.dvb.azw(), 88),
            (baa.dvb.BGy(), baa.dvb.Fr(), 125)
        })
        {
            grid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = name, Name = name, HeaderText = header, Width = width });
        }
        grid.ReadOnly = !editable;
        // A BindingList lets the add and remove buttons change the rows the grid displays.
        var entries = new BindingList<StatementEditorRow>(lines.Select(x => new StatementEditorRow(x)).ToList());
        // The non-short-circuit & still needs both flags to be true, so a manual row is never
        // added to a read-only view.
        if (addManual & editable)
            entries.Add(NewManualRow());
        grid.DataSource = entries;
        grid.CellBeginEdit += (_, e) =>
        {
            // Manual rows are fully editable. The locks below apply only to loaded lines.
            if (grid.Rows[e.RowIndex].DataBoundItem is not StatementEditorRow item || item.IsManual)
                return;
            var column = grid.Columns[e.ColumnIndex].Name;
            // Column baa.dvb.aBY() is always locked. For baa.dvb.aXb() statements, column
            // baa.dvb.Hp() is locked as well.
            bool locked = column == baa.dvb.aBY() || row.Kind == baa.dvb.aXb() && column == baa.dvb.Hp();
            if (!locked)
            {
                bool known = row.Kind == baa.dvb.aXb() || row.Kind == baa.dvb.JX();
                // For kinds other than baa.dvb.aXb() and baa.dvb.JX(), columns Hp, Bdm and BdN are
                // all locked on loaded lines.
                locked = !known && (column == baa.dvb.Hp() || column == baa.dvb.Bdm() || column == baa.dvb.BdN());
            }
            if (locked)
                e.Cancel = true;
        };
        grid.CellValueChanged += (_, e) =>
        {
            // Recalculation applies only to baa.dvb.aXb() statements. Header cells report index -1
            // and are skipped.
            if (e.RowIndex < 0 || e.ColumnIndex < 0 || row.Kind != baa.dvb.aXb())
                return;
            var column = grid.Columns[e.ColumnIndex].Name;
            if (column != baa.dvb.Bdm() && column != baa.dvb.BdN())
                return;
            if (grid.Rows[e.RowIndex].DataBoundItem is StatementEditorRow item && !item.IsManual)
            {
                // Worked example: income 1000, system cost 200 and other cost 50 give an amount of
                // 750. StatementEditorRow raises no change notification, so the row is invalidated
                // to repaint the new amount.
                item.Amount = item.Income - item.SystemCost - item.OtherCost;
                grid.InvalidateRow(e.RowIndex);
            }
        };
        // Parse failures, such as text typed into a decimal cell, are swallowed instead of being
        // raised by the grid.
        grid.DataError += (_, e) => e.ThrowException = false;
        var panel = new Panel { Height = 360 };
        grid.Dock = DockStyle.Fill;
        panel.Controls.Add(grid);
        // Adding and removing lines is offered only for the two kinds that also get the add-manual
        // button on the card.
        if (editable && (row.Kind == baa.dvb.aXb() || row.Kind == baa.dvb.JX()))
        {
            var bar = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 39 };
            var add = ReferenceUi.Button(baa.dvb.BGZ(), false, 112);
            var remove = ReferenceUi.Button(baa.dvb.BGz(), false, 126);
            add.Click += (_, _) => entries.Add(NewManualRow());
            remove.Click += (_, _) =>
            {
                // Only manual rows can be removed; a loaded line stays even if it is selected.
                if (grid.CurrentRow?.DataBoundItem is StatementEditorRow item && item.IsManual)
                    entries.Remove(item);
            };
            bar.Controls.AddRange(new Control[] { add, remove });
            panel.Controls.Add(bar);
        }
        dialog.Field(baa.dvb.BgA(), panel, false, true);
        dialog.Field(baa.dvb.vs(), ReferenceUi.Text(baa.dvb.GR() + row.Amount.ToString(baa.dvb.Gr()), 10, true), false, true);
        if (row.Reason.Length > 0)
            dialog.Field(baa.dvb.aza(), ReferenceUi.Text(row.Reason, 10, false), false, true);
        dialog.Submit = async () =>
        {
            if (!editable)
                return true;
            // If the pending cell edit cannot be committed, nothing is sent and false is returned.
            if (!grid.EndEdit())
                return false;
            // Every entry is sent, unchanged ones included, so the saved line set replaces the
            // statement's line set.
            await Api.SendRestAsync(HttpMethod.Put, baa.dvb.BGi(), new SalaryWorkspace.StatementSave(row.Id, entries.Select(x => x.ToLine()).ToList()));
            return true;
        };
        // The & requires both an OK result and an editable view before the page reloads.
        if (dialog.ShowDialog(this) == DialogResult.OK & editable)
            await ReloadAsync();
    }

    /// <summary>新建一条手工明细。</summary>
    private static StatementEditorRow NewManualRow()
    {
        // Arguments follow ToLine's order: Id 0, IsManual true, and all money fields at 0m.
        return new StatementEditorRow(new SalaryWorkspace.PayrollStatementLine(0L, baa.dvb.fH(), baa.dvb.fH(), baa.dvb.fH(), 0m, 0m, 0m, baa.dvb.fH(), true, 0m, baa.dvb.fH(), baa.dvb.fH(), baa.dvb.fH(), baa.dvb.fH(), 0));
    }

    /// <summary>生成本月统计单。</summary>
    private async Task GenerateStatementsAsync()
    {
        // The confirmation message is built from the loaded month, not the picker.
        if (_data?.CanAudit != true || !Confirm(baa.dvb.BGt() + _data.Month + baa.dvb.BGU(), baa.dvb.BGu()))
            return;
        // The null user and kind ask for generation across the whole month, unlike the
        // single-statement call in EnsureStatementAsync.
        await Api.SendRestAsync(HttpMethod.Post, baa.dvb.BGS(), new SalaryWorkspace.StatementGeneration(_data.Month, null, null));
        await ReloadAsync();
    }

    /// <summary>执行统计单审核、确认或驳回。</summary>
    private async Task RunStatementActionAsync(SalaryWorkspace.PayrollStatement row, string action)
    {
        // The local function captures the row variable itself, so the row reassigned by
        // EnsureStatementAsync below is the one whose Id is sent.
        Task Send(string? reason)
        {
            return Api.SendRestAsync(HttpMethod.Post, baa.dvb.BGi(), new SalaryWorkspace.StatementAction(row.Id, action, reason));
        }

        if (action == baa.dvb.aIO())
        {
            if (!AskReason(baa.dvb.BGo(), Send))
                return;
        }
        else
        {
            // The baa.dvb.aZi() action is labeled with baa.dvb.aZJ(); any other non-reject action
            // is labeled with baa.dvb.aDq().
            var text = action == baa.dvb.aZi() ? baa.dvb.aZJ() : baa.dvb.aDq();
            if (!Confirm($"{baa.dvb.BGP()}{row.Employee}{baa.dvb.BGp()}{text}{baa.dvb.BGO()}", baa.dvb.BGQ()))
                return;
            // A statement still carrying Id 0 is generated and re-read before the action is
            // posted.
            row = await EnsureStatementAsync(row);
            await Send(null);
        }
        await ReloadAsync();
    }

    /// <summary>确保统计单已生成并返回已保存的统计单。</summary>
    private async Task<SalaryWorkspace.PayrollStatement> EnsureStatementAsync(SalaryWorkspace.PayrollStatement row)
    {
        if (row.Id > 0)
            return row;
        // Generation is narrowed to this user and kind, then the whole month is re-read to find
        // the new Id.
        await Api.SendRestAsync(HttpMethod.Post, baa.dvb.BGS(), new SalaryWorkspace.StatementGeneration(row.Month, row.UserId, row.Kind));
        var data = await Api.GetAsync<SalaryWorkspace.PayrollPageData>(baa.dvb.BGs() + row.Month);
        // It takes the first persisted statement that matches on both user and kind, and throws
        // when generation produced none.
        return data.Statements.FirstOrDefault(x => x.Id > 0 && x.UserId == row.UserId && x.Kind == row.Kind)
            ?? throw new InvalidOperationException(baa.dvb.BGT());
    }

    /// <summary>填写原因后提交。</summary>
    private bool AskReason(string title, Func<string, Task> send)
    {
        // The method returns true only when the dialog closes with OK, which happens after a
        // successful send.
        using var dialog = new OrderActionDialog(title, baa.dvb.aUV(), 520, null);
        var note = new TextBox { Multiline = true, Height = 90, MaxLength = 1000 };
        dialog.Field(baa.dvb.aza(), note, true, true);
        dialog.Submit = async () =>
        {
            // A blank or whitespace-only reason raises an exception instead of being sent; a valid
            // reason is trimmed before sending.
            if (string.IsNullOrWhiteSpace(note.Text))
                throw new ArgumentException(baa.dvb.Bhp());
            await send(note.Text.Trim());
            return true;
        };
        return dialog.ShowDialog(this) == DialogResult.OK;
    }

    /// <summary>搭建页面布局。</summary>
    private void BuildLayout()
    {
        // Every existing child except the inherited Grid and Actions is disposed; those two are
        // re-parented into the payroll card further down.
        var obsolete = Controls.Cast<Control>().Where(c => c != Grid && c != Actions).ToList();
        Controls.Clear();
        foreach (var control in obsolete)
            control.Dispose();
        Padding = new Padding(24);
        BackColor = Color.FromArgb(237, 243, 250);
        _worksheetScroll.BackColor = BackColor;
        _worksheet.BackColor = BackColor;
        _statCards.BackColor = BackColor;
        // One full-width column; each section later becomes an auto-sized row.
        _worksheet.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        Controls.Add(_worksheetScroll);
        _worksheetScroll.Controls.Add(_worksheet);

        var hero = new ReferenceGradientPanel { Height = 191, CornerRadius = 24, StartColor = Color.FromArgb(30, 78, 99), EndColor = Color.FromArgb(40, 70, 165), BackColor = BackColor };
        var eyebrow = ReferenceUi.Text(baa.dvb.azB(), 10, true, Color.FromArgb(218, 232, 242));
        eyebrow.Location = new Point(28, 28);
        var title = ReferenceUi.Text(_cashier ? baa.dvb.aZH() : baa.dvb.azb(), 25, true, Color.White);
        title.Location = new Point(27, 56);
        var subtitle = ReferenceUi.Text(baa.dvb.azC(), 11, false, Color.White);
        subtitle.AutoSize = false;
        subtitle.Location = new Point(28, 110);
        var filter = new FlowLayoutPanel { AutoSize = true, WrapContents = false, BackColor = Color.Transparent };
        _month.Width = 220;
        var query = Button(baa.dvb.Hm(), ReloadAsync, false, 61);
        _formal = Button(baa.dvb.azc(), PrintPayrollAsync, false, 128);
        // The print button stays hidden until UpdateSummary sees an auditor on a month whose
        // status is baa.dvb.YY().
        _formal.Visible = false;
        filter.Controls.AddRange(new Control[] { _month, query, _formal });
        hero.Controls.AddRange(new Control[] { eyebrow, title, subtitle, filter });
        hero.Resize += (_, _) =>
        {
            // The filter is kept 22 px from the right edge and never left of 26. Example: width
            // 800 and filter 400 give left 378, so it stays on top. Width 600 gives left 178,
            // below 300, so it drops to y 143.
            int left = Math.Max(26, hero.ClientSize.Width - filter.PreferredSize.Width - 22);
            filter.Location = new Point(left, 26);
            if (left < 300)
                filter.Top = 143;
            // Subtitle width is the header width minus 62, clamped to 215–760.
            subtitle.Size = new Size(Math.Max(215, Math.Min(760, hero.Width - 62)), 48);
        };
        // This re-aligns the filter when its own size changes, since a hero resize alone would
        // miss that.
        filter.SizeChanged += (_, _) => filter.Left = Math.Max(26, hero.ClientSize.Width - filter.Width - 22);
        AddSection(hero, 18);

        var titles = new[] { baa.dvb.azD(), baa.dvb.azd(), baa.dvb.azE(), baa.dvb.aze() };
        for (int index = 0; index < 4; index++)
        {
            // Four 25% columns; every card except the last gets a 16 px right gap.
            _statCards.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25f));
            var card = ReferenceUi.Card(123, 22);
            card.Dock = DockStyle.Fill;
            card.Margin = new Padding(0, 0, index == 3 ? 0 : 16, 0);
            _statTitles[index] = ReferenceUi.Text(titles[index], 10, true);
            _statTitles[index].Location = new Point(20, 19);
            _statValues[index] = ReferenceUi.Text(baa.dvb.fH(), 18, true, Color.FromArgb(15, 23, 42));
            _statValues[index].Location = new Point(19, 44);
            _statDetails[index] = ReferenceUi.Text(baa.dvb.fH(), 9, false, ReferenceUi.Muted);
            _statDetails[index].Location = new Point(20, 85);
            foreach (var label in new[] { _statTitles[index], _statValues[index], _statDetails[index] })
            {
                label.AutoSize = false;
                label.AutoEllipsis = true;
                // The value label is 37 px tall; the title and detail labels are 26 px.
                int height = label == _statValues[index] ? 37 : 26;
                label.SetBounds(label.Left, label.Top, Math.Max(1, card.Width - 34), height);
                // Labels follow the card width minus 34, with a floor of 1 px.
                card.Resize += (_, _) => label.Width = Math.Max(1, card.Width - 34);
                card.Controls.Add(label);
            }
            _statCards.Controls.Add(card, index, 0);
        }
        AddSection(_statCards, 18);

        // Cashiers get no review board, which is why UpdateBoard returns early for them.
        if (!_cashier)
        {
            var board = ReferenceUi.Card(120, 22);
            board.AutoSize = true;
            board.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            var head = new Panel { Dock = DockStyle.Top, Height = 62 };
            _boardTitle.Location = new Point(0, 1);
            _boardSubtitle.Location = new Point(0, 32);
            _boardSubtitle.AutoEllipsis = true;
            _boardSubtitle.AutoSize = false;
            _boardSubtitle.Height = 24;
            var tools = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
            _boardCount.Margin = new Padding(5, 7, 10, 0);
            _boardAmount.Margin = new Padding(5, 7, 10, 0);
            _generate = ToolButton(baa.dvb.azF(), GenerateStatementsAsync, true, 80);
            // The print button calls VisibleStatements at click time, so it prints the role that
            // is active when it is clicked.
            tools.Controls.AddRange(new Control[] { _boardCount, _boardAmount, ToolButton(baa.dvb.azf(), () => PrintStatementsAsync(VisibleStatements()), false, 85), _generate });
            head.Controls.AddRange(new Control[] { _boardTitle, _boardSubtitle, tools });

            void LayoutHead()
            {
                // If the tools would overlap the title (left below title width + 12), they drop to
                // y 30 and the subtitle is narrowed to end 6 px before them; otherwise the
                // subtitle spans the full width.
                int left = head.ClientSize.Width - tools.PreferredSize.Width - 1;
                tools.Location = new Point(Math.Max(0, left), left < _boardTitle.PreferredWidth + 12 ? 30 : 0);
                _boardSubtitle.Width = Math.Max(1, tools.Top == 0 ? head.Width : Math.Max(1, left - 6));
            }

            head.Resize += (_, _) => LayoutHead();
            tools.SizeChanged += (_, _) => LayoutHead();
            // Each button's Tag holds its role key, and UpdateBoard compares that key with _role
            // to highlight the active one.
            _roles.Controls.AddRange(new Control[]
            {
                RoleButton(baa.dvb.alJ(), baa.dvb.aXb()),
                RoleButton(baa.dvb.tE(), baa.dvb.JX()),
                RoleButton(baa.dvb.azG(), baa.dvb.azg())
            });
            // For top docking, later entries are laid out first, so head sits above the role bar
            // and the role bar above the statement list.
            board.Controls.AddRange(new Control[] { _statementList, _roles, head });
            AddSection(board, 18);
        }

        var table = ReferenceUi.Card(550, 22);
        _payrollTable = table;
        var heading = ReferenceUi.Heading(baa.dvb.azb(), null, 48);
        Actions.BackColor = Color.White;
        Grid.RowTemplate.Height = 41;
        Grid.ColumnHeadersHeight = 40;
        // The grid shows only its vertical bar. Sideways scrolling goes through
        // _payrollHorizontal, which moves the undocked grid inside the clipping viewport.
        Grid.ScrollBars = ScrollBars.Vertical;
        Grid.Dock = DockStyle.None;
        var body = new Panel { Dock = DockStyle.Fill, BackColor = Color.White };
        var spacer = new Panel { Dock = DockStyle.Bottom, Height = 30, BackColor = Color.White };
        _payrollViewport.Controls.Add(Grid);
        // Both bottom-docked items sit under the viewport, with the scrollbar docked first so the
        // spacer lies above it.
        body.Controls.AddRange(new Control[] { _payrollViewport, spacer, _payrollHorizontal });
        table.Controls.AddRange(new Control[] { body, Actions, heading });
        _payrollHorizontal.ValueChanged += (_, _) =>
        {
            // During a sync the bar's Value is set by SyncHorizontal itself, so the grid is not
            // moved twice.
            if (!_syncPayrollHorizontal && Grid.Columns.Count > 0)
                Grid.Left = -_payrollHorizontal.Value;
        };
        Grid.Scroll += (_, e) =>
        {
            // If the grid scrolls horizontally on its own, the bar is realigned to match.
            if (e.ScrollOrientation == ScrollOrientation.HorizontalScroll)
                SyncHorizontal();
        };
        Grid.Resize += (_, _) => SyncHorizontal();
        _payrollViewport.Resize += (_, _) => SyncHorizontal();
        Grid.ColumnWidthChanged += (_, _) => SyncHorizontal();
        Grid.DataBindingComplete += (_, _) => SyncHorizontal();
        AddSection(table, 18);

        var history = ReferenceUi.Card(82, 22);
        var historyTitle = ReferenceUi.Text(baa.dvb.azH(), 13, true);
        historyTitle.Location = new Point(20, 26);
        ReferenceUi.Right(history, new Control[] { _history });
        history.Controls.Add(historyTitle);
        // The last section has no bottom gap.
        AddSection(history, 0);
    }

    /// <summary>向工作表追加一行。</summary>
    private void AddSection(Control control, int gap)
    {
        control.Dock = DockStyle.Fill;
        control.Margin = new Padding(0, 0, 0, gap);
        // The post-increment returns the old count, so each section lands in the next free row.
        int row = _worksheet.RowCount++;
        _worksheet.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        _worksheet.Controls.Add(control, 0, row);
    }

    /// <summary>创建岗位页签按钮。</summary>
    private Button RoleButton(string text, string role)
    {
        var button = ToolButton(text, () =>
        {
            // Clicking the already active role does nothing.
            if (_role != role)
            {
                _role = role;
                UpdateBoard();
            }
            return Task.CompletedTask;
        }, false, 58);
        button.Tag = role;
        return button;
    }

    /// <summary>创建紧凑工具按钮。</summary>
    private Button ToolButton(string text, Func<Task> action, bool primary = false, int width = 80)
    {
        var button = Button(text, action, primary, width);
        button.Height = 27;
        button.BackColor = primary ? Color.FromArgb(64, 158, 255) : Color.White;
        button.FlatAppearance.BorderColor = primary ? button.BackColor : Color.FromArgb(220, 223, 230);
        return button;
    }

    /// <summary>刷新统计卡片。</summary>
    private void UpdateSummary()
    {
        if (_data == null)
            return;
        // This is the same condition PrintPayrollAsync checks.
        _formal.Visible = _data.CanAudit && _data.Status == baa.dvb.YY();
        _statValues[0].Text = MonthText(_data.Month);
        _statValues[1].Text = _data.Rows.Count.ToString(baa.dvb.Kk());
        _statTitles[1].Text = _data.CanAudit ? baa.dvb.azd() : baa.dvb.azh();
        _statValues[2].Text = Money(_data.Rows.Sum(x => x.Gross));
        _statValues[3].Text = Money(_data.Rows.Sum(x => x.Net));
        _statDetails[0].Text = _data.Status == baa.dvb.YY() ? baa.dvb.azi() : baa.dvb.azI();
        _statDetails[1].Text = _data.CanAudit ? baa.dvb.azj() : baa.dvb.azJ();
        _statDetails[2].Text = baa.dvb.azK();
        _statDetails[3].Text = _data.PaymentStatus == baa.dvb.Wo() ? baa.dvb.azl() : _data.Status == baa.dvb.YY() ? baa.dvb.azL() : baa.dvb.azk();
        // The card height includes every row so the page scroller handles the scrolling. Example
        // with 10 rows: padding + 48 heading + actions + 40 header + 410 + 30 spacer + 17 bar.
        // With no rows, the height of one row is still reserved.
        _payrollTable.Height = _payrollTable.Padding.Vertical + 48 + Actions.Height + Grid.ColumnHeadersHeight
            + Math.Max(1, _data.Rows.Count) * Grid.RowTemplate.Height + 30 + _payrollHorizontal.Height;
        SyncHorizontal();
        UpdateBoard();
    }

    /// <summary>同步工资表横向滚动。</summary>
    private void SyncHorizontal()
    {
        // Setting Value and Bounds below raises ValueChanged and Resize, which call back into this
        // method; the flag stops that recursion.
        if (_syncPayrollHorizontal)
            return;
        _syncPayrollHorizontal = true;
        try
        {
            int total = Grid.Columns.GetColumnsWidth(DataGridViewElementStates.Visible);
            int visible = Math.Max(1, _payrollViewport.ClientSize.Width);
            int maximum = Math.Max(0, total - visible);
            int value = Math.Clamp(_payrollHorizontal.Value, 0, maximum);
            _payrollHorizontal.LargeChange = Math.Max(1, visible);
            _payrollHorizontal.SmallChange = 40;
            // A WinForms scrollbar's Value can only reach Maximum − LargeChange + 1. Example:
            // total 1800 and visible 1200 give maximum 600, LargeChange 1200 and Maximum 1799, so
            // Value tops out at exactly 600.
            _payrollHorizontal.Maximum = maximum + _payrollHorizontal.LargeChange - 1;
            _payrollHorizontal.Enabled = maximum > 0;
            // The value was clamped to 0..maximum beforehand, so it is always within the bar's
            // range.
            _payrollHorizontal.Value = value;
            // The grid is at least as wide as the viewport and offset left by the scroll value,
            // which the viewport clips.
            Grid.Bounds = new Rectangle(-value, 0, Math.Max(total, visible), _payrollViewport.ClientSize.Height);
        }
        finally
        {
            _syncPayrollHorizontal = false;
        }
    }

    /// <summary>当前岗位下的统计单。</summary>
    private List<SalaryWorkspace.PayrollStatement> VisibleStatements()
    {
        // The baa.dvb.azg() role also includes statements of kind baa.dvb.BAj(). Names sort
        // case-sensitively in the culture named by baa.dvb.Ku(). With no data, the list is empty.
        return _data?.Statements
            .Where(x => x.Kind == _role || _role == baa.dvb.azg() && x.Kind == baa.dvb.BAj())
            .OrderBy(x => x.Employee, StringComparer.Create(CultureInfo.GetCultureInfo(baa.dvb.Ku()), false))
            .ToList() ?? new List<SalaryWorkspace.PayrollStatement>();
    }

    /// <summary>刷新统计单审核模块。</summary>
    private void UpdateBoard()
    {
        if (_cashier || _data == null)
            return;
        var statements = VisibleStatements();
        string roleName = _role == baa.dvb.aXb() ? baa.dvb.alJ() : _role == baa.dvb.JX() ? baa.dvb.tE() : baa.dvb.azG();
        _boardTitle.Text = roleName + baa.dvb.azM();
        _boardSubtitle.Text = $"{_data.Month}{baa.dvb.IK()}{(_data.CanAudit ? baa.dvb.jc() : baa.dvb.aIK())}{baa.dvb.IK()}{roleName}{baa.dvb.azm()}";
        _boardCount.Text = statements.Count.ToString(baa.dvb.Kk()) + baa.dvb.azN();
        _boardAmount.Text = (roleName == baa.dvb.alJ() ? baa.dvb.azO() : baa.dvb.azn()) + baa.dvb.IK() + Money(statements.Sum(x => x.Amount));
        // The generate button shows only for auditors, and only when the active role has no
        // statements.
        _generate.Visible = _data.CanAudit && statements.Count == 0;
        foreach (Button button in _roles.Controls)
        {
            // Tag is an object, so Equals compares it by string value with the role key.
            bool active = Equals(button.Tag, _role);
            button.BackColor = active ? Color.FromArgb(26, 89, 160) : Color.FromArgb(226, 232, 240);
            button.ForeColor = active ? Color.White : Color.FromArgb(51, 65, 85);
            button.FlatAppearance.BorderColor = button.BackColor;
            button.Height = 35;
        }
        _statementList.SuspendLayout();
        // Disposing a control also removes it from the list, which clears the old cards.
        foreach (var control in _statementList.Controls.Cast<Control>().ToArray())
            control.Dispose();
        if (statements.Count == 0)
        {
            var empty = ReferenceUi.Text(baa.dvb.azo(), 10, false, ReferenceUi.Muted);
            empty.Dock = DockStyle.Top;
            empty.AutoSize = false;
            empty.Height = 75;
            empty.TextAlign = ContentAlignment.MiddleCenter;
            _statementList.Controls.Add(empty);
        }
        else
        {
            // Reversed because top docking places the last-added card at the top, so the cards
            // appear in sorted order from the top.
            foreach (var statement in statements.AsEnumerable().Reverse())
                _statementList.Controls.Add(StatementCard(statement));
        }
        // The list is sized to hold every card, as the payroll table is sized to its rows, so the
        // page scroll does the vertical scrolling.
        _statementList.Height = _statementList.Padding.Vertical + _statementList.Controls.Cast<Control>().Sum(control => control.Height);
        _statementList.ResumeLayout(true);
    }

    /// <summary>创建统计单卡片。</summary>
    private Control StatementCard(SalaryWorkspace.PayrollStatement row)
    {
        var columns = StatementColumns(row.Kind);
        // A statement without Lines is shown as empty rather than failing.
        var lines = row.Lines ?? new List<SalaryWorkspace.PayrollStatementLine>();
        var grid = new DataGridView();
        ReferenceUi.Grid(grid, 44);
        grid.ColumnHeadersHeight = 37;
        grid.DefaultCellStyle.ForeColor = Color.FromArgb(49, 65, 88);
        grid.DefaultCellStyle.Font = ReferenceUi.Font(9, false);
        grid.ScrollBars = ScrollBars.Horizontal;
        foreach (var column in columns)
        {
            var gridColumn = new DataGridViewTextBoxColumn { HeaderText = column.Label, FillWeight = column.Weight, MinimumWidth = column.Minimum };
            if (column.Numeric)
                gridColumn.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            grid.Columns.Add(gridColumn);
        }
        foreach (var line in lines)
            grid.Rows.Add(columns.Select(x => (object)x.Value(line)).ToArray());
        grid.ClearSelection();

        // Height is 114 + 44 per line + 30 with a reason, at least 144. Example: two lines and no
        // reason give 202; no lines give 144.
        var card = ReferenceUi.Card(Math.Max(144, 114 + lines.Count * 44 + (row.Reason.Length > 0 ? 30 : 0)), 18);
        card.BackColor = Color.White;
        card.Padding = new Padding(16, 8, 16, 12);
        // The wrapper is 14 px taller than the card; its 12 px bottom padding is the gap between
        // cards.
        var wrapper = new Panel { Dock = DockStyle.Top, Height = card.Height + 14, Padding = new Padding(0, 0, 0, 12), BackColor = Color.White };
        card.Dock = DockStyle.Fill;
        var head = new Panel { Dock = DockStyle.Top, Height = 66 };
        var employee = ReferenceUi.Text(row.Employee, 12, true, Color.FromArgb(15, 23, 42));
        employee.Location = new Point(1, 6);
        string times = row.ReleasedAt.Length > 0 ? baa.dvb.azP() + row.ReleasedAt : baa.dvb.fH();
        if (row.ConfirmedAt.Length > 0)
            times = times + baa.dvb.azp() + row.ConfirmedAt;
        var meta = ReferenceUi.Text($"{baa.dvb.azQ()}{lines.Count}{baa.dvb.azq()}{Money(row.Amount)}{times}", 9, false, ReferenceUi.Muted);
        meta.Location = new Point(1, 37);
        var buttons = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
        // The status color is green for baa.dvb.YY(), red for baa.dvb.aIO(), and orange for any
        // other status.
        var status = ReferenceUi.Text(StatementStatusText(row.Status), 9, false,
            row.Status == baa.dvb.YY() ? Color.SeaGreen : row.Status == baa.dvb.aIO() ? Color.IndianRed : Color.DarkOrange);
        status.Margin = new Padding(0, 7, 8, 0);
        buttons.Controls.Add(status);
        bool canEdit = (_data?.CanAudit ?? false) && row.Status != baa.dvb.YY();
        // The add-manual button is offered only for the two kinds whose editor has the add and
        // remove bar.
        if (canEdit && (row.Kind == baa.dvb.aXb() || row.Kind == baa.dvb.JX()))
            buttons.Controls.Add(ToolButton(baa.dvb.aWg(), () => OpenStatementAsync(row, true), false, 75));
        if (canEdit)
            buttons.Controls.Add(ToolButton(baa.dvb.azR(), () => OpenStatementAsync(row, false), false, 75));
        if (row.Kind == baa.dvb.aXb())
        {
            buttons.Controls.Add(ToolButton(baa.dvb.aZl(), () =>
            {
                ExportStatement(row);
                return Task.CompletedTask;
            }, false, 78));
        }
        buttons.Controls.Add(ToolButton(baa.dvb.azr(), () => PrintStatementsAsync(new[] { row }), false, 73));
        // This always sends baa.dvb.aZi(); only its caption changes when the status is
        // baa.dvb.aIO().
        if (canEdit)
            buttons.Controls.Add(ToolButton(row.Status == baa.dvb.aIO() ? baa.dvb.azS() : baa.dvb.aZJ(), () => RunStatementActionAsync(row, baa.dvb.aZi()), true, 75));
        // A non-auditor owner of a statement whose status is baa.dvb.aIQ() gets the two response
        // buttons instead.
        if (_data?.CanAudit != true && row.UserId == _userId && row.Status == baa.dvb.aIQ())
        {
            buttons.Controls.Add(ToolButton(baa.dvb.aDq(), () => RunStatementActionAsync(row, baa.dvb.aZj()), true, 57));
            buttons.Controls.Add(ToolButton(baa.dvb.aZk(), () => RunStatementActionAsync(row, baa.dvb.aIO()), false, 78));
        }
        head.Controls.AddRange(new Control[] { employee, meta, buttons });
        head.Resize += (_, _) =>
        {
            int left = head.Width - buttons.PreferredSize.Width;
            // When the buttons would overlap the name, they drop to y 36, over the meta line, so
            // that line is hidden.
            buttons.Location = new Point(Math.Max(0, left), left < employee.PreferredWidth + 18 ? 36 : 5);
            meta.Visible = buttons.Top == 5;
        };
        card.Controls.Add(grid);
        if (row.Reason.Length > 0)
        {
            var reason = ReferenceUi.Text(baa.dvb.azs() + row.Reason, 9, false, Color.IndianRed);
            reason.Dock = DockStyle.Top;
            reason.AutoSize = false;
            reason.AutoEllipsis = true;
            reason.Height = 30;
            card.Controls.Add(reason);
        }
        card.Controls.Add(head);
        wrapper.Controls.Add(card);
        return wrapper;
    }

    /// <summary>按统计单类型返回明细列。</summary>
    private static StatementColumn[] StatementColumns(string kind)
    {
        // The card grid, export and print all use this set, so each statement kind appears with
        // the same columns everywhere.
        if (kind == baa.dvb.aXb())
        {
            return new[]
            {
                new StatementColumn(baa.dvb.Fk(), 11, 76, x => x.Category),
                new StatementColumn(baa.dvb.sZ(), 25, 115, x => x.Name),
                new StatementColumn(baa.dvb.fc(), 23, 110, x => x.Customer),
                new StatementColumn(baa.dvb.aem(), 9, 85, x => Money(x.Income), true),
                new StatementColumn(baa.dvb.azT(), 9, 88, x => x.PaymentDate),
                new StatementColumn(baa.dvb.azt(), 8, 73, x => Money(x.SystemCost), true),
                new StatementColumn(baa.dvb.azU(), 8, 73, x => Money(x.OtherCost), true),
                new StatementColumn(baa.dvb.aWp(), 8, 80, x => Money(x.Amount), true),
                new StatementColumn(baa.dvb.Fr(), 8, 72, x => x.Remarks)
            };
        }
        if (kind == baa.dvb.JX())
        {
            return new[]
            {
                new StatementColumn(baa.dvb.Fk(), 12, 90, x => x.Category),
                new StatementColumn(baa.dvb.Td(), 23, 130, x => x.Name),
                new StatementColumn(baa.dvb.fc(), 23, 120, x => x.Customer),
                new StatementColumn(baa.dvb.FN(), 10, 90, x => x.SalesName),
                new StatementColumn(baa.dvb.azu(), 10, 93, x => x.CompletedDate),
                new StatementColumn(baa.dvb.azV(), 12, 90, x => Money(x.Amount), true),
                new StatementColumn(baa.dvb.Fr(), 15, 90, x => x.Remarks)
            };
        }
        return new[]
        {
            new StatementColumn(baa.dvb.azv(), 16, 90, x => x.Category),
            new StatementColumn(baa.dvb.fc(), 32, 135, x => x.Customer),
            new StatementColumn(baa.dvb.azW(), 12, 85, x => $"{x.BookkeepingCount}", true),
            new StatementColumn(baa.dvb.azw(), 16, 90, x => Money(x.Amount), true),
            new StatementColumn(baa.dvb.Fr(), 20, 95, x => x.Remarks)
        };
    }

    /// <summary>格式化金额。</summary>
    private static string Money(decimal value)
    {
        // Money and payroll totals use the same prefix and format keys.
        return baa.dvb.GR() + value.ToString(baa.dvb.Gr());
    }

    /// <summary>格式化工资月份。</summary>
    private static string MonthText(string month)
    {
        // A month that doesn't match the parse format is shown as the raw text with a suffix.
        if (!DateTime.TryParseExact(month, baa.dvb.tZ(), CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
            return month + baa.dvb.azb();
        return $"{date.Year}{baa.dvb.Xk()}{date.Month}{baa.dvb.azX()}";
    }

    /// <summary>统计单状态文字。</summary>
    private static string StatementStatusText(string status)
    {
        if (status == baa.dvb.aIQ())
            return baa.dvb.aIS();
        if (status == baa.dvb.Yx())
            return baa.dvb.azx();
        // Two statuses have their own wording; every other status uses the inherited StatusText.
        return StatusText(status);
    }

    /// <summary>导出单张统计单。</summary>
    private void ExportStatement(SalaryWorkspace.PayrollStatement row)
    {
        var columns = StatementColumns(row.Kind);
        // The header row comes first, then one row per line, with cells from the same column value
        // functions as the card.
        var rows = new List<string[]> { columns.Select(x => x.Label).ToArray() };
        rows.AddRange((row.Lines ?? new List<SalaryWorkspace.PayrollStatementLine>()).Select(line => columns.Select(x => x.Value(line)).ToArray()));
        SaveWorkbook(baa.dvb.azY() + row.Month + baa.dvb.fi() + row.Employee, rows.ToArray());
    }

    /// <summary>选择位置并保存工作簿。</summary>
    private void SaveWorkbook(string name, string[][] rows)
    {
        var invalid = Path.GetInvalidFileNameChars();
        // Characters that are invalid in file names are replaced with '_'.
        string fileName = new string(name.Select(c => invalid.Contains(c) ? '_' : c).ToArray());
        using var dialog = new SaveFileDialog { Filter = baa.dvb.KV(), FileName = fileName + baa.dvb.KX() };
        if (dialog.ShowDialog(this) != DialogResult.OK)
            return;
        // The workbook is written to a uniquely named temp file beside the target and then moved
        // over it, so a failed write doesn't leave a partial file at the chosen name.
        string temp = dialog.FileName + baa.dvb.aIm() + Guid.NewGuid().ToString(baa.dvb.Gd()) + baa.dvb.aIN();
        try
        {
            ReferenceExcel.Save(temp, new[] { (baa.dvb.azy(), rows) });
            File.Move(temp, dialog.FileName, true);
        }
        finally
        {
            // After a successful move the temp file no longer exists, so only leftovers are
            // deleted.
            if (File.Exists(temp))
                File.Delete(temp);
        }
    }

    /// <summary>打印正式工资表。</summary>
    private Task PrintPayrollAsync()
    {
        if (_data == null || _data.Status != baa.dvb.YY() || !_data.CanAudit)
            return Task.CompletedTask;
        // The print uses only visible columns and leaves out the baa.dvb.aZz() column.
        var columns = Grid.Columns.Cast<DataGridViewColumn>().Where(x => x.Visible && x.Name != baa.dvb.aZz()).ToList();
        var headers = columns.Select(x => x.HeaderText);
        // Only rows bound to persisted payroll rows are printed, and their formatted values are
        // used so the printout matches what the grid shows.
        var rows = Grid.Rows.Cast<DataGridViewRow>()
            .Where(r => r.DataBoundItem is SalaryWorkspace.PayrollRow item && item.Id > 0)
            .Select(r => columns.Select(c => Convert.ToString(r.Cells[c.Index].FormattedValue) ?? baa.dvb.fH()));
        return ShowPrintAsync(MonthText(_data.Month), HtmlTable(headers, rows));
    }

    /// <summary>打印统计单。</summary>
    private Task PrintStatementsAsync(IReadOnlyList<SalaryWorkspace.PayrollStatement> statements)
    {
        if (statements.Count == 0)
            return Task.CompletedTask;
        var html = new StringBuilder();
        foreach (var statement in statements)
        {
            // The name and summary are HTML-encoded before being wrapped in the fixed markup.
            html.Append(baa.dvb.azZ()).Append(WebUtility.HtmlEncode(statement.Employee)).Append(baa.dvb.azz())
                .Append(WebUtility.HtmlEncode($"{baa.dvb.azQ()}{statement.Lines?.Count ?? 0}{baa.dvb.BAA()}{Money(statement.Amount)}"))
                .Append(baa.dvb.BAa());
            var columns = StatementColumns(statement.Kind);
            html.Append(HtmlTable(columns.Select(x => x.Label),
                (statement.Lines ?? new List<SalaryWorkspace.PayrollStatementLine>()).Select(line => columns.Select(c => c.Value(line)))));
            html.Append(baa.dvb.BAB());
        }
        // The title comes from the first statement's month.
        return ShowPrintAsync(statements[0].Month + baa.dvb.BAb(), html.ToString());
    }

    /// <summary>生成 HTML 表格。</summary>
    private static string HtmlTable(IEnumerable<string> headers, IEnumerable<IEnumerable<string>> rows)
    {
        var html = new StringBuilder(baa.dvb.BAC());
        foreach (var header in headers)
            html.Append(baa.dvb.BAc()).Append(WebUtility.HtmlEncode(header)).Append(baa.dvb.BAD());
        html.Append(baa.dvb.BAd());
        foreach (var row in rows)
        {
            html.Append(baa.dvb.BAE());
            foreach (var cell in row)
                html.Append(baa.dvb.BAe()).Append(WebUtility.HtmlEncode(cell)).Append(baa.dvb.BAF());
            html.Append(baa.dvb.BAf());
        }
        return html.Append(baa.dvb.BAG()).ToString();
    }

    /// <summary>预览并打印或另存为 PDF。</summary>
    private Task ShowPrintAsync(string title, string body)
    {
        // Only the title is encoded here; body is inserted as-is because HtmlTable already encodes
        // every header and cell.
        string html = baa.dvb.BAg() + WebUtility.HtmlEncode(title) + baa.dvb.BAH() + body + baa.dvb.BAh();
        // Below Windows 10 there's no preview. The HTML is saved to a chosen file and opened with
        // its default handler.
        if (!OperatingSystem.IsWindowsVersionAtLeast(10))
        {
            using var dialog = new SaveFileDialog { Filter = baa.dvb.BAI(), FileName = title + baa.dvb.BAi() };
            if (dialog.ShowDialog(this) == DialogResult.OK)
            {
                File.WriteAllText(dialog.FileName, html, Encoding.UTF8);
                Process.Start(new ProcessStartInfo(dialog.FileName) { UseShellExecute = true });
            }
            return Task.CompletedTask;
        }
        using var form = new Form { Text = title, StartPosition = FormStartPosition.CenterParent, Size = new Size(1150, 760), ShowInTaskbar = false };
        using var view = new WebView2 { Dock = DockStyle.Fill };
        var bar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 46, Padding = new Padding(8, 4, 0, 0) };
        var print = ReferenceUi.Button(baa.dvb.ayt(), false, 76);
        var pdf = ReferenceUi.Button(baa.dvb.azr(), true, 90);
        // Both buttons stay disabled until the page has loaded successfully.
        print.Enabled = pdf.Enabled = false;
        bar.Controls.AddRange(new Control[] { print, pdf });
        form.Controls.AddRange(new Control[] { view, bar });
        form.Shown += async (_, _) =>
        {
            try
            {
                await view.EnsureCoreWebView2Async(null, null);
                // The form can be closed while WebView2 starts up, and it is not used after that.
                if (form.IsDisposed)
                    return;
                // Scripts are turned off before the document is loaded.
                view.CoreWebView2.Settings.IsScriptEnabled = false;
                view.NavigationCompleted += (_, args) =>
                {
                    if (args.IsSuccess)
                        print.Enabled = pdf.Enabled = true;
                };
                view.NavigateToString(html);
            }
            catch (Exception ex)
            {
                if (!form.IsDisposed)
                    MainForm.Message(baa.dvb.BhQ(), ex.Message);
            }
        };
        print.Click += (_, _) => view.CoreWebView2?.ShowPrintUI();
        pdf.Click += async (_, _) =>
        {
            using var dialog = new SaveFileDialog { Filter = baa.dvb.uY(), FileName = title + baa.dvb.aKR() };
            // Nothing happens if the save is cancelled or the web view never started.
            if (dialog.ShowDialog(form) != DialogResult.OK || view.CoreWebView2 == null)
                return;
            pdf.Enabled = false;
            try
            {
                try
                {
                    var settings = view.CoreWebView2.Environment.CreatePrintSettings();
                    settings.Orientation = CoreWebView2PrintOrientation.Landscape;
                    // A false result is turned into an exception so it reaches the same message
                    // path as other failures.
                    if (!await view.CoreWebView2.PrintToPdfAsync(dialog.FileName, settings))
                        throw new IOException(baa.dvb.BFH());
                }
                catch (Exception ex)
                {
                    MainForm.Message(baa.dvb.Bhq(), ex.Message);
                }
            }
            finally
            {
                // The button is re-enabled after every attempt unless the form has closed.
                if (!form.IsDisposed)
                    pdf.Enabled = true;
            }
        };
        // The preview is modal, so the returned task is already complete when the window closes.
        form.ShowDialog(this);
        return Task.CompletedTask;
    }

    /// <summary>审核通过。</summary>
    private Task ApproveAsync()
    {
        // Each of these wrappers passes the same action key that UpdateButtons uses to show and
        // enable its button.
        return RunActionAsync(baa.dvb.aZi());
    }

    /// <summary>确认工资。</summary>
    private Task ConfirmAsync()
    {
        return RunActionAsync(baa.dvb.aZj());
    }

    /// <summary>驳回工资。</summary>
    private Task RejectAsync()
    {
        return RunActionAsync(baa.dvb.aIO());
    }

    /// <summary>发放工资。</summary>
    private Task PayAsync()
    {
        return RunActionAsync(baa.dvb.aGc());
    }

    /// <summary>导出工资表。</summary>
    private Task ExportAsync()
    {
        // With no data loaded, concatenating the null month adds nothing, so only the prefix is
        // used.
        Export(baa.dvb.BAJ() + _data?.Month, null);
        return Task.CompletedTask;
    }

    /// <summary>月份变化后重新加载。</summary>
    private async void OnMonthChanged(object? sender, EventArgs e)
    {
        // Month changes made during ReloadAsync's history refresh don't start another load.
        if (_binding)
            return;
        await RunAsync(ReloadAsync);
    }

    /// <summary>选择历史月份。</summary>
    private void OnHistoryChanged(object? sender, EventArgs e)
    {
        // Index 0 is the placeholder, so picking it never changes the month; the suffix is added
        // before the selected text is parsed as a date.
        if (!_binding && _history.SelectedIndex > 0 && DateTime.TryParse(_history.Text + baa.dvb.Jk(), out var month))
            _month.Value = month;
    }

    /// <summary>选中行变化。</summary>
    private void OnSelectionChanged(object? sender, EventArgs e)
    {
        UpdateButtons();
    }

    /// <summary>双击工资行编辑。</summary>
    private async void OnCellDoubleClick(object? sender, DataGridViewCellEventArgs e)
    {
        // Header cells report row index -1 and don't open the editor.
        if (e.RowIndex < 0)
            return;
        await RunAsync(EditAsync);
    }

    /// <summary>重新加载页面。</summary>
    private async void OnReloadRequested(object? sender, EventArgs e)
    {
        await RunAsync(ReloadAsync);
    }

    /// <summary>设置操作按钮的可见与可用。</summary>
    private void SetAction(string key, bool visible, bool enabled)
    {
        _buttons[key].Visible = visible;
        // A hidden button is also disabled, so it can't be triggered while invisible.
        _buttons[key].Enabled = visible & enabled;
    }

    /// <summary>统计单编辑行。</summary>
    private sealed class StatementEditorRow
    {
        /// <summary>
        /// Id and IsManual are fixed at load, so manual rows stay manual and keep Id 0 until saved.
        /// </summary>
        public StatementEditorRow(SalaryWorkspace.PayrollStatementLine line)
        {
            Id = line.Id;
            IsManual = line.IsManual;
            Name = line.Name;
            Customer = line.Customer;
            Category = line.Category;
            Income = line.Income;
            SystemCost = line.SystemCost;
            OtherCost = line.OtherCost;
            Amount = line.Amount;
            Remarks = line.Remarks;
        }

        public long Id { get; }
        public bool IsManual { get; }
        public string Name { get; set; }
        public string Customer { get; set; }
        public string Category { get; set; }
        public decimal Income { get; set; }
        public decimal SystemCost { get; set; }
        public decimal OtherCost { get; set; }
        public decimal Amount { get; set; }
        public string Remarks { get; set; }

        public SalaryWorkspace.PayrollStatementLine ToLine()
        {
            // Only the fields this row holds are carried over; the last five arguments are always
            // baa.dvb.fH() and 0, not the values that were loaded.
            return new SalaryWorkspace.PayrollStatementLine(Id, Name, Customer, Category, SystemCost, OtherCost, Amount, Remarks, IsManual, Income,
                baa.dvb.fH(), baa.dvb.fH(), baa.dvb.fH(), baa.dvb.fH(), 0);
        }
    }

    /// <summary>统计单明细列定义。</summary>
    private sealed record StatementColumn(string Label, int Weight, int Minimum, Func<SalaryWorkspace.PayrollStatementLine, string> Value, bool Numeric = false);
}
