/*
 * Builds and wires the ticket page's list grid and right-hand sidebar, and refreshes the page's
 * data. Grid columns bind to TicketListItem properties by column Name. The cell painting handlers
 * draw the type and status columns as rounded badges and the action column as three text links,
 * and the click handler maps the cursor position back onto those same three slices. The sidebar
 * holds a profile card, a quick-action card and a handling-statistics card; its resize handler
 * finds some children by their position in Controls, so the order they are added in must stay
 * fixed.
 */
using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.Linq;

namespace IntegratedManagement.Client;

internal sealed partial class TicketManagementPage : UserControl
{
    private void UpdateGroupTabs(TicketListResult result)
    {
        // The counts array has exactly four entries written by index, so the tabs are updated only
        // when there are exactly four of them; N0 adds group separators for the current culture,
        // e.g. 1234 shows as "1,234" under en-US.
        if (_groupTabs.Count != 4) return;
        var counts = new[]
        {
            $"{"待办工单"} {result.AllCount:N0}",
            $"{"待处理"} {result.PendingCount:N0}",
            $"{"处理中"} {result.InProgressCount:N0}",
            $"{"已完结"} {result.CompletedCount:N0}"
        };
        for (var index = 0; index < counts.Length; index++)
            _groupTabs[index].Text = counts[index];
    }

    /// <summary>
    /// Highlights only the tab at index; an index outside the tab range leaves every tab in its
    /// unselected colours.
    /// </summary>
    private void SetGroupSelection(int index)
    {
        for (var current = 0; current < _groupTabs.Count; current++)
        {
            var selected = current == index;
            _groupTabs[current].BackColor = selected ? Color.FromArgb(47, 115, 246) : Color.FromArgb(245, 248, 255);
            _groupTabs[current].ForeColor = selected ? Color.White : Color.FromArgb(94, 115, 153);
            _groupTabs[current].FlatAppearance.BorderColor = selected ? Color.FromArgb(47, 115, 246) : Color.FromArgb(237, 242, 251);
        }
    }

    private void BuildGrid()
    {
        StyleGrid(_grid);
        _grid.ScrollBars = ScrollBars.Horizontal;
        _grid.CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal;
        _grid.ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.None;
        // With auto-generation off, only the seven columns added below appear, whatever properties
        // TicketListItem has.
        _grid.AutoGenerateColumns = false;
        _grid.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
        _grid.ColumnHeadersDefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = nameof(TicketListItem.TicketNo), HeaderText = "工单编号", DataPropertyName = nameof(TicketListItem.TicketNo), MinimumWidth = 150, FillWeight = 150 });
        // Handlers below match on the column Name, not on DataPropertyName, so this column is
        // found as ServiceDate while it shows RequiredStartTime.
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = nameof(TicketListItem.ServiceDate), HeaderText = "服务时间", DataPropertyName = nameof(TicketListItem.RequiredStartTime), MinimumWidth = 130, FillWeight = 130 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = nameof(TicketListItem.SubjectName), HeaderText = "新建工单", DataPropertyName = nameof(TicketListItem.SubjectName), MinimumWidth = 90, FillWeight = 85 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = nameof(TicketListItem.Status), HeaderText = "工单状态", DataPropertyName = nameof(TicketListItem.Status), MinimumWidth = 76, Width = 84 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = nameof(TicketListItem.TypeName), HeaderText = "工单主题", DataPropertyName = nameof(TicketListItem.TypeName), MinimumWidth = 90, FillWeight = 90 });
        // This column is named SubmitterName but shows AssigneeName; CellFormatting finds it
        // through the literal "SubmitterName".
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = nameof(TicketListItem.SubmitterName), HeaderText = "处理人", DataPropertyName = nameof(TicketListItem.AssigneeName), MinimumWidth = 135, Width = 135 });
        // Has no bound property; its content is drawn entirely in CellPainting. The fixed 120
        // width keeps the three link slices the same size for painting and clicking.
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Actions", HeaderText = "操作", MinimumWidth = 120, Width = 120, AutoSizeMode = DataGridViewAutoSizeColumnMode.None, SortMode = DataGridViewColumnSortMode.NotSortable });
        _grid.CellFormatting += (_, e) =>
        {
            // Skips header cells (index -1) and rows whose bound item is not a TicketListItem.
            if (e.RowIndex < 0 || e.ColumnIndex < 0 || e.CellStyle is null || _grid.Rows[e.RowIndex].DataBoundItem is not TicketListItem) return;
            var column = _grid.Columns[e.ColumnIndex].Name;
            if (column == nameof(TicketListItem.TicketNo)) e.CellStyle.Font = _ticketTitleFont;
            if (column is nameof(TicketListItem.ServiceDate) or nameof(TicketListItem.TypeName) or "SubmitterName")
            {
                e.CellStyle.ForeColor = Color.FromArgb(151, 160, 174);
                e.CellStyle.SelectionForeColor = Color.FromArgb(137, 148, 164);
            }
            if (column == nameof(TicketListItem.Status) && e.Value is string name) e.Value = TranslateCode(name);
        };
        _grid.CellPainting += (_, e) =>
        {
            // Only the type, status and Actions columns are custom drawn; other columns return
            // without setting Handled, so the grid paints them normally.
            if (e.RowIndex < 0 || e.ColumnIndex < 0 || _grid.Rows[e.RowIndex].DataBoundItem is not TicketListItem ticket) return;
            if (_grid.Columns[e.ColumnIndex].Name == nameof(TicketListItem.SubjectName))
            {
                var (fore, back) = TicketTypePalette(ticket.SubjectName);
                PaintBadge(e, ticket.SubjectName, fore, back);
                return;
            }
            if (_grid.Columns[e.ColumnIndex].Name == nameof(TicketListItem.Status))
            {
                var (fore, back) = TicketStatusPalette(ticket.Status);
                PaintBadge(e, TranslateCode(ticket.Status), fore, back);
                return;
            }
            if (_grid.Columns[e.ColumnIndex].Name != "Actions") return;

            e.PaintBackground(e.CellBounds, true);
            // Each link gets a third of the cell and the last one takes any remainder, e.g. a
            // 121-pixel cell gives slices of 40, 40 and 41.
            var width = e.CellBounds.Width / 3;
            var actions = new[] { "查看", "编辑", "删除" };
            // Both fonts are created on every paint of an Actions cell and disposed when the
            // handler ends.
            using var editFont = ReferenceUi.Font(9f, true);
            using var deleteFont = ReferenceUi.Font(9f, false);
            for (var index = 0; index < actions.Length; index++)
            {
                var bounds = new Rectangle(e.CellBounds.Left + index * width, e.CellBounds.Top, index == actions.Length - 1 ? e.CellBounds.Width - index * width : width, e.CellBounds.Height);
                // The third link (index 2) is drawn grey and not bold; the first two are blue and
                // bold.
                TextRenderer.DrawText(
                    e.Graphics,
                    actions[index],
                    index == 2 ? deleteFont : editFont,
                    bounds,
                    index == 2 ? Color.FromArgb(151, 160, 174) : Color.FromArgb(47, 115, 206),
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine);
            }
            // Marking the event handled stops the grid from painting its default content over the
            // links.
            e.Handled = true;
        };
        // The clicked slice is found by dividing the cell width the same way CellPainting does.
        _grid.CellClick += async (_, e) =>
        {
            if (e.RowIndex < 0 || e.ColumnIndex < 0 || _grid.Rows[e.RowIndex].DataBoundItem is not TicketListItem ticket || _grid.Columns[e.ColumnIndex].Name != "Actions") return;
            var cell = _grid.GetCellDisplayRectangle(e.ColumnIndex, e.RowIndex, false);
            var third = cell.Width / 3;
            // Takes the current cursor position, converts it to grid coordinates and makes it
            // relative to the cell. For a 120-pixel cell the third is 40: x = 85 falls in the last
            // slice and deletes, x = 50 opens the ticket card, and x below 40 does nothing on a
            // single click.
            var x = _grid.PointToClient(Cursor.Position).X - cell.Left;
            if (x >= third * 2) { _selectedId = ticket.Id; await DeleteTicketAsync(); }
            else if (x >= third) await OpenTicketCardAsync(ticket);
        };
        // A double-click anywhere in the Actions cell opens the ticket card, including the first
        // slice, which does nothing on a single click.
        _grid.CellDoubleClick += async (_, e) =>
        {
            if (e.RowIndex < 0 || e.ColumnIndex < 0 || _grid.Rows[e.RowIndex].DataBoundItem is not TicketListItem ticket || _grid.Columns[e.ColumnIndex].Name != "Actions") return;
            await OpenTicketCardAsync(ticket);
        };
        _cards.Click += Cards_Click;
    }

    /// <summary>
    /// Checks run in order and the first match wins, e.g. a name containing both 设备 and 网络 gets the
    /// 设备 colours; names matching none get grey.
    /// </summary>
    private static (Color Fore, Color Back) TicketTypePalette(string name)
    {
        if (name.Contains("设备", StringComparison.Ordinal)) return (Color.FromArgb(47, 109, 225), Color.FromArgb(232, 240, 255));
        if (name.Contains("软件", StringComparison.Ordinal)) return (Color.FromArgb(121, 82, 194), Color.FromArgb(242, 236, 255));
        if (name.Contains("网络", StringComparison.Ordinal) || name.Contains("后台", StringComparison.Ordinal)) return (Color.FromArgb(10, 133, 126), Color.FromArgb(223, 247, 244));
        if (name.Contains("权限", StringComparison.Ordinal) || name.Contains("账号", StringComparison.Ordinal)) return (Color.FromArgb(183, 111, 24), Color.FromArgb(255, 243, 223));
        return (Color.FromArgb(110, 126, 152), Color.FromArgb(238, 241, 246));
    }

    /// <summary>
    /// Each case accepts either the enum member name or a Chinese label, so a status in either form
    /// gets the same colours; unmatched values fall back to grey.
    /// </summary>
    private static (Color Fore, Color Back) TicketStatusPalette(string status) => status switch
    {
        nameof(TicketStatus.PendingReceipt) or "待接收" => (Color.FromArgb(47, 115, 206), Color.FromArgb(232, 240, 255)),
        nameof(TicketStatus.Accepted) or "已接收" => (Color.FromArgb(225, 139, 22), Color.FromArgb(255, 242, 220)),
        nameof(TicketStatus.Reassigned) or "重新分配" => (Color.FromArgb(47, 115, 206), Color.FromArgb(232, 240, 255)),
        nameof(TicketStatus.Completed) or "已完结" => (Color.FromArgb(16, 157, 104), Color.FromArgb(223, 246, 235)),
        nameof(TicketStatus.Cancelled) or "已取消" => (Color.FromArgb(190, 72, 77), Color.FromArgb(255, 235, 236)),
        _ => (Color.FromArgb(110, 126, 152), Color.FromArgb(238, 241, 246))
    };

    /// <summary>
    /// Paints the cell background, then a filled rounded badge centred in the cell with the text on
    /// it, and marks the event handled.
    /// </summary>
    private static void PaintBadge(DataGridViewCellPaintingEventArgs e, string text, Color fore, Color back)
    {
        e.PaintBackground(e.CellBounds, true);
        using var font = ReferenceUi.Font(8f, true);
        // Badge width is the text width plus 16, capped at the cell width minus 12. For example,
        // an 84-pixel cell with 40-pixel text gives min(72, 56) = 56, placed at x offset (84 − 56)
        // / 2 = 14.
        var width = Math.Min(e.CellBounds.Width - 12, TextRenderer.MeasureText(text, font).Width + 16);
        // A cell 12 pixels wide or less gives no room for a badge, so only the background is
        // painted.
        if (width <= 0) { e.Handled = true; return; }
        // The badge height is fixed at 25 and centred vertically in the cell.
        var bounds = new Rectangle(e.CellBounds.X + (e.CellBounds.Width - width) / 2, e.CellBounds.Y + (e.CellBounds.Height - 25) / 2, width, 25);
        using var path = CustomerRoundedPanel.RoundedPath(bounds, 12);
        using var brush = new SolidBrush(back);
        // Anti-aliasing is turned on before FillPath so the rounded edges are smoothed.
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        e.Graphics.FillPath(brush, path);
        // EndEllipsis cuts off text that is wider than the capped badge.
        TextRenderer.DrawText(e.Graphics, text, font, bounds, fore, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis);
        e.Handled = true;
    }

    private Control BuildSidebar()
    {
        // The panel is kept in the _sidebar field as well as returned to the caller.
        var side = _sidebar = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = false, Padding = new Padding(8), BackColor = Color.FromArgb(242, 247, 255) };

        var profile = WhiteCard();
        profile.Height = 190;
        profile.Controls.Add(new Label { Text = "个人信息", AutoSize = true, Font = new("Microsoft YaHei UI", 10, FontStyle.Bold), Location = new(16, 16) });
        // The avatar shows the first character of RealName, or of Username when RealName is blank.
        var avatar = new Label { Text = (string.IsNullOrWhiteSpace(_user.RealName) ? _user.Username : _user.RealName)[..1], Size = new(54, 54), BackColor = Color.FromArgb(88, 126, 244), ForeColor = Color.White, Font = new("Microsoft YaHei UI", 20, FontStyle.Bold), TextAlign = ContentAlignment.MiddleCenter, Location = new(16, 48) };
        avatar.Paint += DrawAvatarPaint;
        profile.Controls.Add(avatar);
        profile.Controls.Add(new Label { Text = string.IsNullOrWhiteSpace(_user.RealName) ? _user.Username : _user.RealName, AutoSize = true, MaximumSize = new(125, 22), Font = new("Microsoft YaHei UI", 11, FontStyle.Bold), ForeColor = Color.FromArgb(37, 57, 91), Location = new(82, 51) });
        profile.Controls.Add(new Label { Text = _user.PositionName ?? "前台员工", AutoSize = true, ForeColor = Color.FromArgb(112, 128, 152), Location = new(82, 76) });
        profile.Controls.Add(new Label { Text = _user.DepartmentName ?? "客户服务中心", AutoSize = true, ForeColor = Color.FromArgb(112, 128, 152), Location = new(82, 96) });
        // A 1-pixel-high bordered strip that acts as a divider above the two counters; it is
        // Controls[5] of the profile card.
        _sidebarStats.Name = "SidebarStats";
        _sidebarStats.Size = new(190, 1);
        _sidebarStats.BorderStyle = BorderStyle.FixedSingle;
        _sidebarStats.Location = new(16, 118);
        profile.Controls.Add(_sidebarStats);
        // The two counters start at "0". The created counter and its caption (Controls[9]) are
        // moved by the resize handler into the second half of the card.
        _sidebarPending.Text = "0"; _sidebarPending.AutoSize = true; _sidebarPending.Font = new("Microsoft YaHei UI", 13, FontStyle.Bold); _sidebarPending.ForeColor = Color.FromArgb(31, 47, 77); _sidebarPending.Location = new(16, 130);
        profile.Controls.Add(_sidebarPending);
        profile.Controls.Add(new Label { Text = "待办工单", AutoSize = true, Font = new("Microsoft YaHei UI", 8), ForeColor = Color.FromArgb(112, 128, 152), Location = new(16, 155) });
        _sidebarCreated.Text = "0"; _sidebarCreated.AutoSize = true; _sidebarCreated.Font = new("Microsoft YaHei UI", 13, FontStyle.Bold); _sidebarCreated.ForeColor = Color.FromArgb(31, 47, 77); _sidebarCreated.Location = new(112, 130);
        profile.Controls.Add(_sidebarCreated);
        profile.Controls.Add(new Label { Text = "已创建工单", AutoSize = true, Font = new("Microsoft YaHei UI", 8), ForeColor = Color.FromArgb(112, 128, 152), Location = new(112, 155) });
        side.Controls.Add(profile);

        var quick = WhiteCard();
        quick.Height = 102;
        quick.Controls.Add(new Label { Text = "快速操作", AutoSize = true, Font = new("Microsoft YaHei UI", 10, FontStyle.Bold), Location = new(16, 16) });
        var newTicket = CreatePrimaryButton("新建工单"); newTicket.SetBounds(15, 48, 104, 32); newTicket.BackColor = Color.FromArgb(238, 245, 255); newTicket.ForeColor = Color.FromArgb(47, 115, 246); newTicket.Font = new("Microsoft YaHei UI", 9, FontStyle.Bold); newTicket.FlatAppearance.BorderSize = 0;
        // The rounded region is applied now and again on every resize, so it keeps matching the
        // button's current size.
        newTicket.Resize += (_, _) => CustomerRoundedPanel.ApplyRegion(newTicket);
        CustomerRoundedPanel.ApplyRegion(newTicket);
        newTicket.Paint += DrawButtonRadiusPaint;
        newTicket.Click += async (_, _) => await CreateTicketAsync();
        quick.Controls.Add(newTicket);
        side.Controls.Add(quick);

        _handlingCard.Controls.Add(new Label { Text = "工单类型处理统计", AutoSize = true, Location = new(16, 14), Font = ReferenceUi.Font(10, true), ForeColor = ReferenceUi.Ink });
        _handlingCard.Controls.Add(_handlingMonth);
        _handlingRows.ColumnStyles.Add(new(SizeType.Percent, 44));
        _handlingRows.ColumnStyles.Add(new(SizeType.Percent, 28));
        _handlingRows.ColumnStyles.Add(new(SizeType.Percent, 28));
        _handlingCard.Controls.Add(_handlingRows);
        side.Controls.Add(_handlingCard);
        // Fills the statistics rows once at build time with no summary data.
        ApplyHandlingSummary(null, "本月处理中");
        // Lays the cards out again whenever the sidebar changes size. Controls[1] of the quick
        // card and Controls[5] and Controls[9] of the profile card rely on the order the children
        // were added above.
        side.SizeChanged += (_, _) =>
        {
            // Width is never less than 168. For example, a client width of 240 with 8-pixel
            // padding gives 240 − 16 − 4 = 220, and each half is (220 − 12) / 2 = 104.
            var availableWidth = Math.Max(168, side.ClientSize.Width - side.Padding.Horizontal - 4);
            var width = (availableWidth - 12) / 2;
            quick.Size = new(availableWidth, 102);
            profile.Size = new(availableWidth, 190);
            newTicket.Size = new(width, 32);
            quick.Controls[1].Size = new(width, 32);
            profile.Controls[5].Size = new(width, 1);
            _sidebarCreated.Location = new(16 + width + 12, 130);
            profile.Controls[9].Location = new(16 + width + 12, 155);
            _handlingCard.Size = new(availableWidth, _handlingCard.Height);
            _handlingMonth.Location = new(availableWidth - _handlingMonth.Width - 16, 15);
            // Resets every statistics column to an equal share, 33.3% each for the three columns,
            // replacing the 44/28/28 split set at build time.
            foreach (ColumnStyle style in _handlingRows.ColumnStyles) style.Width = 100f / _handlingRows.ColumnStyles.Count;
        };
        return side;
    }

    private async Task RefreshPageAsync()
    {
        this.Cursor = Cursors.WaitCursor;
        try
        {
            // If WebNavigationGate.ShouldKeepCurrentPage accepts the exception, it is only written
            // to debug output and the method returns. Any other exception shows a warning with its
            // message. The finally block restores the cursor in every case.
            await LoadUsersAndTypesAsync();
        }
        catch (Exception ex) when (WebNavigationGate.ShouldKeepCurrentPage(ex))
        {
            Debug.WriteLine(ex);
            return;
        }
        catch (Exception ex)
        {
            MessageBox.Show("刷新失败，请重试。\n" + ex.Message, "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        finally
        {
            this.Cursor = Cursors.Default;
        }
    }
}
