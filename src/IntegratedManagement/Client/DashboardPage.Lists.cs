using System.Drawing.Drawing2D;

namespace IntegratedManagement.Client;

internal sealed partial class DashboardPage : UserControl
{
    private void DrawAnnouncementItem(object? sender, DrawItemEventArgs e)
    {
        e.DrawBackground();
        // Index is -1 when the list has no item to draw, such as focus painting on an empty list.
        if (e.Index < 0) return;
        // Any index past the end of _announcements draws centred placeholder text instead of an
        // entry, so an extra list item can stand for an empty state.
        if (e.Index >= _announcements.Count) { TextRenderer.DrawText(e.Graphics, "暂无公告", new Font("Microsoft YaHei UI", 9), e.Bounds, Color.FromArgb(124, 140, 166), TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter); return; }
        var item = _announcements[e.Index];
        using var titleFont = new Font("Microsoft YaHei UI", 10, FontStyle.Bold);
        using var creatorFont = new Font("Microsoft YaHei UI", 8); using var bodyFont = new Font("Microsoft YaHei UI", 8);
        // Rows are laid out top to bottom: title at +12, creator line at +44, body at +75 with up
        // to 95px of word-wrapped text. For a 300px-wide row, text gets 284px.
        TextRenderer.DrawText(e.Graphics, item.Title, titleFont, new Rectangle(e.Bounds.X + 8, e.Bounds.Y + 12, e.Bounds.Width - 16, 28), Color.FromArgb(38, 49, 71), TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
        TextRenderer.DrawText(e.Graphics, item.CreatedAt + " 创建人：" + item.CreatedBy, creatorFont, new Rectangle(e.Bounds.X + 8, e.Bounds.Y + 44, e.Bounds.Width - 16, 22), Color.FromArgb(119, 137, 164), TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
        TextRenderer.DrawText(e.Graphics, item.Content, bodyFont, new Rectangle(e.Bounds.X + 8, e.Bounds.Y + 75, e.Bounds.Width - 18, 95), Color.FromArgb(81, 99, 127), TextFormatFlags.EndEllipsis | TextFormatFlags.WordBreak);
        // The dot is centred horizontally, 18px above the row's bottom edge.
        using var dot = new SolidBrush(Color.FromArgb(57, 130, 247)); e.Graphics.FillEllipse(dot, e.Bounds.X + e.Bounds.Width / 2 - 4, e.Bounds.Bottom - 18, 8, 8);
    }

    private static void DrawActivityItem(object? sender, DrawItemEventArgs e)
    {
        e.DrawBackground();
        // Rows that are not DashboardItem entries are left with only their background drawn.
        if (e.Index < 0 || sender is not ListBox list || list.Items[e.Index] is not DashboardItem item) return;
        using var titleFont = new Font("Microsoft YaHei UI", 8, FontStyle.Bold);
        using var bodyFont = new Font("Microsoft YaHei UI", 8);
        // Read items get a checkmark prefix and the muted colour.
        var title = item.IsRead ? UiLabels.ReadCheckmark + item.Title : item.Title;
        var titleColor = item.IsRead ? ReferenceUi.Muted : Color.FromArgb(47, 63, 88);
        TextRenderer.DrawText(e.Graphics, title, titleFont, new Rectangle(e.Bounds.X + 8, e.Bounds.Y + 3, e.Bounds.Width - 16, 18), titleColor, TextFormatFlags.EndEllipsis);
        TextRenderer.DrawText(e.Graphics, item.Description + UiLabels.Middot + item.Time, bodyFont, new Rectangle(e.Bounds.X + 8, e.Bounds.Y + 21, e.Bounds.Width - 16, 17), Color.FromArgb(122, 139, 164), TextFormatFlags.EndEllipsis);
    }

    private async Task MarkDashboardItemReadAsync(DashboardItem item)
    {
        // Already-read items make no API call, so repeated clicks send nothing.
        if (item.IsRead) return;
        try
        {
            await _api.MarkDashboardItemReadAsync(item.Type, item.Id, item.Route).ConfigureAwait(true);
            // IsRead changes only after the API call completes without throwing.
            item.IsRead = true;
            // The list is repainted so the read styling from DrawActivityItem appears. If this
            // runs off the control's thread, the repaint is marshalled with BeginInvoke.
            if (_activityList.InvokeRequired)
                _activityList.BeginInvoke(new Action(_activityList.Invalidate));
            else
                _activityList.Invalidate();
        }
        catch { }
    }
    private static void DrawTodoItem(object? sender, DrawItemEventArgs e)
    {
        e.DrawBackground();
        if (e.Index < 0 || sender is not ListBox list || list.Items[e.Index] is not DashboardItem item) return;
        using var titleFont = new Font("Microsoft YaHei UI", 8, FontStyle.Bold);
        using var bodyFont = new Font("Microsoft YaHei UI", 8);
        // The dot colour cycles through four colours by row index. Index 5 gives 5 % 4 = 1, the
        // second colour.
        using var dot = new SolidBrush(new[] { Color.FromArgb(243, 122, 122), Color.FromArgb(244, 161, 104), Color.FromArgb(90, 145, 245), Color.FromArgb(64, 185, 155) }[e.Index % 4]);
        e.Graphics.FillEllipse(dot, e.Bounds.X + 8, e.Bounds.Y + 13, 9, 9);
        TextRenderer.DrawText(e.Graphics, item.Title, titleFont, new Rectangle(e.Bounds.X + 26, e.Bounds.Y + 3, e.Bounds.Width - 36, 18), Color.FromArgb(47, 63, 88), TextFormatFlags.EndEllipsis);
        TextRenderer.DrawText(e.Graphics, item.Description + UiLabels.Middot + item.Owner + UiLabels.Middot + item.Time, bodyFont, new Rectangle(e.Bounds.X + 26, e.Bounds.Y + 21, e.Bounds.Width - 36, 17), Color.FromArgb(122, 139, 164), TextFormatFlags.EndEllipsis);
    }

    private static void DrawShortcutItem(object? sender, DrawItemEventArgs e)
    {
        e.DrawBackground();
        if (e.Index < 0 || sender is not ListBox) return;
        using var font = new Font("Microsoft YaHei UI", 8);
        // A null string conversion falls back to empty text.
        TextRenderer.DrawText(e.Graphics, Convert.ToString(((ListBox)sender!).Items[e.Index]) ?? string.Empty, font, new Rectangle(e.Bounds.X + 8, e.Bounds.Y + 2, e.Bounds.Width - 16, e.Bounds.Height - 4), Color.FromArgb(68, 86, 115), TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
    }

    private static Control CreatePanel(string title, ListBox list, Point location, Size size)
    {
        // The transparent background and Paint handler let DrawCard draw the card behind the title
        // and list.
        var panel = new Panel { Location = location, Size = size, BackColor = Color.Transparent, Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
        panel.Paint += (_, e) => DrawCard(panel, e.Graphics, Color.White);
        panel.Controls.Add(new Label { Text = title, Location = new Point(18, 16), AutoSize = true, Font = new Font("Microsoft YaHei UI", 11, FontStyle.Bold), ForeColor = Color.FromArgb(55, 66, 85) });
        // The list fills the card below the title, with 12px side margins, a 48px top and an 8px
        // bottom. A 300x200 panel gives a 276x144 list.
        list.Location = new Point(12, 48); list.Size = new Size(size.Width - 24, size.Height - 56); list.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
        list.BorderStyle = BorderStyle.None; panel.Controls.Add(list);
        return panel;
    }

    private async void TodoListMouseDown(object? sender, MouseEventArgs e)
    {
        if (e.Button != MouseButtons.Left) return;
        // IndexFromPoint returns a negative value when the click is not over an item.
        var index = _todoList.IndexFromPoint(e.Location);
        if (index < 0) return;
        await ProcessTodoItemAsync((DashboardItem)_todoList.Items[index]).ConfigureAwait(true);
    }

    private async void TodoListKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.KeyCode != Keys.Enter || _todoList.SelectedItem is not DashboardItem item) return;
        // Suppressing the key press keeps Enter from being processed further by the list.
        e.SuppressKeyPress = true;
        await ProcessTodoItemAsync(item).ConfigureAwait(true);
    }

    private async void ActivityListMouseDown(object? sender, MouseEventArgs e)
    {
        // The index is computed before the button check. Both must pass before the item is marked
        // read.
        var index = _activityList.IndexFromPoint(e.Location);
        if (e.Button != MouseButtons.Left || index < 0) return;
        await MarkDashboardItemReadAsync((DashboardItem)_activityList.Items[index]).ConfigureAwait(true);
    }

    private async void ActivityListKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.KeyCode != Keys.Enter || _activityList.SelectedItem is not DashboardItem item) return;
        e.SuppressKeyPress = true;
        await MarkDashboardItemReadAsync(item).ConfigureAwait(true);
    }
}
