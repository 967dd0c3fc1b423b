namespace IntegratedManagement.Client;

/// <summary>
/// The frame a filter input sits in on the list pages: a one-pixel line around the input, at the
/// common input height, as wide as the input.
/// </summary>
internal sealed class FilterFieldFrame : Panel
{
    public static readonly Color LineColor = Color.FromArgb(213, 218, 227);

    public FilterFieldFrame(Control input)
    {
        BackColor = Color.White;
        Padding = new Padding(1);
        Size = new Size(input.Width + 2, InputFieldHeight.Pixels(input));
        if (input is TextBox text) { text.BorderStyle = BorderStyle.None; text.AutoSize = false; }
        input.Dock = DockStyle.Fill;
        input.Margin = Padding.Empty;
        Controls.Add(input);
        // The frame follows the input's visibility, so hiding the input hides its frame.
        input.VisibleChanged += (_, _) => { if (!input.Visible && input.Parent == this) Visible = false; };
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        using var pen = new Pen(LineColor);
        e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
    }
}

/// <summary>The colour of hint and placeholder text in the filter inputs.</summary>
internal static class InputFieldText
{
    public static readonly Color HintColor = Color.FromArgb(148, 160, 178);
}

/// <summary>Short notices and the wheel hand-over of the list pages.</summary>
internal static class Notify
{
    public static void Error(string message) => MessageBox.Show(message, string.Empty, MessageBoxButtons.OK, MessageBoxIcon.Error);

    /// <summary>
    /// Scrolls the viewport by a wheel turn that reached a child which does not scroll itself.
    /// AutoScrollPosition reads back negative offsets and is set with positive ones.
    /// </summary>
    public static void ForwardWheel(ScrollableControl viewport, MouseEventArgs e)
    {
        var maximum = Math.Max(0, viewport.DisplayRectangle.Height - viewport.ClientSize.Height);
        viewport.AutoScrollPosition = new Point(-viewport.AutoScrollPosition.X, Math.Clamp(-viewport.AutoScrollPosition.Y - e.Delta, 0, maximum));
        if (e is HandledMouseEventArgs handled) handled.Handled = true;
    }
}

/// <summary>A refusal the server or a page gives for a business rule; the page shows its message and stays.</summary>
internal sealed class BusinessException(string message) : Exception(message);

/// <summary>Grid painting shared by the list pages.</summary>
internal static class ListGrid
{
    /// <summary>Paints the cell as usual, then a line at its right edge in the grid colour.</summary>
    public static void PaintReferenceColumnLines(object? sender, DataGridViewCellPaintingEventArgs e)
    {
        if (sender is not DataGridView grid || e.Handled) return;
        e.Paint(e.ClipBounds, DataGridViewPaintParts.All);
        using var pen = new Pen(grid.GridColor);
        e.Graphics.DrawLine(pen, e.CellBounds.Right - 1, e.CellBounds.Top, e.CellBounds.Right - 1, e.CellBounds.Bottom - 1);
        e.Handled = true;
    }
}
