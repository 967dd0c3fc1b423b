using System.Drawing;
using System.Windows.Forms;

namespace IntegratedManagement.Client
{
    /// <summary>
    /// The short names the sales summary calls the report view's parts by; each hands on to the
    /// part of the same purpose.
    /// </summary>
    internal static partial class FinanceReportView
    {
        internal static TableLayoutPanel A() => CreateStack();

        internal static void A(TableLayoutPanel stack, Control control, int spacing) => AddRow(stack, control, spacing);

        internal static Panel A(TableLayoutPanel stack) => WrapPage(stack);

        internal static Control A(string titleText, string subtitleText, params Control[] actions) => PageHeader(titleText, subtitleText, actions);

        internal static CustomerRoundedPanel A(string titleText, string subtitleText, out TableLayoutPanel body, Label tag) => Section(titleText, subtitleText, out body, tag);

        internal static TableLayoutPanel A(int columns, int rowHeight, int rows) => MetricGrid(columns, rowHeight, rows);

        internal static void A(TableLayoutPanel grid, int index, string titleText, string valueText, string hintText, Color accent, string icon) => AddMetric(grid, index, titleText, valueText, hintText, accent, icon);

        internal static void A(DataGridView grid) => StyleGrid(grid);

        internal static void a(DataGridView grid) => FitGridHeight(grid);
    }
}
