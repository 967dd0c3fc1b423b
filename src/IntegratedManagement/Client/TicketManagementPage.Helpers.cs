/*
 * Helpers for the ticket page: reading query values from the requested route, picking the selected
 * sub-item, formatting ticket labels, translating codes, building styled buttons and grids, and
 * showing a modal text prompt. The styling helpers are static and need no page state.
 * GetRouteParameter and GetSelectedSub read fields held by the rest of the partial class.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using SkiaSharp;
using System.Text.Json;
using System.Text.Encodings.Web;
using System.Threading.Tasks;

namespace IntegratedManagement.Client;

internal sealed partial class TicketManagementPage : UserControl
{
    /// <summary>
    /// Takes the text after the first '?', splits it on '&amp;' and each pair on its first '=',
    /// then takes the first pair whose key matches exactly. For "view?id=7&amp;n=a%20b" and key "n"
    /// it returns "a b". It returns an empty string when the route is null, has no query, lacks the
    /// key, or the pair has no '='.
    /// </summary>
    private string GetRouteParameter(string key) {
        string[]? parts = (_requestedRoute?.Split('?', 2).ElementAtOrDefault(1) ?? string.Empty)
            .Split('&')
            .Select(x => x.Split('=', 2))
            .FirstOrDefault(x => x.ElementAtOrDefault(0) == key);
        return Uri.UnescapeDataString(parts?.ElementAtOrDefault(1) ?? string.Empty);
    }

    /// <summary>
    /// A sub-item held in _referenceSelectedSub takes priority over the grid's current row. The
    /// result is null when neither is set or the row's bound item is not a TicketSubItem.
    /// </summary>
    private TicketSubItem? GetSelectedSub() {
        return _referenceSelectedSub ?? _subGrid.CurrentRow?.DataBoundItem as TicketSubItem;
    }

    /// <summary>
    /// The creation date appears only when CreatedAt parses as a DateTime. Otherwise the label
    /// keeps just the prefix and the formatted id.
    /// </summary>
    private static string FormatTicketLabel(TicketListItem ticket) { return DateTime.TryParse(ticket.CreatedAt, out var createdAt) ? $"{baa.dvb.alH()}{createdAt.ToString(baa.dvb.afq())}{baa.dvb.sC()}{ticket.Id.ToString(baa.dvb.alh())}" : $"{baa.dvb.alH()}{ticket.Id.ToString(baa.dvb.alh())}"; }

    /// <summary>
    /// Compares the code against each known value in turn and returns the first match's text. Two
    /// different codes yield the same result. Any unmatched code, including an empty one, comes
    /// back unchanged.
    /// </summary>
    private static string TranslateCode(string code)
    {
        if (code == baa.dvb.akf()) return baa.dvb.akg();
        if (code == baa.dvb.akG()) return baa.dvb.aDC();
        if (code == baa.dvb.di()) return baa.dvb.afl();
        if (code == baa.dvb.dj()) return baa.dvb.Wp();
        if (code == baa.dvb.dJ()) return baa.dvb.aLh();
        if (code == baa.dvb.YY()) return baa.dvb.dM();
        if (code == baa.dvb.aFI()) return baa.dvb.dL();
        if (code == baa.dvb.dI()) return baa.dvb.aDB();
        if (code == baa.dvb.aFG()) return baa.dvb.dM();
        if (code == baa.dvb.aFH()) return baa.dvb.aFL();
        return code;
    }
    /// <summary>
    /// Secondary and primary buttons share width and margins. The primary one is 2 pixels taller,
    /// bold, filled and borderless, so callers can tell the main action apart.
    /// </summary>
    private static Button CreateSecondaryButton(string text) => new() { Text = text, Width = 88, Height = 30, Margin = new Padding(5, 2, 5, 2), FlatStyle = FlatStyle.Flat, BackColor = Color.White, ForeColor = Color.FromArgb(55, 68, 89), Font = new Font(baa.dvb.kB(), 9F), Cursor = Cursors.Hand, FlatAppearance = { BorderColor = Color.FromArgb(219, 229, 242) } };
    private static Button CreatePrimaryButton(string text) => new() { Text = text, Width = 88, Height = 32, Margin = new Padding(5, 2, 5, 2), FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(47, 115, 246), ForeColor = Color.White, Font = new Font(baa.dvb.kB(), 9F, FontStyle.Bold), Cursor = Cursors.Hand, FlatAppearance = { BorderSize = 0 } };

    /// <summary>
    /// Grids are read-only and allow one full-row selection. Columns are generated from the bound
    /// data and stretched to fill the width.
    /// </summary>
    private static void StyleGrid(DataGridView grid) { grid.Dock = DockStyle.Fill; grid.AutoGenerateColumns = true; grid.ReadOnly = true; grid.AllowUserToAddRows = false; grid.AllowUserToDeleteRows = false; grid.RowHeadersVisible = false; grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect; grid.MultiSelect = false; grid.BackgroundColor = Color.White; grid.BorderStyle = BorderStyle.None; grid.EnableHeadersVisualStyles = false; grid.ColumnHeadersDefaultCellStyle.WrapMode = DataGridViewTriState.False; grid.ColumnHeadersHeight = 38; grid.RowTemplate.Height = 42; grid.GridColor = Color.FromArgb(237, 241, 247); grid.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(247, 249, 253); grid.ColumnHeadersDefaultCellStyle.ForeColor = Color.FromArgb(89, 105, 132); grid.ColumnHeadersDefaultCellStyle.Font = new Font(baa.dvb.kB(), 9F, FontStyle.Bold); grid.DefaultCellStyle.Font = new Font(baa.dvb.kB(), 9F); grid.DefaultCellStyle.ForeColor = Color.FromArgb(48, 62, 88); grid.DefaultCellStyle.SelectionBackColor = Color.FromArgb(232, 240, 255); grid.DefaultCellStyle.SelectionForeColor = Color.FromArgb(34, 53, 87); grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill; }
    /// <summary>
    /// Widens the button slightly past the default. The click handler awaits the action without
    /// blocking the UI thread.
    /// </summary>
    private void AddActionButton(FlowLayoutPanel panel, string text, Func<Task> action) { var button = CreateSecondaryButton(text); button.Width = 92; button.Click += async (s, x) => await action(); panel.Controls.Add(button); }

    /// <summary>
    /// The prompt becomes a taller multiline box when it contains the marker text. Docked controls
    /// added later are laid out first, so the label added after the input sits above it. OK returns
    /// trimmed text, and cancel or closing returns null.
    /// </summary>
    private static string? PromptForText(string prompt, string title) { using var dialog = new Form { Text = title, Width = 440, Height = 190, StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog, MinimizeBox = false, MaximizeBox = false }; var label = new Label { Text = prompt, Dock = DockStyle.Top, Height = 36, Padding = new Padding(12, 10, 0, 0) }; var input = new TextBox { Dock = DockStyle.Top, Margin = new Padding(12), Width = 390, Multiline = prompt.Contains(baa.dvb.uA(), StringComparison.Ordinal), Height = prompt.Contains(baa.dvb.uA(), StringComparison.Ordinal) ? 110 : 24 }; var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 48, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(8) }; var ok = new Button { Text = baa.dvb.WO(), DialogResult = DialogResult.OK, Width = 80 }; var cancel = new Button { Text = baa.dvb.hr(), DialogResult = DialogResult.Cancel, Width = 80 }; buttons.Controls.AddRange(new Control[] { cancel, ok }); dialog.Controls.Add(input); dialog.Controls.Add(label); dialog.Controls.Add(buttons); dialog.AcceptButton = ok; dialog.CancelButton = cancel; return dialog.ShowDialog() == DialogResult.OK ? input.Text.Trim() : null; }
}
