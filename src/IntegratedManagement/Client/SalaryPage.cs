/*
 * Base WinForms page for the salary screens. It stacks a title, a filter bar, an action bar, a
 * summary label and a grid. Subclasses define the grid columns and add buttons whose async work
 * runs through one guarded runner. They can also export the grid to an xlsx workbook. Cell
 * formatting shows decimals without fractions and turns Status and IsApproved values into colored
 * display text, while the filter bar's height follows its wrapped content.
 */
using System.Drawing;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using ExcelDataReader;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Size = System.Drawing.Size;
using Point = System.Drawing.Point;
using Image = System.Drawing.Image;
using Bitmap = System.Drawing.Bitmap;
using Color = System.Drawing.Color;
using Graphics = System.Drawing.Graphics;

namespace IntegratedManagement.Client;

internal abstract class SalaryPage : UserControl
{
    protected readonly ClientApi Api;
    protected readonly FlowLayoutPanel Filters = new() { Dock = DockStyle.Top, Height = 42, Padding = new Padding(0, 6, 0, 0), WrapContents = true, AutoScroll = false };
    protected readonly FlowLayoutPanel Actions = new() { Dock = DockStyle.Top, Height = 52, Padding = new Padding(0, 5, 0, 0), WrapContents = false, AutoScroll = true };
    protected readonly DataGridView Grid = new();
    protected readonly Label Summary = ReferenceUi.Text("", 10f, true, ReferenceUi.Muted);
    /// <summary>
    /// Set while a RunAsync action is in flight, so a second click during that time is dropped, not
    /// queued.
    /// </summary>
    private bool _working;

    protected SalaryPage(ClientApi api, string title)
    {
        Api = api; Tag = "salary-page"; BackColor = Color.FromArgb(248, 250, 252); Padding = new Padding(18, 12, 18, 12);
        Font = ReferenceUi.Font(10f, false);
        var header = ReferenceUi.Text(title, 19f, true, Color.FromArgb(37, 49, 66)); header.Dock = DockStyle.Top; header.Height = 45;
        Summary.Dock = DockStyle.Top; Summary.Height = 34;
        SystemWorkspaceUi.Grid(Grid, 39); Grid.Dock = DockStyle.Fill;
        Grid.GridColor = Color.FromArgb(232, 236, 242); Grid.DefaultCellStyle.ForeColor = Color.FromArgb(65, 75, 90);
        Grid.RowTemplate.Height = 39; Grid.ColumnHeadersHeight = 38;
        Grid.CellFormatting += (_, e) =>
        {
            // Every decimal cell shows as a whole number with group separators, for example
            // 1234.56 shows as "1,235"; exported text uses this same rounded value.
            if (e.Value is decimal amount) { e.Value = amount.ToString("N0"); e.FormattingApplied = true; }
            // A negative column index means a header cell; only columns bound to Status or
            // IsApproved get status text and color.
            if (e.ColumnIndex < 0 || Grid.Columns[e.ColumnIndex].DataPropertyName is not ("Status" or "IsApproved")) return;
            var value = e.Value?.ToString() ?? "";
            e.Value = StatusText(value);
            // The color is chosen from the raw value, not the mapped text, so "Rejected" shows
            // "Denied" in red and "Generated" shows "Ready" in the muted color.
            e.CellStyle.ForeColor = value is "Locked" or "Approved" or "Yes" ? Color.SeaGreen :
                value is "Draft" or "Pending" or "No" ? Color.DarkGoldenrod :
                value is "Rejected" or "Closed" ? Color.IndianRed : ReferenceUi.Muted;
        };
        ReferenceUi.Empty(Grid, "No salary records found");
        // Docking lays out controls in reverse of this order, so the header ends up on top, then
        // Filters, Summary and Actions, and the grid fills the rest.
        Controls.AddRange([Grid, Actions, Summary, Filters, header]);
        // The bar's height is recomputed on its own resize, on wrap changes, when a filter is
        // added and when the page resizes.
        Filters.Resize += (_, _) => SizeFilters();
        ReferenceUi.ObserveWrappedFlow(Filters, SizeFilters);
        Filters.ControlAdded += (_, _) => SizeFilters();
        Resize += (_, _) => SizeFilters();
    }

    protected Button Button(string name, Func<Task> action, bool primary = false, int width = 106)
    {
        var button = ReferenceUi.Button(name, primary, width); button.Height = 34; button.Margin = new Padding(0, 1, 8, 0);
        button.Click += async (_, _) => await RunAsync(action);
        return button;
    }

    protected async Task RunAsync(Func<Task> action)
    {
        // Returns silently while another action runs or after the page is disposed.
        if (_working || IsDisposed) return;
        _working = true; UseWaitCursor = true;
        // A failure is shown as a message box and not rethrown; nothing is shown if the page was
        // closed during the await.
        try { await action(); }
        catch (Exception ex) { if (!IsDisposed) MainForm.Message("Salary", ex.Message); }
        finally
        {
            _working = false;
            // The page may have been disposed while the action was awaited.
            if (!IsDisposed) UseWaitCursor = false;
        }
    }

    protected void Columns(params (string Name, string Header, int Width)[] fields)
    {
        // Clearing first lets a subclass swap the whole column set; no column can be sorted.
        Grid.Columns.Clear();
        foreach (var f in fields) Grid.Columns.Add(new DataGridViewTextBoxColumn
        { DataPropertyName = f.Name, Name = f.Name, HeaderText = f.Header, Width = f.Width, SortMode = DataGridViewColumnSortMode.NotSortable });
    }

    /// <summary>
    /// Selected rows whose bound item is not a T are skipped.
    /// </summary>
    protected List<T> Selected<T>() => Grid.SelectedRows.Cast<DataGridViewRow>().Select(x => x.DataBoundItem).OfType<T>().ToList();

    protected bool Confirm(string text, string title) => MessageBox.Show(this, text, title, MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes;

    protected static string Period(DateTime value) => value.ToString("yyyy-MM", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Clamping keeps an out-of-range start value from throwing, so -5 with minimum 0 starts at 0.
    /// </summary>
    protected static NumericUpDown Number(decimal value, decimal minimum = 0, decimal maximum = 99999999.99M) => new()
    { DecimalPlaces = 2, ThousandsSeparator = true, Height = 29, Minimum = minimum, Maximum = maximum, Value = Math.Clamp(value, minimum, maximum), BorderStyle = BorderStyle.FixedSingle };

    protected void Export(string title, DataGridView? source = null)
    {
        var target = source ?? Grid;
        // An empty grid returns before any dialog opens.
        if (target.Rows.Count == 0) return;
        using SaveFileDialog dialog = new() { FileName = title + ".xlsx", Filter = "Excel workbook|*.xlsx" };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        // Only visible columns are written, in collection order, using formatted values so the
        // sheet matches what the grid shows.
        var headers = target.Columns.Cast<DataGridViewColumn>().Where(x => x.Visible).ToList();
        var rows = new List<string[]> { headers.Select(x => x.HeaderText).ToArray() };
        rows.AddRange(target.Rows.Cast<DataGridViewRow>().Where(x => !x.IsNewRow).Select(x =>
            headers.Select(c => Convert.ToString(x.Cells[c.Index].FormattedValue) ?? "").ToArray()));
        // The workbook is written to a temporary file beside the target and then moved over it. If
        // saving or moving fails, the finally block deletes the leftover temporary file.
        var temp = dialog.FileName + ".tmp-" + Guid.NewGuid().ToString("N") + ".xlsx";
        // Excel limits sheet names to 31 characters, so longer titles are cut.
        try { ReferenceExcel.Save(temp, [(title.Length > 31 ? title[..31] : title, rows.ToArray())]); File.Move(temp, dialog.FileName, true); }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }

    /// <summary>
    /// Unknown statuses pass through unchanged, and "Yes" and "No" read as Approved and Pending.
    /// </summary>
    protected static string StatusText(string status) => status switch
    {
        "Draft" => "Draft", "Generated" => "Ready", "Pending" => "Pending", "Approved" => "Approved", "Rejected" => "Denied",
        "Locked" => "Locked", "Ready" => "Ready", "Open" => "Open", "Closed" => "Closed",
        "Yes" => "Approved", "No" => "Pending", _ => status
    };

    // Only a bar docked at the top takes its wrapped height; a bar docked at a side (the unified
    // salary page's toolbar) gets its height from the dock, and setting it there resized it again.
    private void SizeFilters() { if (Filters.Dock == DockStyle.Top) Filters.Height = ReferenceUi.WrappedFlowHeight(Filters, 38); }
}
