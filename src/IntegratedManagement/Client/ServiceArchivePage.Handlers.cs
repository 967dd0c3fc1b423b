/*
 * Event handlers for the service archive page, held in small scope classes that keep the page, a
 * record id or a stat index for the handler to use. List handlers paint status badges in the grid,
 * open or edit rows, and reset paging before a reload. Layout handlers all funnel into the page's
 * _fitArchiveList delegate, and FitArchiveList sizes the scrollable body so the grid never scrolls
 * on its own. Stat-card, category and record handlers write page fields such as _page, _stat,
 * _categoryId or the detail visibility before loading data again.
 */
using System.Drawing;
using System.Windows.Forms;

namespace IntegratedManagement.Client;

internal sealed partial class ServiceArchivePage : UserControl
{
    private sealed partial class ListScope
    {
        /// <summary>
        /// Header cells (negative row or column index) are skipped. A cell qualifies either by its
        /// column name or by a Tag field definition whose kind and key match, so generated field
        /// columns get badges too.
        /// </summary>
        internal void PaintStatusCell(object sender, System.Windows.Forms.DataGridViewCellPaintingEventArgs e)
        {
            if (e.RowIndex < 0 || e.ColumnIndex < 0)
            {
                return;
            }

            var column = page._grid.Columns[e.ColumnIndex];

            if (column.Name != baa.dvb.Ka())
            {
                if (column.Tag is not ArchiveFieldDefinition field || field.Kind != baa.dvb.hT() || field.Key != baa.dvb.hy())
                {
                    return;
                }
            }

            // A null formatted value falls back to the value from baa.dvb.fH().
            var status = Convert.ToString(e.FormattedValue) ?? baa.dvb.fH();
            // Three known statuses map to green, amber and red, and anything else gets grey.
            var fg = status switch { var s when s == baa.dvb.Iz() => Color.FromArgb(27, 151, 100), var s when s == baa.dvb.Yg() => Color.FromArgb(209, 139, 30), var s when s == baa.dvb.YC() => Color.FromArgb(218, 70, 68), _ => Color.FromArgb(118, 129, 146) };
            var fill = status == baa.dvb.Yg() || status == baa.dvb.YC();
            // For the amber and red statuses the strong colour is passed with a pale tint of the
            // same hue. Every other status passes white with the strong colour.
            ReferenceUi.Badge(e, status, fill ? fg : Color.White, status == baa.dvb.Yg() ? Color.FromArgb(255, 248, 220) : status == baa.dvb.YC() ? Color.FromArgb(255, 237, 237) : fg, true);
            // Only the border is repainted after the badge, so the grid lines stay visible over
            // the custom drawing.
            e.Paint(e.ClipBounds, System.Windows.Forms.DataGridViewPaintParts.Border);
        }

        internal async void OpenRow(object sender, System.Windows.Forms.DataGridViewCellEventArgs e)
        {
            // The index is checked against _rows, not the grid, because the row's Id comes from
            // that list.
            if (e.RowIndex >= 0 && e.RowIndex < page._rows.Count)
            {
                await page.DoDetail(page._rows[e.RowIndex].Id);
            }
        }

        internal async void EditRow(object sender, System.Windows.Forms.DataGridViewCellEventArgs e)
        {
            // Editing is ignored unless _canEdit is set.
            if (!page._canEdit || e.RowIndex < 0 || e.RowIndex >= page._rows.Count)
            {
                return;
            }

            await page.DoEdit(page._rows[e.RowIndex]);
        }

        internal void FitArchiveList()
        {
            // The fitting flag stops re-entry: setting body.Height can raise layout events whose
            // handlers call back here.
            if (fitting || page.IsDisposed)
            {
                return;
            }

            fitting = true;

            try
            {
                // Grid height is the header plus all visible rows plus 2. For example, a 40 header
                // with ten 36-pixel rows gives 40 + 360 + 2 = 402.
                var grid = page._grid.ColumnHeadersHeight + page._grid.Rows.Cast<System.Windows.Forms.DataGridViewRow>().Where(row => row.Visible).Sum(row => row.Height) + 2;
                // The sidebar is measured at the side panel's inner width, and its vertical
                // padding is added back.
                var preferred = sidebar.GetPreferredSize(new Size(side.ClientSize.Width - side.Padding.Horizontal, 0)).Height + side.Padding.Vertical;
                page._pager.Height = Math.Max(52, ReferenceUi.WrappedFlowHeight(page._pager, 34));
                // The content needs room for the taller of the padded grid and the sidebar.
                var minimum = Math.Max(grid + main.Padding.Vertical, preferred) + content.Padding.Vertical;
                // The body is never shorter than the viewport. Otherwise it is the content minimum
                // plus every stacked band above and below it.
                body.Height = Math.Max(viewport.ClientSize.Height, minimum + header.Height + page._stats.Height + tabHost.Height + filters.Height + page._pager.Height + page._error.Height);
            }

            finally
            {
                // Reset in finally so one failed pass does not block every later fit.
                fitting = false;
            }
        }

        /// <summary>
        /// Each refit handler below calls the shared _fitArchiveList delegate rather than
        /// FitArchiveList directly.
        /// </summary>
        internal void RefitOnTabHostChanged(object sender, System.EventArgs e)
        {
            page._fitArchiveList.Invoke();
        }

        internal void RefitOnFiltersChanged(object sender, System.EventArgs e)
        {
            page._fitArchiveList.Invoke();
        }

        internal void RefitOnResize(object sender, System.EventArgs e)
        {
            page._fitArchiveList.Invoke();
        }

        internal void RefitOnViewportLayout(object sender, System.Windows.Forms.LayoutEventArgs e)
        {
            page._fitArchiveList.Invoke();
        }

        internal void RefitOnBindingComplete(object sender, System.Windows.Forms.DataGridViewBindingCompleteEventArgs e)
        {
            page._fitArchiveList.Invoke();
        }

        internal void RefitOnRowChanged(object sender, System.Windows.Forms.DataGridViewRowEventArgs e)
        {
            page._fitArchiveList.Invoke();
        }

        internal void RefitOnContentLayout(object sender, System.Windows.Forms.LayoutEventArgs e)
        {
            page._fitArchiveList.Invoke();
        }

        /// <summary>
        /// AutoScrollPosition reads negative but is set with positive values, hence the negation.
        /// For example, reading -200 with Delta 120 gives 200 - 120 = 80, clamped to 0..maximum.
        /// </summary>
        internal void ScrollViewport(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            var maximum = Math.Max(0, body.Height - viewport.ClientSize.Height);
            viewport.AutoScrollPosition = new Point(0, Math.Clamp(-viewport.AutoScrollPosition.Y - e.Delta, 0, maximum));
            // Marking the event handled stops the default wheel scrolling from also moving the
            // view.
            if (e is System.Windows.Forms.HandledMouseEventArgs handled)
            {
                handled.Handled = true;
            }
        }

        internal async void NewArchive(object sender, EventArgs e)
        {
            // Passing null asks DoEdit for a new archive rather than an existing one.
            await page.DoEdit(null);
        }

        internal async void SearchFromFirstPage(object sender, EventArgs e)
        {
            page._page = 1;
            await page.LoadArchivesAsync();
        }

        internal async void RefreshFromFirstPage(object sender, EventArgs e)
        {
            page._page = 1;
            await page.LoadArchivesAsync();
        }

        internal async void ClearFilters(object sender, EventArgs e)
        {
            // Filters go back to their first entries with both date pickers unchecked, and paging
            // restarts at 1.
            page._customer.Clear(); page._name.Clear(); page._status.SelectedIndex = 0; page._manager.SelectedIndex = 0; page._start.Checked = page._end.Checked = false; page._page = 1;
            await page.LoadArchivesAsync();
        }
    }

    /// <summary>
    /// The card, its label and its value each route a click to the same stat index.
    /// </summary>
    private sealed class StatCardScope
    {
        public int index;

        public ListScope scope;

        internal async void OnClick(object sender, EventArgs e)
        {
            await scope.page.SelectStatAsync(index);
        }

        internal async void OnLabelClick(object sender, EventArgs e)
        {
            await scope.page.SelectStatAsync(index);
        }

        internal async void OnValueClick(object sender, EventArgs e)
        {
            await scope.page.SelectStatAsync(index);
        }
    }

    private sealed class CategoryScope
    {
        public long id;

        public ServiceArchivePage page;

        internal async void SelectCategory(object sender, EventArgs e)
        {
            // Choosing a category resets the stat selection and paging, and Categories() runs
            // before the reload.
            page._categoryId = id;
            page._stat = baa.dvb.vm();
            page._page = 1;
            page.Categories();
            await page.LoadArchivesAsync();
        }
    }

    private sealed class RecordScope
    {
        public ServiceArchivePage page;

        public long id;

        internal void ShowList(object sender, EventArgs e)
        {
            page._detail.Visible = false;
            page._list.Visible = true;
        }

        internal async Task RefreshDetail(string message)
        {
            // The reload is skipped if the page is gone, another record is selected, or the detail
            // view is hidden.
            if (page.IsDisposed || page._selectedId != id || !page._detail.Visible)
            {
                return;
            }

            await page.DoDetail(id);

            // These are checked again because disposal or a new selection can happen while
            // DoDetail is awaited.
            if (page.IsDisposed || page._selectedId != id)
            {
                return;
            }

            // The sync bar is found by name in all nested controls. A missing bar or one of
            // another type gives null, and then the message is dropped.
            var bar = page._detail.Controls.Find(baa.dvb.JI(), true).FirstOrDefault() as ArchiveTrademarkSyncBar;
            bar?.ShowResult(message);
        }
    }

    private sealed partial class ActionBarScope
    {
        public Panel bar;

        public List<Control> actions;

        public RecordScope owner;

        public ArchiveDetail result;

        internal void Reload(object sender, EventArgs e)
        {
            // DoDetail is started without being awaited, so Reload returns before the detail
            // finishes loading.
            owner.page.DoDetail(result.Archive.Id);
        }
    }
}
