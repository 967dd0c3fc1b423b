/*
 * Runs the ticket-type admin dialog and some page layout helpers. Add, edit and delete go through
 * `_api` and then reload the grid from the server. Presets and checkbox rules set up the
 * completion-field controls, and `SaveTypeAsync` turns those controls into the saved input. Other
 * helpers handle layout, resizing, card painting and list filtering.
 */
using System.Drawing.Drawing2D;

namespace IntegratedManagement.Client;

internal sealed partial class TicketManagementPage : UserControl
{
    private void WireCategoryTab(Button category, FlowLayoutPanel side)
    {
        // The path is inset one pixel and its radius is half the height, so the tab border is
        // drawn as a pill shape.
        category.Paint += (_,e)=>{ e.Graphics.SmoothingMode = SmoothingMode.AntiAlias; using var p = CustomerRoundedPanel.RoundedPath(new Rectangle(1,1,category.Width-3,category.Height-3),(category.Height-2)/2); using var pen=new Pen(Color.FromArgb(47,115,246),1.5f); e.Graphics.DrawPath(pen,p); };
        category.Click += async (_,_)=>{ await SelectCategoryTabAsync(); };
        // Card widths follow the side panel minus 28 pixels, with a floor of 180. For example, a
        // width of 300 gives 272 and a width of 150 gives 180.
        Resize += (_,_)=>{ foreach(Control card in side.Controls) card.Width = Math.Max(180, side.ClientSize.Width - 28); };
    }

    private async Task AddTypeAsync(DataGridView grid, IReadOnlyList<FinanceSubjectOption> subjects, List<ManagedRole> roles, Form dialog)
    {
        // Passing null asks `EditTypeAsync` for a new type, and the grid reloads only when it
        // reports a save.
        if (await EditTypeAsync(null, subjects, roles, dialog)) await LoadTypesAsync(grid);
    }

    private async Task EditSelectedTypeAsync(DataGridView grid, IReadOnlyList<FinanceSubjectOption> subjects, List<ManagedRole> roles, Form dialog)
    {
        if (grid.CurrentRow?.DataBoundItem is TicketTypeAdminRow row && await EditTypeAsync(row, subjects, roles, dialog)) await LoadTypesAsync(grid);
    }

    private async Task DeleteSelectedTypeAsync(DataGridView grid, Form dialog)
    {
        // Nothing happens when no row is bound or the user doesn't confirm with Yes.
        if (grid.CurrentRow?.DataBoundItem is not TicketTypeAdminRow row || MessageBox.Show(dialog, baa.dvb.BhF() + row.Name + baa.dvb.atT(), baa.dvb.arL(), MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
        await _api.DeleteTicketTypeAsync(row.Id);
        await LoadTypesAsync(grid);
    }

    private async Task LoadTypesAsync(DataGridView grid)
    {
        var page = await _api.GetTicketTypeAdminListAsync(null, 1, 200);
        // Clearing the source first makes the grid rebind to the newly fetched list of up to 200
        // rows.
        grid.DataSource = null;
        grid.DataSource = page.List;
    }

    private static void ApplyTypePreset(TextBox name, List<(string Key, string Label, CheckBox Enabled, CheckBox Required, TextBox? Options)> selectedFields)
    {
        // Markers are tested in order and the first match wins. A name with none of them gets the
        // last preset, which the checks below never pair with a key, so every field is cleared.
        var selectedPreset = name.Text.Contains(baa.dvb.Fx()) ? baa.dvb.es() : name.Text.Contains(baa.dvb.FY()) ? baa.dvb.eT() : name.Text.Contains(baa.dvb.Fy()) || name.Text.Contains(baa.dvb.FZ()) ? baa.dvb.agx() : baa.dvb.fH();
        foreach (var (Key, Label, Enabled, Required, Options) in selectedFields) {
            var presetManaged = selectedPreset == baa.dvb.es() && (Key == baa.dvb.FB() || Key == baa.dvb.Fe() || Key == baa.dvb.FI())
                || selectedPreset == baa.dvb.eT() && (Key == baa.dvb.Fa() || Key == baa.dvb.FE() || Key == baa.dvb.Fh())
                || selectedPreset == baa.dvb.agx() && (Key == baa.dvb.FA() || Key == baa.dvb.Fd() || Key == baa.dvb.FH());
            Enabled.Checked = presetManaged;
            // Each preset enables three keys. The third key of each group stays optional.
            Required.Checked = presetManaged && !(Key == baa.dvb.FI() || Key == baa.dvb.Fh() || Key == baa.dvb.FH());
        }
    }

    private async Task<bool> SaveTypeAsync(TicketTypeAdminRow? current, TextBox name, ComboBox subject, ComboBox role, NumericUpDown days, NumericUpDown cost, List<(string Key, string Label, CheckBox Enabled, CheckBox Required, TextBox? Options)> selectedFields, Form dialog)
    {
        // The pattern matches also bind the chosen subject `o` and role `r` for the save.
        if (string.IsNullOrWhiteSpace(name.Text) || subject.SelectedItem is not FinanceSubjectOption o || role.SelectedItem is not ManagedRole r)
        {
            MessageBox.Show(dialog, baa.dvb.Bhf(), baa.dvb.wq());
            return false;
        }
        var saved = false;
        try
        {
            // Only enabled fields are sent. Option text is split on the listed separators,
            // trimmed, and emptied of blanks, so "A、 B,,C" becomes A, B and C. A field with no
            // option box sends an empty list.
            var fields = selectedFields.Where(x => x.Enabled.Checked).Select(x => new TicketCompletionField(x.Key, x.Label, x.Required.Checked) { Options = x.Options is null ? new List<string>() : x.Options.Text.Split(new[] { '、', ',', '，', ';', '；', '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim()).Where(x => x.Length > 0).ToList() }).ToList();
            // An Id of 0 marks a new type.
            await _api.SaveTicketTypeAsync(new TicketTypeAdminInput(current?.Id ?? 0, name.Text.Trim(), o.Id, r.Id, (int)days.Value, (int)days.Value, cost.Value) { CompletionFields = fields });
            saved = true;
            // The dialog closes only after a successful save. On an exception it stays open and
            // the method returns false.
            dialog.DialogResult = DialogResult.OK;
            dialog.Close();
        }
        catch (Exception ex) { MainForm.Message(baa.dvb.BhG(), ex.Message); }
        return saved;
    }

    /// <summary>
    /// Only the key is compared, so a changed label still matches.
    /// </summary>
    private static bool MatchesOption(TicketCompletionField field, (string Key, string Label) option) => field.Key == option.Key;

    private static void UpdateRequiredState(CheckBox enabled, CheckBox required, bool optionalNumber)
    {
        // Optional number fields can never be required.
        required.Enabled = enabled.Checked && !optionalNumber;
        if (!enabled.Checked || optionalNumber) required.Checked = false;
    }

    private static void UpdateChoicesState(CheckBox enabled, TextBox choices) => choices.Enabled = enabled.Checked;

    private static void BindSplitLayout(SplitContainer split, int collapseBelow, double leftRatio)
    {
        void UpdateSplit()
        {
            var width = split.ClientSize.Width - split.SplitterWidth;
            if (width <= 0) return;
            // Zeroed minimum sizes let any clamped distance between 0 and the width be accepted.
            split.Panel1MinSize = 0; split.Panel2MinSize = 0;
            split.Panel2Collapsed = width < collapseBelow;
            // For example, a width of 1000 with a ratio of 0.3 gives a distance of 300.
            var distance = (int)Math.Round(width * leftRatio);
            split.SplitterDistance = Math.Clamp(distance, 0, width);
        }
        // `ParentChanged` also triggers a layout, so the split is sized when it is first attached.
        split.Resize += (_, _) => UpdateSplit(); split.ParentChanged += (_, _) => UpdateSplit();
    }

    private static IEnumerable<CategoryTableValues> CategoryValues(IEnumerable<CategoryTableRow> rows, string category, int mode) =>
        rows.Where(x => x.Category == category).Select(x => x.ToValues(mode));

    private bool IsSelectedType(int index, long? selectedType)
    {
        // An entry that isn't a `TypeOption` matches only when no type is selected.
        if (_ticketTypeFilter.Items[index] is not TypeOption option) return !selectedType.HasValue;
        // Null matches only null. An option of null and a selection of 0 share the default 0 but
        // differ in `HasValue`, so they don't match.
        return option.Value.GetValueOrDefault() == selectedType.GetValueOrDefault() && option.Value.HasValue == selectedType.HasValue;
    }

    private static bool IsOpenTicketHandledBy(TicketListItem item, string displayName) =>
        (item.Status == baa.dvb.dI() || item.Status == baa.dvb.aFI()) && item.HandlerNames.Contains(displayName, StringComparison.OrdinalIgnoreCase);

    private static bool IsSoldBy(TicketListItem item, string displayName) =>
        item.SalesName.Contains(displayName, StringComparison.OrdinalIgnoreCase);

    private static void PaintCardBorder(Panel card, PaintEventArgs e)
    {
        using var pen = new Pen(Color.FromArgb(226, 233, 244));
        // Subtracting one keeps the one-pixel border inside the card.
        e.Graphics.DrawRectangle(pen, 0, 0, card.Width - 1, card.Height - 1);
    }

    private async Task OpenTicketCardAsync(TicketListItem item)
    {
        await OpenTicketAsync(item.Id, null);
    }
}
