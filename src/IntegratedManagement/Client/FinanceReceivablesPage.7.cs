/*
 * Builds two modal dialogs for receivables on the finance page. ShowReceivablesManagerAsync
 * fetches the receivable customers once and shows them in a searchable grid on the left. The right
 * side holds entry, current-bill and history grids plus action buttons, and choosing a customer
 * row passes that customer to LoadCustomerAsync. ShowBillDetailAsync fetches one statement,
 * previews it as HTML in WebView2 and offers two downloads that pass the returned file name to
 * SaveGeneratedWorkbookAsync. Both methods route exceptions to MainForm.Message instead of
 * throwing, and the manager reloads page data after its dialog closes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;

namespace IntegratedManagement.Client;

internal sealed partial class FinanceReceivablesPage : UserControl
{
    /// <summary>
    /// Opens the manager with target's customer preselected when one matches, otherwise the first
    /// customer; with no customers nothing is preselected.
    /// </summary>
    private async Task ShowReceivablesManagerAsync(ReceivableRow target)
    {
        try
        {
            // Materialised into a list so the search filter and the IndexOf lookup below both work
            // on the same order that the grid is first bound to.
            var customers = (await _api.GetReceivableCustomersAsync()).ToList();
            // The using disposes the form and all of its child controls once ShowDialog returns.
            using var form = new Form
            {
                Text = "미수금 관리",
                Width = 1260,
                Height = 790,
                StartPosition = FormStartPosition.CenterParent,
                BackColor = Color.FromArgb(245, 247, 251),
                MinimumSize = new(1000, 650)
            };
            var split = new SplitContainer { Dock = DockStyle.Fill, SplitterDistance = 390, Panel1MinSize = 320, Panel2MinSize = 560, Padding = new(10) };
            var left = new Panel { Dock = DockStyle.Fill, BackColor = Color.White, Padding = new(12) };
            var search = new TextBox { Dock = DockStyle.Top, Height = 34, PlaceholderText = "매장명 검색" };
            var customerGrid = new DataGridView { Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, RowHeadersVisible = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect, MultiSelect = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, BackgroundColor = Color.White, BorderStyle = BorderStyle.None, RowTemplate = { Height = 38 } };
            customerGrid.DataSource = customers; customerGrid.Columns["Name"].HeaderText = "매장명"; customerGrid.Columns["CustomerCode"].HeaderText = "코드"; customerGrid.Columns["SalesOwnerName"].HeaderText = "군/지점"; customerGrid.Columns[nameof(ReceivableEntry.CurrentBalance)].HeaderText = "총 미수금"; customerGrid.Columns["FinalCollectionDay"].Visible = false;
            // Only decimal cells are reformatted, e.g. 1234567m becomes "₩1,234,567"; text and
            // other values pass through unchanged.
            customerGrid.CellFormatting += (_, e) => { if (e.RowIndex >= 0 && e.Value is decimal v) e.Value = "₩" + v.ToString("N0"); };
            // Adding the Fill grid before the Top search box lets the box take the top edge and
            // the grid fill the rest; the reverse order would let the grid cover the box.
            left.Controls.Add(customerGrid); left.Controls.Add(search);
            var right = new Panel { Dock = DockStyle.Fill, BackColor = Color.White, Padding = new(14) };
            var heading = new Label { Text = "매장 선택", Dock = DockStyle.Top, Height = 32, Font = new(Ui.FontName, 14, FontStyle.Bold), ForeColor = Color.FromArgb(30, 41, 59) };
            var summary = new Label { Text = $"기준일 {DateTime.Today:yyyy-MM-dd}", Dock = DockStyle.Top, Height = 40, ForeColor = Color.FromArgb(100, 116, 139) };
            var entriesTitle = new Panel { Dock = DockStyle.Top, Height = 34 };
            var entriesLabel = new Label { Text = "미수 항목", AutoSize = true, Location = new(0, 7), Font = new(Ui.FontName, 10, FontStyle.Bold), ForeColor = Color.FromArgb(55, 65, 81) };
            var entrySelectionCount = new Label { Text = "최종 경고 선택: 0건", AutoSize = true, Anchor = AnchorStyles.Top | AnchorStyles.Right, Top = 9, ForeColor = Color.FromArgb(100, 116, 139) };
            // The button gets a no-op action; its real behaviour is the Click handler attached
            // further down.
            var selectAll = ActionButton("전체 선택", false, () => Task.CompletedTask); selectAll.Height = 28; selectAll.MinimumSize = new(56, 28); selectAll.Anchor = AnchorStyles.Top | AnchorStyles.Right; selectAll.Top = 1;
            var invert = ActionButton("반전 선택", false, () => Task.CompletedTask); invert.Height = 28; invert.MinimumSize = new(56, 28); invert.Anchor = AnchorStyles.Top | AnchorStyles.Right; invert.Top = 1;
            // Lays the header out from the right edge: invert flush right, selectAll 6px left of
            // it, the count label 12px further. With width 600 and button widths 80, invert.Left
            // is 520, selectAll.Left 434, and a 100px label starts at 322.
            entriesTitle.Resize += (_, _) => { invert.Left = entriesTitle.ClientSize.Width - invert.Width; selectAll.Left = invert.Left - selectAll.Width - 6; entrySelectionCount.Left = selectAll.Left - entrySelectionCount.Width - 12; };
            entriesTitle.Controls.AddRange([entriesLabel, entrySelectionCount, selectAll, invert]);
            // AutoGenerateColumns is off so only the columns added below appear; ReadOnly is off
            // so the check box column can be edited.
            var entryGrid = new DataGridView { Dock = DockStyle.Fill, AutoGenerateColumns = false, ReadOnly = false, AllowUserToAddRows = false, RowHeadersVisible = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect, MultiSelect = true, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, BackgroundColor = Color.White, BorderStyle = BorderStyle.None, RowTemplate = { Height = 36 } };
            // The column is named after HasFinalWarning so the CellValueChanged filter below
            // matches it by name, and being added first it is index 0, which selectAll and invert
            // address.
            entryGrid.Columns.Add(new DataGridViewCheckBoxColumn { Name = nameof(ReceivableEntry.HasFinalWarning), HeaderText = "최종", Width = 48, FillWeight = 45 });
            A(entryGrid, nameof(ReceivableEntry.BillingMonth), "월", 150); A(entryGrid, nameof(ReceivableEntry.ProductName), "품목/내역", 170); A(entryGrid, nameof(ReceivableEntry.Quantity), "수량", 85); A(entryGrid, nameof(ReceivableEntry.UnitPrice), "단가", 85); A(entryGrid, nameof(ReceivableEntry.CurrentBalance), "잔액", 85);
            // Marks every row's check box; EndEdit commits a cell still in edit mode so the new
            // value is not lost.
            selectAll.Click += (_, _) => { foreach (DataGridViewRow row in entryGrid.Rows) row.Cells[0].Value = true; entryGrid.EndEdit(); };
            // Convert.ToBoolean turns a null cell into false, so rows never touched become
            // checked.
            invert.Click += (_, _) => { foreach (DataGridViewRow row in entryGrid.Rows) row.Cells[0].Value = !Convert.ToBoolean(row.Cells[0].Value); entryGrid.EndEdit(); };
            entryGrid.CellFormatting += (_, e) => { if (e.RowIndex >= 0 && e.Value is decimal d2) e.Value = "₩" + d2.ToString("N0"); };
            var historyTitle = new Label { Text = "선택 매장의 과거 청구서 (최근 10회)", Dock = DockStyle.Bottom, Height = 28, Font = new(Ui.FontName, 9, FontStyle.Bold), ForeColor = Color.FromArgb(55, 65, 81) };
            var historyGrid = new DataGridView { Dock = DockStyle.Bottom, Height = 150, ReadOnly = true, AllowUserToAddRows = false, RowHeadersVisible = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, BackgroundColor = Color.White, BorderStyle = BorderStyle.None, RowTemplate = { Height = 32 } };
            historyGrid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = nameof(BillingMonthRow.TransactionMonth), HeaderText = "거래년월", FillWeight = 135 });
            historyGrid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = nameof(BillingMonthRow.ForwardedBalance), HeaderText = "이월", FillWeight = 75 });
            historyGrid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = nameof(BillingMonthRow.SalesAmount), HeaderText = "수량", FillWeight = 85 });
            historyGrid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = nameof(BillingMonthRow.DepositAmount), HeaderText = "잔액", FillWeight = 85 });
            historyGrid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = nameof(BillingMonthRow.DepositMethodName), HeaderText = "방법", FillWeight = 65 });
            // Column index 0 (the month) is skipped; int and decimal values from later columns
            // become won text, e.g. 5000 becomes "₩5,000".
            historyGrid.CellFormatting += (_, e) => { if (e.RowIndex >= 0 && (e.Value is decimal or int) && e.ColumnIndex >= 1) e.Value = $"₩{Convert.ToDecimal(e.Value):N0}"; };
            var statusLine = new Label { Text = "", Dock = DockStyle.Bottom, Height = 28, ForeColor = Color.FromArgb(100, 116, 139) };
            // Both locals are captured by the handlers below, which read them when the warning
            // button or a history row is clicked.
            ReceivableCustomer? selectedCustomer = null; ReceivableCustomerBills? activeStatement = null;
            var currentTitle = new Label { Text = "미납 항목 (현재 청구서)", Dock = DockStyle.Bottom, Height = 26, Font = new(Ui.FontName, 9, FontStyle.Bold), ForeColor = Color.FromArgb(55, 65, 81) };
            var currentMeta = new Label { Text = "", Dock = DockStyle.Bottom, Height = 24, ForeColor = Color.FromArgb(100, 116, 139) };
            var currentGrid = new DataGridView { Dock = DockStyle.Bottom, Height = 130, ReadOnly = true, AllowUserToAddRows = false, RowHeadersVisible = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, BackgroundColor = Color.White, BorderStyle = BorderStyle.None, RowTemplate = { Height = 30 } };
            currentGrid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = nameof(ReceivableEntry.BillingMonth), HeaderText = "월", FillWeight = 130 });
            currentGrid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = nameof(ReceivableEntry.ProductName), HeaderText = "품목/내역", FillWeight = 130 });
            currentGrid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = nameof(ReceivableEntry.Quantity), HeaderText = "수량", FillWeight = 75 });
            currentGrid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = nameof(ReceivableEntry.UnitPrice), HeaderText = "단가", FillWeight = 75 });
            currentGrid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = nameof(ReceivableEntry.CurrentBalance), HeaderText = "잔액", FillWeight = 75 });
            currentGrid.CellFormatting += (_, e) => { if (e.RowIndex >= 0 && e.Value is decimal d2) e.Value = "₩" + d2.ToString("N0"); };
            var actions = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 74, FlowDirection = FlowDirection.RightToLeft, WrapContents = true };
            // Collects the active statement's cash and partner transaction ids, dropping any that
            // are 0 or less; a null id converts to 0 and is dropped too. With cash 123 and partner
            // 0 only ("cash", 123) is sent. Without a statement or any id nothing is sent; after a
            // successful update the selected customer is loaded again.
            var finalWarning = ActionButton("최종 경고 설정", false, () => Task.CompletedTask); finalWarning.Click += async (_, _) => { if (activeStatement is null) return; var ids = new[] { ("cash", Convert.ToInt64(activeStatement.CashTransactionId)), ("partner", Convert.ToInt64(activeStatement.PartnerTransactionId)) }.Where(x => x.Item2 > 0).ToArray(); if (ids.Length == 0) return; await _api.UpdateReceivableFinalWarningsAsync(new ReceivableFinalWarningUpdateRequest { CustomerId = activeStatement.CustomerId, Entries = ids.Select(x => new ReceivableFinalWarningEntry { SourceTable = x.Item1, TransactionId = x.Item2, HasFinalWarning = true }).ToList() }); if (selectedCustomer is not null) await LoadCustomerAsync(selectedCustomer); };
            // Deposit, card deposit and notification buttons pass through RolePermissionUi.Apply
            // with the permission result shown; the refresh button opens the bill detail for
            // target.
            var refreshStatement = ActionButton("거래원장 갱신", false, () => ShowBillDetailAsync(target)); var addDeposit = RolePermissionUi.Apply(ActionButton("입금 등록", true, RegisterDepositAsync), _api.B("emailWrite")); var registerCard = RolePermissionUi.Apply(ActionButton("카드 입금 등록", true, RegisterCardDepositAsync), _api.CanManage("emailWrite")); var sendEmail = RolePermissionUi.Apply(ActionButton("알림 발송", false, SendNotificationAsync), _api.CanManage("emailWrite"));
            actions.Controls.AddRange([finalWarning, refreshStatement, addDeposit, registerCard, sendEmail]);
            // WinForms docks controls in reverse order of addition, so the last-added heading sits
            // at the very top; changing this sequence rearranges the whole right panel.
            right.Controls.Add(currentGrid); right.Controls.Add(currentMeta); right.Controls.Add(currentTitle); right.Controls.Add(entryGrid); right.Controls.Add(statusLine); right.Controls.Add(actions); right.Controls.Add(historyGrid); right.Controls.Add(historyTitle); right.Controls.Add(entriesTitle); right.Controls.Add(summary); right.Controls.Add(heading);
            split.Panel2.Controls.Add(right);
            split.Panel1.Controls.Add(left);
            form.Controls.Add(split);
            // A check box edit stays pending until the cell loses focus; committing on the
            // dirty-state change makes CellValueChanged fire at once, so the count updates on each
            // click.
            entryGrid.CurrentCellDirtyStateChanged += (_, _) => { if (entryGrid.IsCurrentCellDirty) entryGrid.CommitEdit(DataGridViewDataErrorContexts.Commit); }; entryGrid.CellValueChanged += (_, e) => { if (e.RowIndex >= 0 && entryGrid.Columns[e.ColumnIndex].Name == nameof(ReceivableEntry.HasFinalWarning)) UpdateEntrySelectionCount(); };
            // Fires on every selection change, including the one caused when the search rebinds
            // DataSource.
            customerGrid.SelectionChanged += (_, _) => { if (customerGrid.CurrentRow?.DataBoundItem is ReceivableCustomer customer) LoadCustomerAsync(customer); };
            // Matches name or code case-insensitively; an empty or whitespace-only box restores
            // the full list. Rebinding moves the selection, which through the handler above loads
            // a customer.
            search.TextChanged += (_, _) => { try { var text = search.Text.Trim(); customerGrid.DataSource = string.IsNullOrEmpty(text) ? customers : customers.Where(c => c.Name.Contains(text, StringComparison.OrdinalIgnoreCase) || c.CustomerCode.Contains(text, StringComparison.OrdinalIgnoreCase)).ToList(); } catch (Exception ex) { MainForm.Message("미수금 매장 검색", ex.Message); } };
            // The row index is checked against the History count before indexing; the month and
            // ShowBillDetailAsync are then handed to Y.
            historyGrid.CellClick += async (_, e) => { try { if (e.RowIndex >= 0 && e.RowIndex < activeStatement!.History.Count && selectedCustomer is not null) await Y(activeStatement.History[e.RowIndex].TransactionMonth, ShowBillDetailAsync); } catch (Exception ex) { MainForm.Message("과거 청구서", ex.Message); } };
            // A null target picks the first customer; otherwise the match is by CustomerId, then
            // by the ledger file name without extension against target.FileName, so "A.xlsx"
            // matches "A". IndexOf maps straight to a grid row because the grid is still bound to
            // the unfiltered list.
            var initial = target is null ? customers.FirstOrDefault() : customers.FirstOrDefault(c => c.Id == target.CustomerId) ?? customers.FirstOrDefault(c => Path.GetFileNameWithoutExtension(c.LedgerFileName) == target.FileName); if (initial is not null) { var customerIndex = customers.IndexOf(initial); customerGrid.CurrentCell = customerGrid.Rows[customerIndex].Cells[0]; await LoadCustomerAsync(initial); }
            // ShowDialog blocks until the user closes the manager; only then is the page data
            // reloaded.
            form.ShowDialog(FindForm()); await LoadDataAsync();
        }
        catch (Exception ex) { MainForm.Message("미수금 관리", ex.Message); }
    }

    /// <summary>
    /// Shows one customer's statement in a modal preview with PDF and archive downloads.
    /// </summary>
    private async Task ShowBillDetailAsync(ReceivableRow selected)
    {
        try
        {
            // A null statement gives an information box and returns without opening a dialog.
            var statement = await _api.GetReceivableCustomerBillsAsync(selected.Id);
            if (statement is null) { MessageBox.Show(FindForm(), "미수금 내역을 불러오지 못했습니다.", "조회 실패", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            using var form = new Form { Text = "청구서 상세 - " + statement.CompanyName, Width = 1040, Height = 700, MinimumSize = new(820, 520), StartPosition = FormStartPosition.CenterParent, BackColor = Color.White };
            var top = new Panel { Dock = DockStyle.Top, Height = 62, Padding = new(20, 12, 20, 8), BackColor = Color.White };
            var title = new Label { Text = statement.CompanyName, AutoSize = true, Location = new(20, 15), Font = new(Ui.FontName, 15, FontStyle.Bold), ForeColor = Color.FromArgb(30, 41, 59) };
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Right, Width = 285, FlowDirection = FlowDirection.RightToLeft, WrapContents = false, BackColor = Color.White };
            // Starts labelled as in progress and disabled below, until the preview has rendered.
            var pdf = ActionButton("PDF 생성 중", false, () => Task.CompletedTask);
            var plus = ActionButton("＋ PDF 자동 보관", true, () => Task.CompletedTask);
            buttons.Controls.AddRange([pdf, plus]);
            top.Controls.Add(buttons); top.Controls.Add(title);
            var footer = new Label { Text = $"합계 《{statement.TotalBalance:N0}", Dock = DockStyle.Bottom, Height = 54, TextAlign = ContentAlignment.MiddleRight, Padding = new(0, 0, 25, 0), BackColor = Color.FromArgb(248, 250, 252), ForeColor = Color.FromArgb(190, 55, 55), Font = new(Ui.FontName, 13, FontStyle.Bold) };
            // Disposed with the form so the browser control does not outlive the dialog.
            using var view = new WebView2 { Dock = DockStyle.Fill };
            // The Fill view is added first so the footer and top bar claim their edges.
            form.Controls.Add(view); form.Controls.Add(footer); form.Controls.Add(top);
            pdf.Enabled = false;
            // CoreWebView2 is usable only after EnsureCoreWebView2Async finishes, so the HTML is
            // loaded and the PDF button enabled afterwards; on failure the button stays disabled.
            form.Shown += async (_, _) => { try { await view.EnsureCoreWebView2Async(); view.CoreWebView2.NavigateToString(new BillHtmlBuilder().Build(statement)); pdf.Text = "PDF 생성"; pdf.Enabled = true; } catch (Exception ex) { MainForm.Message("PDF 미리보기", ex.Message); } };
            // Requests the archive download job; nothing is saved when the job or its FileName is
            // null.
            plus.Click += async (_, _) => { try { var job = await _api.CreateBillArchiveDownloadAsync(selected.Id); if (job?.FileName is not null) await _api.SaveGeneratedWorkbookAsync(job.FileName, this); } catch (Exception ex) { MainForm.Message("PDF 자동 보관", ex.Message); } };
            // Same flow as the archive button but with the customer bill download job.
            pdf.Click += async (_, _) => { try { var job = await _api.CreateCustomerBillDownloadAsync(selected.Id); if (job?.FileName is not null) await _api.SaveGeneratedWorkbookAsync(job.FileName, this); } catch (Exception ex) { MainForm.Message("청구서 다운로드", ex.Message); } };
            form.ShowDialog(FindForm());
        }
        catch (Exception ex) { MainForm.Message("미수금 관리", ex.Message); }
    }
}
