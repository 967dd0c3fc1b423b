/*
 * Nested helper classes hold the controls and data that each dialog or grid handler needs, so
 * handlers can be attached as instance methods. Their public fields are set by whoever builds the
 * dialog before the handlers are wired, and nothing here checks them for null. The filter dialog
 * copies its choices back to the page and reloads from the first page. The remarks dialog saves
 * through the page's API and closes with OK. The statement preview renders generated HTML in
 * WebView2 and exports it to PDF or Excel. The statement dialog keeps a checkbox selection, and
 * its count, in the entry grid.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace IntegratedManagement.Client;

internal sealed partial class FinanceReceivablesPage : UserControl
{
    /// <summary>
    /// Adapts a Func&lt;Task&gt; to the EventHandler signature. Because Handle is async void, the
    /// event source does not wait for action to finish.
    /// </summary>
    private sealed class AsyncEventHandler
    {
        public Func<Task> action;

        internal async void Handle(object? e, EventArgs f)
        {
            await action();
        }
    }

    private sealed class BoxOptionFinder
    {
        public ComboBox box;

        public string selected;

        /// <summary>
        /// Returns true when the item at index i is an Option whose Value equals selected under
        /// ordinal string equality. Items that are not Option never match, and a null selected
        /// matches only an Option whose Value is null.
        /// </summary>
        internal bool Matches(int i)
        {
            return box.Items[i] is Option option && option.Value == selected;
        }
    }

    private sealed class SelectedOptionFinder
    {
        public ComboBox box;

        public string selected;

        /// <summary>
        /// Same test as BoxOptionFinder.Matches: the item at index i must be an Option whose Value
        /// equals selected.
        /// </summary>
        internal bool Matches(int i)
        {
            return box.Items[i] is Option option && option.Value == selected;
        }
    }

    private sealed class FilterDialogContext
    {
        public ComboBox agent;

        public FinanceReceivablesPage page;

        public ComboBox sort;

        public Form form;

        /// <summary>
        /// Compares the dialog's item at i with the page's current agent. If the page has no
        /// selection, or its selection is not an Option, the right side is null, so only an Option
        /// with a null Value matches.
        /// </summary>
        internal bool IsCurrentAgent(int i)
        {
            return agent.Items[i] is Option option && option.Value == (page._agent.SelectedItem as Option)?.Value;
        }

        /// <summary>
        /// Copies indexes rather than values, so the dialog's combo boxes must hold the same items
        /// in the same order as the page's. The dialog closes first, then paging resets to 1 so the
        /// filtered result starts on its first page before reloading.
        /// </summary>
        internal async void OnApply(object? e, EventArgs f)
        {
            page._agent.SelectedIndex = agent.SelectedIndex;
            page._sort.SelectedIndex = sort.SelectedIndex;
            form.Close();
            page._page = 1;
            await page.LoadDataAsync();
        }

        internal void OnCancel(object? e, EventArgs f)
        {
            form.Close();
        }
    }

    private sealed class RemarksDialogContext
    {
        public FinanceReceivablesPage page;

        public ReceivableRow latest;

        public TextBox remarks;

        public Form form;

        /// <summary>
        /// On success, DialogResult is set to OK before Close so the code that opened the dialog
        /// sees OK. On failure, the message is shown and the form stays open with the typed remarks
        /// kept for another try.
        /// </summary>
        internal async Task SaveAsync()
        {
            try
            {
                await page._api.UpdateReceivableRemarksAsync(latest.Id, remarks.Text);
                form.DialogResult = DialogResult.OK;
                form.Close();
            }
            catch (Exception exception)
            {
                MainForm.Message("保存应收备注失败。", exception.Message);
            }
        }

        /// <summary>
        /// Closes without setting DialogResult, so the opener does not see OK.
        /// </summary>
        internal void OnCancel(object? e, EventArgs f)
        {
            form.Close();
        }
    }

    private sealed class AmountFormatter
    {
        public DataGridView grid;

        /// <summary>
        /// Skips the header row (RowIndex -1) and any non-decimal value. The column bound to "本次实收"
        /// gets group separators and a 元 suffix, e.g. 1234.5 becomes "1,234.50元". Other decimals
        /// get a ￥ prefix without grouping, e.g. "￥1234.50".
        /// </summary>
        internal void OnCellFormatting(object? f, DataGridViewCellFormattingEventArgs e)
        {
            if (e.RowIndex >= 0 && e.Value is decimal amount)
            {
                string text = grid.Columns[e.ColumnIndex].DataPropertyName;
                e.Value = ((text == "本次实收") ? $"{amount:N2}元" : $"￥{amount:F2}");
            }
        }
    }

    private sealed class StatementPreviewContext
    {
        public WebView2 view;

        public Form form;

        public Button pdf;

        public ReceivableCustomerBills statement;

        /// <summary>
        /// The form can be closed while core initialisation is awaited, hence the IsDisposed check.
        /// Scripts are disabled before navigation. The completion handler is attached before
        /// NavigateToString so the result is not missed, and it enables the PDF button only when
        /// navigation succeeded.
        /// </summary>
        internal async void OnLoad(object? e, EventArgs f)
        {
            try
            {
                await view.EnsureCoreWebView2Async();
                if (form.IsDisposed)
                {
                    return;
                }

                view.CoreWebView2.Settings.IsScriptEnabled = false;
                view.NavigationCompleted += (_, args) =>
                {
                    if (!form.IsDisposed)
                    {
                        pdf.Enabled = args.IsSuccess;
                    }
                };
                view.NavigateToString(FinanceReceivablesPage.BuildCustomerBillsHtml(statement));
            }
            catch (Exception exception)
            {
                // Errors are reported only while the preview is still open.
                if (!form.IsDisposed)
                {
                    MainForm.Message("打开往来账单打印页面失败。", exception.Message);
                }
            }
        }

        /// <summary>
        /// Cancelling the file dialog returns before any work. The sheet is built from six-column
        /// rows: a title row, a header row, one row per bill and a closing total row. Amounts use
        /// the "C2" format, so the currency symbol follows the current culture.
        /// </summary>
        internal void OnExportExcel(object? e, EventArgs f)
        {
            using SaveFileDialog saveFileDialog = new SaveFileDialog();
            saveFileDialog.Filter = "Excel 文件|*.xlsx";
            saveFileDialog.FileName = FinanceReceivablesPage.SafeFileName(statement.CompanyName) + "-往来账单.xlsx";
            if (saveFileDialog.ShowDialog(form) != DialogResult.OK)
            {
                return;
            }

            try
            {
                List<string[]> list = new List<string[]>
                {
                    new string[6] { statement.CompanyName, "往来账单", string.Empty, string.Empty, string.Empty, string.Empty },
                    new string[6] { "日期", "订单编号", "订单金额", "回款期限", "已实收金额", "余额" }
                };
                list.AddRange(statement.Bills.Select((b) => new string[6]
                {
                    b.Date,
                    b.OrderName,
                    b.OrderAmount.ToString("C2"),
                    b.PaymentTerms.ToString(),
                    b.ReceivedAmount.ToString("C2"),
                    b.Balance.ToString("C2")
                }));
                list.Add(new string[6] { string.Empty, "当前未回款总计", string.Empty, string.Empty, string.Empty, statement.TotalBalance.ToString("C2") });
                // The sheet name is passed together with its rows.
                ReferenceExcel.Save(saveFileDialog.FileName, ("往来账单", list.ToArray()));
                MessageBox.Show(form, "往来账单 Excel 已生成。", "往来账单", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
            }
            catch (Exception exception)
            {
                MainForm.Message("生成往来账单 Excel 失败。", exception.Message);
            }
        }

        /// <summary>
        /// The CoreWebView2 null check comes after the file dialog, so a preview that has not
        /// finished initialising is reported only once a file has been chosen. The button is
        /// disabled while printing so a second click cannot start another export.
        /// </summary>
        internal async void OnExportPdf(object? e, EventArgs f)
        {
            using SaveFileDialog saveFileDialog = new SaveFileDialog();
            saveFileDialog.Filter = "PDF 文件|*.pdf";
            saveFileDialog.FileName = FinanceReceivablesPage.SafeFileName(statement.CompanyName) + "-往来账单.pdf";
            if (saveFileDialog.ShowDialog(form) != DialogResult.OK)
            {
                return;
            }

            if (view.CoreWebView2 == null)
            {
                MessageBox.Show(form, "打印页面尚未加载完成。", "往来账单", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                return;
            }

            pdf.Enabled = false;
            try
            {
                try
                {
                    CoreWebView2PrintSettings settings = view.CoreWebView2.Environment.CreatePrintSettings();
                    settings.Orientation = CoreWebView2PrintOrientation.Landscape;
                    // A false result is turned into an IOException so it reaches the same failure
                    // message as a thrown error.
                    if (!await view.CoreWebView2.PrintToPdfAsync(saveFileDialog.FileName, settings))
                    {
                        throw new IOException("PDF 文件未能写入。");
                    }
                    MessageBox.Show(form, "往来账单 PDF 已生成。", "往来账单", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                }
                catch (Exception exception)
                {
                    MainForm.Message("生成往来账单 PDF 失败。", exception.Message);
                }
            }
            finally
            {
                // The form may have closed during the await, so a disposed button is not touched.
                if (!form.IsDisposed)
                {
                    pdf.Enabled = true;
                }
            }
        }
    }

    private sealed class CustomerMatch
    {
        public FinanceReceivablesPage page;

        public ReceivableRow target;

        /// <summary>
        /// Equivalent to both CustomerId values being present and equal. A target with no
        /// CustomerId matches nothing, and a customer with a null id never matches.
        /// </summary>
        internal bool MatchesId(ReceivableCustomer c)
        {
            long? customerId = target.CustomerId;
            if (customerId.HasValue)
            {
                long valueOrDefault = customerId.GetValueOrDefault();
                long? customerId2 = c.CustomerId;
                long num = valueOrDefault;
                return customerId2.GetValueOrDefault() == num && customerId2.HasValue;
            }

            return false;
        }

        internal bool MatchesName(ReceivableCustomer c)
        {
            // Case-insensitive ordinal comparison. Two null names compare equal, so they match.
            return string.Equals(c.CustomerName, target.CompanyName, StringComparison.OrdinalIgnoreCase);
        }
    }

    private sealed partial class StatementDialogContext
    {
        public DataGridView customerGrid;

        public Button invert;

        public Panel entriesTitle;

        public Button selectAll;

        public Label entrySelectionCount;

        public DataGridView entryGrid;

        public DataGridView historyGrid;

        public Form form;

        public ReceivableStatementDetail? activeStatement;

        public Label statusLine;

        public ReceivableCustomer? selectedCustomer;

        public Label currentMeta;

        public DataGridView currentGrid;

        public Label heading;

        public Label summary;

        public TextBox search;

        public CustomerMatch customerMatch;

        /// <summary>
        /// Only decimals in the "应收未回款总额" column are reformatted, as ￥ with two decimals.
        /// </summary>
        internal void OnCustomerCellFormatting(object f, DataGridViewCellFormattingEventArgs e)
        {
            if (e.RowIndex >= 0 && customerGrid.Columns[e.ColumnIndex].DataPropertyName == "应收未回款总额")
            {
                if (e.Value is decimal amount)
                {
                    e.Value = $"￥{amount:F2}";
                }
            }
        }

        /// <summary>
        /// Lays the controls out from the panel's right edge. For example, width 600 with an 80 px
        /// invert button puts it at 520; a 70 px select-all button goes 5 px further left at 445,
        /// and the count label at 445 - 92 = 353.
        /// </summary>
        internal void OnEntriesTitleResize(object? e, EventArgs f)
        {
            invert.Left = entriesTitle.ClientSize.Width - invert.Width;
            selectAll.Left = invert.Left - selectAll.Width - 5;
            entrySelectionCount.Left = selectAll.Left - 92;
        }

        /// <summary>
        /// Only a first cell holding boolean true counts as selected; null or false counts as
        /// unselected. The total counts every row.
        /// </summary>
        internal void UpdateEntrySelectionCount()
        {
            int value = entryGrid.Rows.Cast<DataGridViewRow>().Count((DataGridViewRow r) => r.Cells[0].Value is bool && (bool)r.Cells[0].Value);
            entrySelectionCount.Text = "已选 " + value + " / " + entryGrid.Rows.Count;
        }

        /// <summary>
        /// true checks every row, false unchecks every row, and null inverts each row. When
        /// inverting, a non-bool cell is treated as unchecked and becomes true. The count is
        /// refreshed once after the loop.
        /// </summary>
        internal void SetEntrySelection(bool? selected)
        {
            foreach (DataGridViewRow row in entryGrid.Rows)
            {
                row.Cells[0].Value = selected ?? (!(row.Cells[0].Value is bool value) || !value);
            }

            UpdateEntrySelectionCount();
        }

        internal void OnSelectAll(object? e, EventArgs f)
        {
            SetEntrySelection(true);
        }

        internal void OnInvert(object? e, EventArgs f)
        {
            SetEntrySelection(null);
        }

        /// <summary>
        /// Every decimal in a data row is shown as ￥ with two decimals. The "对应订单" column is mapped
        /// through StatementStatusText, with null passed as an empty string.
        /// </summary>
        internal void OnHistoryCellFormatting(object f, DataGridViewCellFormattingEventArgs e)
        {
            if (e.RowIndex < 0)
            {
                return;
            }

            string text = historyGrid.Columns[e.ColumnIndex].DataPropertyName;
            if (e.Value is decimal amount)
            {
                e.Value = $"￥{amount:F2}";
            }
            if (text == "对应订单")
            {
                e.Value = FinanceReceivablesPage.StatementStatusText(Convert.ToString(e.Value) ?? string.Empty);
            }
        }

        internal void OnClose(object? e, EventArgs f)
        {
            form.Close();
        }

        /// <summary>
        /// Takes checked rows only, reads the Id of the bound ReceivableRow, and maps unbound rows
        /// to 0. Ids of 0 or below are then dropped.
        /// </summary>
        internal List<long> GetSelectedEntryIds()
        {
            return (from r in entryGrid.Rows.Cast<DataGridViewRow>()
                    where r.Cells[0].Value is bool && (bool)r.Cells[0].Value
                    select (r.DataBoundItem as ReceivableRow)?.Id ?? 0 into id
                    where id > 0
                    select id).ToList();
        }

        /// <summary>
        /// Commits a checkbox edit at once, so CellValueChanged fires on the click rather than when
        /// the cell loses focus. Without this, the selection count would lag behind the clicks.
        /// </summary>
        internal void OnEntryCurrentCellDirtyStateChanged(object? e, EventArgs f)
        {
            if (entryGrid.IsCurrentCellDirty)
            {
                entryGrid.CommitEdit(DataGridViewDataErrorContexts.Commit);
            }
        }

        internal void OnEntryCellValueChanged(object f, DataGridViewCellEventArgs e)
        {
            // Reacts only to the checkbox column in data rows.
            if (e.RowIndex >= 0 && e.ColumnIndex == 0)
            {
                UpdateEntrySelectionCount();
            }
        }
    }
}
