using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace IntegratedManagement.Client;

/// <summary>
/// The members the receivables page's parts call under names the parts do not hold: each hands on
/// to the part of the same purpose in the other files, and the statement dialog (follow-up) holds
/// the controls the statement parts fill.
/// </summary>
internal sealed partial class FinanceReceivablesPage : UserControl
{
    /// <summary>
    /// Null until the follow-up dialog first appears or ReloadRecentCustomers runs. It is started
    /// and stored without being awaited.
    /// </summary>
    private Task<IReadOnlyList<ReceivableCustomer>>? _customersTask;
    private readonly ContextMenuStrip _exportMenu = new();
    private ReceivableCustomer? _selectedCustomer;
    private ReceivableStatementDetail? _activeStatement;
    /// <summary>
    /// These start as empty controls that are shown nowhere. Each follow-up dialog replaces them
    /// with its own, so the statement parts always fill the dialog that is open.
    /// </summary>
    private DataGridView _entryGrid = new(), _currentGrid = new(), _historyGrid = new();
    private Label _currentMeta = new(), _statusLine = new(), _heading = new(), _summary = new();
    private TabControl _statementTabs = new();

    private static Button Btn(string text, bool primary, Func<Task> action) => ActionButton(text, primary, action);

    private static void Style(TextBox box, string placeholder, int width) => StyleTextBox(box, placeholder, width);

    private static void Style(ComboBox box, int width, params Option[] options) => StyleCombo(box, width, options);

    private void Col(string dataPropertyName, string headerText, float fillWeight = 100) => AddTextColumn(dataPropertyName, headerText, fillWeight);

    private void FormatTabs() => UpdateTabStyles();

    /// <summary>What is still to be received: the row's balance.</summary>
    private static decimal Rem(ReceivableRow row) => row.Balance;

    /// <summary>The status of a statement or entry as shown: the known statement states by their text, others as they are.</summary>
    private static string StatementStatusText(string status) => status switch
    {
        "pending" => MoneyTexts.StatementPending,
        "confirmed" => MoneyTexts.StatementConfirmed,
        "settled" => MoneyTexts.StatementSettled,
        _ => status,
    };

    private static long? OptionalId(ComboBox box) => SelectedId(box);

    private string Status() => SelectedStatus();

    private static void Fill(ComboBox box, string allLabel, IEnumerable<string> values) => FillCombo(box, allLabel, values);

    private static void Fill(ComboBox box, string allLabel, IEnumerable<Option> values) => FillCombo(box, allLabel, values);

    /// <summary>
    /// The `new` hides the control's Load event inside this class. Here `Load` means this method,
    /// and the event is only reachable through base.
    /// </summary>
    private new Task Load() => LoadDataAsync();

    /// <summary>
    /// Wraps the synchronous CSV export so it fits where a Func&lt;Task&gt; is expected.
    /// </summary>
    private Task Export()
    {
        ExportCsv();
        return Task.CompletedTask;
    }

    /// <summary>Reminders start from the customers' ranking by balance and overdue amount.</summary>
    private Task Reminder() => ShowRankingAsync();

    private Task LoadOldData() => SearchAsync();

    private void ReloadRecentCustomers() => _customersTask = _api.GetReceivableCustomersAsync();

    /// <summary>
    /// Opens the open-entries tab when it has rows, otherwise the statements tab. With fewer than
    /// two tabs it stays on the first, because index 1 would not exist.
    /// </summary>
    private void SelectRelatedTab() => _statementTabs.SelectedIndex = _entryGrid.Rows.Count > 0 || _statementTabs.TabCount < 2 ? 0 : 1;

    /// <summary>The receivable's detail with its remarks (ShowReceivableDetailAsync), for a row of the list.</summary>
    private static class ReceivableDetailDialog
    {
        /// <summary>
        /// Takes the row already in the loaded list when there is one. Otherwise it asks the server
        /// for it.
        /// </summary>
        internal static async Task ShowAsync(ClientApi api, long id, FinanceReceivablesPage page) =>
            await page.ShowReceivableDetailAsync(page._data.List.FirstOrDefault(row => row.Id == id) ?? await api.GetReceivableAsync(id));
    }

    /// <summary>
    /// The follow-up of a receivable: its customer's open entries (to put on a statement or apply
    /// for settlement), the statement made from them with its confirm and settle steps, the
    /// customer's statements and pending records, and the exports.
    /// </summary>
    private static class ReceivableFollowUpDialog
    {
        internal static async Task ShowAsync(ClientApi api, long id, FinanceReceivablesPage page)
        {
            var row = page._data.List.FirstOrDefault(item => item.Id == id) ?? await api.GetReceivableAsync(id);
            using var form = new Form { Text = MoneyTexts.FollowUp, Width = 1100, Height = 780, StartPosition = FormStartPosition.CenterParent, BackColor = Color.White };
            // The page's entry grid becomes this dialog's grid, so page members that fill
            // _entryGrid fill this one.
            var entries = page._entryGrid = Grid(false);
            // The tick column comes first and has no name; the ticked rows are the entries acted
            // on.
            entries.Columns.Add(new DataGridViewCheckBoxColumn { HeaderText = "", Width = 40 });
            var statement = new StatementStepsContext
            {
                page = page,
                form = form,
                entryGrid = entries,
                historyGrid = page._historyGrid = Grid(true),
                currentGrid = page._currentGrid = Grid(true),
                pendingGrid = Grid(true),
                currentMeta = page._currentMeta = new Label { Dock = DockStyle.Top, Height = 24 },
                statusLine = page._statusLine = new Label { Dock = DockStyle.Top, Height = 24 },
            };
            // Commits a tick at once. Without this the value only changes when the cell loses
            // focus, and a button pressed right after a tick would miss it.
            entries.CurrentCellDirtyStateChanged += (_, _) => { if (entries.IsCurrentCellDirty) entries.CommitEdit(DataGridViewDataErrorContexts.Commit); };
            statement.historyGrid.CellClick += statement.OnHistoryCellClick;
            page._heading = new Label { Dock = DockStyle.Top, Height = 30, Font = new Font(WebText.Xc(), 13F, FontStyle.Bold) };
            page._summary = new Label { Dock = DockStyle.Top, Height = 44 };
            page._statementTabs = new TabControl { Dock = DockStyle.Fill };
            foreach (var (title, grid) in new[] { (MoneyTexts.OpenEntries, entries), (MoneyTexts.Statements, statement.historyGrid), (MoneyTexts.PendingRecords, statement.pendingGrid) })
            {
                var tab = new TabPage(title);
                tab.Controls.Add(grid);
                page._statementTabs.TabPages.Add(tab);
            }
            // The menu belongs to the page and outlives each dialog, so its items are added only
            // once. Adding them on every open would repeat them.
            if (page._exportMenu.Items.Count == 0)
            {
                page._exportMenu.Items.Add(WebText.Export(), null, (_, _) => page.ExportCsv());
                page._exportMenu.Items.Add(MoneyTexts.ExportInvoiceList, null, async (_, _) => await page.ExportInvoiceListAsync());
                // The row is read from Tag at click time, so it is always the row of the latest
                // dialog.
                page._exportMenu.Items.Add(MoneyTexts.ExportSelected, null, async (_, _) => await PreviewBillsAsync(page._api, page._exportMenu.Tag as ReceivableRow, page.FindForm()));
            }
            page._exportMenu.Tag = row;
            var actions = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 42, FlowDirection = FlowDirection.LeftToRight };
            // The button's own action does nothing; its click drops the shared menu down beneath
            // it.
            var export = ActionButton(WebText.Export(), false, () => Task.CompletedTask);
            export.Click += (_, _) => page._exportMenu.Show(export, new Point(0, export.Height));
            actions.Controls.AddRange([
                ActionButton(MoneyTexts.CreateStatement, true, statement.CreateStatementAsync),
                ActionButton(MoneyTexts.ConfirmStatement, false, statement.ConfirmStatementAsync),
                ActionButton(MoneyTexts.SettleStatement, false, statement.SettleStatementAsync),
                ActionButton(MoneyTexts.ApplySettlement, false, statement.ApplySettlementsAsync),
                export]);
            var current = new Panel { Dock = DockStyle.Bottom, Height = 210 };
            statement.currentGrid.Dock = DockStyle.Fill;
            current.Controls.Add(statement.currentGrid);
            current.Controls.Add(statement.currentMeta);
            // Docked controls are laid out in reverse order of adding. The Fill tabs go in first,
            // then the bottom panel, and the heading, added last, ends up on top.
            form.Controls.Add(page._statementTabs);
            form.Controls.Add(current);
            form.Controls.Add(statement.statusLine);
            form.Controls.Add(actions);
            form.Controls.Add(page._summary);
            form.Controls.Add(page._heading);
            // Loading runs once the dialog is visible. The customers are fetched only if no fetch
            // has been started yet.
            form.Shown += async (_, _) =>
            {
                if (page._customersTask is null) page.ReloadRecentCustomers();
                await page.ShowStatementAsync(row);
                // Copied after ShowStatementAsync, which is where the page's selected customer is
                // set.
                statement.selectedCustomer = page._selectedCustomer;
            };
            form.ShowDialog(page.FindForm());
            // ShowDialog blocks until the dialog closes. The list is then reloaded so statement
            // and settlement steps show in it.
            await page.LoadDataAsync();
        }

        /// <summary>
        /// The statement preview of the receivable's customer: its bills as a page in WebView2, with
        /// the Excel export and the PDF export (enabled once the page has loaded).
        /// </summary>
        private static async Task PreviewBillsAsync(ClientApi api, ReceivableRow? row, Form owner)
        {
            // Without a row to preview (no follow-up opened yet) the menu item does nothing.
            if (row is null) return;
            try
            {
                var statement = await api.GetReceivableCustomerBillsAsync(row.Id);
                using var form = new Form { Text = statement.CompanyName, Size = new Size(1040, 700), StartPosition = FormStartPosition.CenterParent, BackColor = Color.White };
                var excel = ActionButton(MoneyTexts.ExportExcel, false, () => Task.CompletedTask);
                var pdf = ActionButton(MoneyTexts.ExportPdf, true, () => Task.CompletedTask);
                // Stays off until the preview page has loaded.
                pdf.Enabled = false;
                var preview = new StatementPreviewContext { form = form, statement = statement, pdf = pdf, view = new Microsoft.Web.WebView2.WinForms.WebView2 { Dock = DockStyle.Fill } };
                var buttons = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 42 };
                buttons.Controls.AddRange([excel, pdf]);
                form.Controls.Add(preview.view);
                form.Controls.Add(buttons);
                form.Load += preview.OnLoad;
                excel.Click += preview.OnExportExcel;
                pdf.Click += preview.OnExportPdf;
                form.ShowDialog(owner);
            }
            catch (Exception ex)
            {
                MainForm.Message(MoneyTexts.ExportSelected, ex.Message);
            }
        }

        private static DataGridView Grid(bool readOnly) => new()
        {
            Dock = DockStyle.Fill,
            ReadOnly = readOnly,
            AllowUserToAddRows = false,
            RowHeadersVisible = false,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
            BackgroundColor = Color.White,
        };
    }

    /// <summary>The statement steps' state: the dialog's controls, the customer and the statement in hand.</summary>
    private sealed partial class StatementStepsContext
    {
        public FinanceReceivablesPage page;
        public Form form;
        public TextBox search;
        public DataGridView customerGrid, entryGrid, pendingGrid, historyGrid, currentGrid;
        public Label statusLine, currentMeta;
        public ReceivableCustomer? selectedCustomer;
        public ReceivableStatementDetail? activeStatement;

        /// <summary>The ids of the ticked entries.</summary>
        private List<long> GetSelectedEntryIds() => new StatementDialogContext { entryGrid = entryGrid }.GetSelectedEntryIds();
    }
}
