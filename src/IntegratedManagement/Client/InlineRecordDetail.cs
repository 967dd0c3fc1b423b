namespace IntegratedManagement.Client;

/// <summary>
/// Shows a record in place of a page's content: Mount swaps the page's controls for a detail
/// panel and returns the callback that swaps them back; Show builds a read-only detail of a
/// record's fields, with a back button and the page's own action buttons, and mounts it.
/// </summary>
internal static class InlineRecordDetail
{
    public static void Show(Control host, string title, (string Label, string Value)[] fields, params Control[] actions)
    {
        var detail = new Panel { BackColor = ReferenceUi.Background };
        var header = new Panel { Dock = DockStyle.Top, Height = 64, BackColor = Color.White };
        var back = ReferenceUi.Button("◀", false, 44);
        back.Location = new Point(16, 15);
        var heading = ReferenceUi.Text(title, 15, true);
        heading.Location = new Point(76, 20);
        header.Controls.AddRange([heading, back]);
        var footer = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            Height = 58,
            FlowDirection = FlowDirection.RightToLeft,
            Padding = new Padding(16, 12, 16, 8),
            BackColor = Color.White,
            Visible = actions.Length > 0
        };
        // Right to left, so the first action ends up rightmost.
        footer.Controls.AddRange(actions);
        var content = new Panel { Dock = DockStyle.Fill, AutoScroll = true, Padding = new Padding(20) };
        var grid = ReferenceUi.InfoGrid(fields);
        var card = ReferenceUi.Card(grid.Height + 40);
        card.Controls.Add(grid);
        content.Controls.Add(card);
        // Docking runs from the last-added control back: header and footer take their edges
        // before the content fills the rest.
        detail.Controls.AddRange([content, footer, header]);
        var close = Mount(host, detail);
        back.Click += (_, _) => close();
    }

    /// <summary>
    /// The page's controls are taken out, not hidden, so each keeps its own visibility and they
    /// come back in their order. Closing disposes the detail; a second call does nothing.
    /// </summary>
    public static Action Mount(Control host, Control detail)
    {
        var page = host.Controls.Cast<Control>().ToArray();
        host.SuspendLayout();
        host.Controls.Clear();
        detail.Dock = DockStyle.Fill;
        host.Controls.Add(detail);
        host.ResumeLayout();
        return () =>
        {
            if (detail.IsDisposed || host.IsDisposed) return;
            host.SuspendLayout();
            host.Controls.Remove(detail);
            host.Controls.AddRange(page.Where(control => !control.IsDisposed).ToArray());
            host.ResumeLayout();
            detail.Dispose();
        };
    }
}
