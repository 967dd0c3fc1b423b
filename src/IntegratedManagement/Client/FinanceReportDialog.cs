using System.Linq;
using System.Windows.Forms;

namespace IntegratedManagement.Client;

/// <summary>
/// Prints a report page's grid: its visible columns, with the texts the grid shows, under the
/// report's title, through the finance reports' print preview.
/// </summary>
internal static class FinanceReportDialog
{
    internal static void Print(string title, DataGridView grid)
    {
        var columns = grid.Columns.Cast<DataGridViewColumn>().Where(column => column.Visible).OrderBy(column => column.DisplayIndex).ToArray();
        var rows = grid.Rows.Cast<DataGridViewRow>().Where(row => !row.IsNewRow)
            .Select(row => columns.Select(column => row.Cells[column.Index].FormattedValue?.ToString() ?? string.Empty).ToArray()).ToArray();
        FinanceReportView.PrintPreview(grid.FindForm(), title, string.Empty, [new(string.Empty, columns.Select(column => column.HeaderText).ToArray(), rows)]);
    }
}
