/*
 * Shows a button that opens a drop-down checklist of class numbers 1 to 45 and reports the checked
 * numbers as a sorted list. Checking an item updates the button caption and then raises
 * SelectedClassesChanged. Clicking the button opens the list below the control, or closes it if it
 * is already open.
 */
using System.Linq;

namespace IntegratedManagement.Client;

internal sealed class TrademarkClassPicker : UserControl
{
    private readonly Button _button;
    private readonly CheckedListBox _list;
    private readonly ToolStripDropDown _dropDown;
    private readonly ToolStripControlHost _host;

    /// <summary>
    /// Checked items are sorted ascending, so checking 9 and then 3 yields [3, 9].
    /// </summary>
    public IReadOnlyList<int> SelectedClasses => _list.CheckedItems.Cast<int>().OrderBy(number => number).ToArray();
    public event EventHandler? SelectedClassesChanged;

    public TrademarkClassPicker()
    {
        _button = new Button { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft };
        _list = new CheckedListBox { CheckOnClick = true, BorderStyle = BorderStyle.None, IntegralHeight = false, FormattingEnabled = true };
        _dropDown = new ToolStripDropDown { AutoClose = true, Padding = Padding.Empty };
        Height = 30;
        _list.Items.AddRange(Enumerable.Range(1, 45).Cast<object>().ToArray());
        _list.Format += (_, e) =>
        {
            if (e.ListItem is int classNumber)
            {
                e.Value = $"{classNumber} 国際分類";
            }
        };
        // ItemCheck fires before the check state changes, so BeginInvoke defers the update until
        // CheckedItems includes the new state; without it the caption and event would lag one
        // click behind.
        _list.ItemCheck += (_, _) => BeginInvoke(new Action(() => { UpdateText(); SelectedClassesChanged?.Invoke(this, EventArgs.Empty); }));
        _host = new ToolStripControlHost(_list) { AutoSize = false, Margin = Padding.Empty, Padding = Padding.Empty };
        _dropDown.Items.Add(_host);
        _button.Click += (_, _) =>
        {
            if (_dropDown.Visible)
            {
                _dropDown.Close();
                return;
            }
            // The width is clamped to 180–300 pixels: a 120-pixel control gets 180 and a 400-pixel
            // control gets 300.
            var width = Math.Max(180, Math.Min(Width, 300));
            _list.Size = new Size(width, 260);
            _host.Size = _list.Size;
            _dropDown.Show(this, new Point(0, Height));
        };
        Controls.Add(_button);
        UpdateText();
    }

    private void UpdateText()
    {
        var selected = SelectedClasses;
        // An empty selection shows a prompt; otherwise the count and the joined numbers are shown,
        // so 3 and 9 give "2件: 3、9".
        _button.Text = selected.Count == 0 ? "クラスを選択" : $"{selected.Count}件: {string.Join("、", selected)}";
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) { _dropDown.Dispose(); _button.Dispose(); }
        base.Dispose(disposing);
    }
}
