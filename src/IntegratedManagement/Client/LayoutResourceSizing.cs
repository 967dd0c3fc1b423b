using System.Windows.Forms;

/// <summary>
/// Sizes the content of a scrolling list page: the panel docked at the top of the viewport grows to
/// hold its stacked sections and the rows of its grid, and is never shorter than the viewport.
/// </summary>
internal static class LayoutResourceSizing
{
    public static void FitStyle(ScrollableControl viewport)
    {
        foreach (Control body in viewport.Controls)
        {
            if (body.Dock != DockStyle.Top) continue;
            body.Height = Math.Max(viewport.ClientSize.Height, Needed(body));
        }
    }

    /// <summary>
    /// The height a control needs: a grid its header and visible rows; a panel its top and bottom
    /// sections stacked plus the tallest of its filling and side sections; anything else its own
    /// height.
    /// </summary>
    private static int Needed(Control control)
    {
        if (control is DataGridView grid)
            return grid.ColumnHeadersHeight + grid.Rows.Cast<DataGridViewRow>().Where(row => row.Visible).Sum(row => row.Height) + 2;
        var children = control.Controls.Cast<Control>().Where(child => child.Visible).ToList();
        if (children.Count == 0 || control is FlowLayoutPanel or TableLayoutPanel or UserControl)
            return control.Height;
        var stacked = children.Where(child => child.Dock is DockStyle.Top or DockStyle.Bottom).Sum(child => child.Height);
        var fill = children.Where(child => child.Dock is DockStyle.Fill or DockStyle.Left or DockStyle.Right)
            .Select(child => child is FlowLayoutPanel or TableLayoutPanel ? child.PreferredSize.Height : Needed(child)).DefaultIfEmpty(0).Max();
        return stacked + fill + control.Padding.Vertical;
    }
}
