/*
 * Serves as a base user control for catalog pages. It routes every async action through RunAsync,
 * which shows failures in an error dialog unless the control has been disposed. It also builds
 * grids, text inputs and option combos, and adds per-row link columns whose clicks pass the bound
 * row object to a handler. RemoveAsync asks for confirmation, deletes by path and then refreshes.
 * Link column visibility depends on access to ModulePath, which subclasses may override.
 */
using IntegratedManagement.Client.Api;

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace IntegratedManagement.Client;

internal abstract class SystemCatalogPage : UserControl
{
    private readonly ClientApi _api;
    protected SystemCatalogPage(ClientApi api) => _api = api;
    protected ClientApi Api => _api;
    protected virtual string ModulePath => ApiModulePaths.System;

    protected async Task RunAsync(Func<Task> action)
    {
        try
        {
            await action();
        }
        catch (Exception ex)
        {
            // Once the control is disposed, a failure is swallowed silently, so a page closed
            // mid-request shows no dialog.
            if (!IsDisposed) MainForm.ShowError("操作失败", ex.Message);
        }
    }

    protected Button Command(string label, Func<Task> action, bool primary = false, int width = 105) => SystemWorkspaceUi.Command(label, () => RunAsync(action), primary, width);

    protected async Task RemoveAsync(string path, string name, Func<Task> refresh)
    {
        if (MessageBox.Show(this, "确认从系统对象目录移除“" + name + "”？", "确认", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
        // The refresh runs only if the delete succeeds, and a failure in either step reaches the
        // same error dialog.
        await RunAsync(async () => { await Api.DeleteSystemWorkspaceAsync(path); await refresh(); });
    }

    protected static DataGridView MakeGrid(params (string title, string field, int width)[] fields)
    {
        var grid = new DataGridView();
        SystemWorkspaceUi.Grid(grid, 39);
        // The minimum width is half the width clamped to 48–125; for example, width 300 gives 125
        // and width 80 gives 48.
        foreach (var field in fields) ReferenceUi.Column(grid, field.title, field.field, field.width, Math.Clamp(field.width / 2, 48, 125));
        ReferenceUi.Empty(grid);
        return grid;
    }

    protected void RowAction<T>(DataGridView grid, string title, Func<T, Task> action, bool destructive = false)
        where T : class
    {
        // Access is checked once, here, so the column stays hidden or shown for the life of the
        // grid.
        var column = new DataGridViewLinkColumn
        {
            Visible = _api.HasAccess(ModulePath), HeaderText = string.Empty,
            AutoSizeMode = DataGridViewAutoSizeColumnMode.None, Width = 58
        };
        grid.Columns.Add(column);
        // Mono's link column reaches for its grid when these are set, so they follow the Add.
        column.Text = title; column.UseColumnTextForLinkValue = true; column.ActiveLinkColor = ReferenceUi.Blue;
        column.LinkColor = column.VisitedLinkColor = destructive ? Color.IndianRed : ReferenceUi.Blue;
        column.TrackVisitedState = false; column.LinkBehavior = LinkBehavior.HoverUnderline;
        grid.CellContentClick += async (_, e) =>
        {
            // Header clicks (row -1), other columns and rows whose bound item is not a T are
            // ignored.
            if (e.RowIndex >= 0 && e.ColumnIndex == column.Index && grid.Rows[e.RowIndex].DataBoundItem is T row) await RunAsync(() => action(row));
        };
    }
    protected static TextBox Input(string? value = null, int max = 255, bool multiline = false, bool password = false) => new()
    {
        Text = value ?? string.Empty, MaxLength = max, Multiline = multiline, Height = multiline ? 120 : 26,
        UseSystemPasswordChar = password, ScrollBars = multiline ? ScrollBars.Vertical : ScrollBars.None
    };
    protected static ComboBox Options(IEnumerable<SystemWorkspace.WorkspaceOption> options, long? selected, string blank)
    {
        var box = ReferenceUi.Combo(width: 104);
        // The id 0 entry means no selection; Selection turns it, and any other non-positive id,
        // back into null.
        box.Items.Add(new SystemWorkspace.WorkspaceOption(0, blank));
        box.Items.AddRange(options.Cast<object>().ToArray());
        // When selected is null or matches no option, the blank entry is chosen.
        box.SelectedItem = box.Items.OfType<SystemWorkspace.WorkspaceOption>().FirstOrDefault(x => x.Id == selected) ?? box.Items[0];
        return box;
    }
    protected static long? Selection(ComboBox box) => box.SelectedItem is SystemWorkspace.WorkspaceOption option && option.Id > 0 ? option.Id : null;
}
