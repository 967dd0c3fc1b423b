
/*
 * Nested helper objects of the order page hold the controls and values that their event handlers
 * need, so each handler reads its state from public fields set before it is wired up. One helper
 * rebuilds a field grid into 4, 2 or 1 columns as the grid is resized. Others size wrapped-text
 * cells, paint underlines and progress bars, and position pills, tiles and history rows. The
 * import helper exports a template, accepts a spreadsheet by drop or open dialog, and then imports
 * it and shows the counts and errors. The detail loader passes customer name searches to the
 * page's API.
 */
namespace IntegratedManagement.Client;

internal sealed partial class OrderManagementPage : System.Windows.Forms.UserControl {
    sealed partial class FieldGridLayout {
        /// <summary>
        /// Width thresholds pick the column count: 640 or more gives 4, 340 to 639 gives 2,
        /// anything narrower gives 1. A resize that stays within the same band returns early, so
        /// the grid is rebuilt only when the count changes.
        /// </summary>
        internal void Relayout() {
            int columns = grid.Width >= 640 ? 4
                : grid.Width >= 340 ? 2 : 1;

            if (columns == currentColumns) {
                return;
            }

            currentColumns = columns;
            // Suspending layout while the grid is cleared and refilled keeps it from laying out
            // again after every style and control is added; ResumeLayout at the end applies it
            // once.
            grid.SuspendLayout();
            grid.Controls.Clear();
            grid.ColumnStyles.Clear();
            grid.RowStyles.Clear();
            grid.ColumnCount = columns;
            // Ceiling division: 7 fields in 2 columns gives (7 + 1) / 2 = 4 rows, and RowCount
            // adds one more row for the final cell.
            var rows = (fields.Length + columns - 1) / columns;
            grid.RowCount = rows + 1;

            for (var column = 0; column < columns; column++) {
                grid.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100f / columns));
            }

            // Every row is auto-sized, including the extra trailing row, because RowCount already
            // counts it.
            for (var row = 0; row < grid.RowCount; row++) {
                grid.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            }

            // Fields are placed row by row: with 2 columns, index 5 goes to column 5 % 2 = 1, row
            // 5 / 2 = 2.
            for (var index = 0; index < fields.Length; index++) {
                grid.Controls.Add(cells[index], index % columns, index / columns);
            }

            // The last entry of cells goes alone in the extra row and spans every column.
            grid.Controls.Add(cells[cells.Length - 1], 0, rows);
            grid.SetColumnSpan(cells[cells.Length - 1], columns);
            grid.ResumeLayout();
        }

        internal void OnGridResize(object sender, System.EventArgs e) {
            Relayout();
        }
    }

    sealed class DetailValueCell {
        public System.Windows.Forms.Panel cell;
        public System.Windows.Forms.Label value;

        public DetailValueCell() {
        }

        /// <summary>
        /// The text is measured at the cell's client width, never below 16, with a 10000 px height
        /// limit so wrapping alone decides the height. The height is then 30 plus the text height,
        /// but at least 54: text 40 px tall gives 70, text 10 px tall gives 54. The label sits 25
        /// px down and fills the rest but one pixel.
        /// </summary>
        internal void OnCellResize(object sender, System.EventArgs e) {
            var width = System.Math.Max(16, cell.ClientSize.Width);
            var size = System.Windows.Forms.TextRenderer.MeasureText(value.Text, value.Font, new System.Drawing.Size(width, 10000),
                System.Windows.Forms.TextFormatFlags.NoPadding | System.Windows.Forms.TextFormatFlags.TextBoxControl | System.Windows.Forms.TextFormatFlags.WordBreak);
            var height = System.Math.Max(54, 30 + size.Height);

            // Changing the height resizes the cell and raises this handler again; the comparison
            // stops further assignments once the height is right.
            if (cell.Height != height) {
                cell.Height = height;
            }

            value.SetBounds(0, 25, width, height - 26);
        }
    }

    sealed class CellUnderline {
        public System.Windows.Forms.Label cell;

        public CellUnderline() {
        }

        internal void OnCellPaint(object sender, System.Windows.Forms.PaintEventArgs e) {
            // The line is drawn at Height - 1, the last visible pixel row, and the pen is disposed
            // when the paint ends.
            using var pen = new System.Drawing.Pen(Line);
            e.Graphics.DrawLine(pen, 0, cell.Height - 1, cell.Width, cell.Height - 1);
        }
    }

    sealed class HeadingPillLayout {
        public DetailPill pill;
        public System.Windows.Forms.Panel heading;

        public HeadingPillLayout() {
        }

        internal void OnHeadingResize(object sender, System.EventArgs e) {
            // The pill is right-aligned in the heading, but its left edge is clamped at 0 when the
            // heading is narrower than the pill.
            pill.Location = new System.Drawing.Point(System.Math.Max(0, heading.Width - pill.Width), 0);
        }
    }

    sealed class ProgressPainter {
        public System.Windows.Forms.Panel progress;
        public int rate;

        public ProgressPainter() {
        }

        internal void OnProgressPaint(object sender, System.Windows.Forms.PaintEventArgs e) {
            // Both texts share the same 20 px band, one left-aligned and the rate right-aligned.
            // Below them, an 8 px track is filled across the full width and then overdrawn with a
            // bar of width × rate / 100. For example, 300 px at rate 45 gives 135 px; multiplying
            // before dividing keeps integer precision.
            var bounds = new System.Drawing.Rectangle(0, 2, progress.Width, 20);
            System.Windows.Forms.TextRenderer.DrawText(e.Graphics, baa.dvb.afD(), DetailSmallFont, bounds, DetailCaption,
                System.Windows.Forms.TextFormatFlags.NoPadding);
            System.Windows.Forms.TextRenderer.DrawText(e.Graphics, $"{rate}{baa.dvb.UX()}", DetailSmallFont, bounds, DetailCaption,
                System.Windows.Forms.TextFormatFlags.NoPadding | System.Windows.Forms.TextFormatFlags.Right);
            Fill(e.Graphics, new System.Drawing.Rectangle(0, 29, progress.Width, 8), 4,
                System.Drawing.Color.FromArgb(225, 235, 251));
            Fill(e.Graphics, new System.Drawing.Rectangle(0, 29, progress.Width * rate / 100, 8), 4, StepBlue);
        }

        internal void OnProgressResize(object sender, System.EventArgs e) {
            // The bar width depends on the panel width, so a resize must repaint the panel.
            progress.Invalidate();
        }
    }

    sealed class SummaryTileLayout {
        public System.Windows.Forms.Label caption;
        public CustomerRoundedPanel tile;
        public System.Windows.Forms.Label value;

        public SummaryTileLayout() {
        }

        internal void LayoutTile() {
            // Caption and value share a 13 px left inset and the tile width minus 22, never
            // negative.
            caption.SetBounds(13, 12, System.Math.Max(0, tile.Width - 22), 19);
            value.SetBounds(13, 37, System.Math.Max(0, tile.Width - 22), 25);
        }

        internal void OnTileResize(object sender, System.EventArgs e) {
            LayoutTile();
        }
    }

    sealed class ShowAllLink {
        public System.Action showAll;

        public ShowAllLink() {
        }

        internal void OnLinkClicked(object sender, System.Windows.Forms.LinkLabelLinkClickedEventArgs e) {
            showAll();
        }
    }

    sealed class HistoryRowLayout {
        public System.Windows.Forms.Panel row;
        public System.Windows.Forms.Label action;
        public System.Windows.Forms.Label user;
        public System.Windows.Forms.Label time;

        public HistoryRowLayout() {
        }

        internal void LayoutRow() {
            // Rows narrower than 320 use a 128 px time column instead of 155. At width 400, the
            // action gets 400 - 155 - 27 = 218 px and the time starts at x 245. The time is never
            // placed left of 23.
            int timeWidth = row.Width < 320 ? 128 : 155;
            action.SetBounds(23, 0, System.Math.Max(0, row.Width - timeWidth - 27), 19);
            user.SetBounds(23, 19, System.Math.Max(0, row.Width - 25), 18);
            time.SetBounds(System.Math.Max(23, row.Width - timeWidth), 0, timeWidth, 19);
        }

        internal void OnRowResize(object sender, System.EventArgs e) {
            LayoutRow();
        }
    }

    sealed class ImportDialogState {
        public OrderActionDialog dialog;
        public string selected;
        public System.Windows.Forms.Button select;
        public OrderManagementPage page;

        public ImportDialogState() {
        }

        internal async void OnExportTemplateClick(object sender, System.EventArgs e) {
            // The work runs through the page's TryRunAsync; as an async void event handler,
            // nothing awaits this method's completion.
            await page.TryRunAsync(ExportTemplate);
        }

        /// <summary>
        /// A completed task is returned so this synchronous work fits the task-returning delegate.
        /// When the dialog is cancelled, no file is written. Otherwise the workbook gets one sheet
        /// with a single row of nine values.
        /// </summary>
        internal System.Threading.Tasks.Task ExportTemplate() {
            using (var saveDialog = new System.Windows.Forms.SaveFileDialog()) {
                saveDialog.Filter = baa.dvb.KV();
                saveDialog.FileName = baa.dvb.aYt();

                if (saveDialog.ShowDialog(dialog) == System.Windows.Forms.DialogResult.OK) {
                    ReferenceExcel.Save(saveDialog.FileName, [(baa.dvb.aYU(),
                        new[] {
                            new[] { baa.dvb.aYu(), baa.dvb.sZ(), baa.dvb.vH(), baa.dvb.aYV(), baa.dvb.FJ(), baa.dvb.Fr(), baa.dvb.aYv(), baa.dvb.acj(), baa.dvb.aYr() }
                        })]);
                }

                return System.Threading.Tasks.Task.CompletedTask;
            }
        }

        internal void OnFileDrop(object sender, System.Windows.Forms.DragEventArgs e) {
            // The "as" cast yields null when the dropped data holds no file list.
            var files = e.Data?.GetData(System.Windows.Forms.DataFormats.FileDrop) as string[];

            // Only a drop of exactly one file that is a spreadsheet is taken. Other drops are ignored.
            if (files != null && files.Length == 1 && OrderManagementPage.IsSpreadsheet(files[0])) {
                SelectFile(files[0]);
            }
        }

        internal void OnSelectClick(object sender, System.EventArgs e) {
            using (var openDialog = new System.Windows.Forms.OpenFileDialog()) {
                openDialog.Filter = baa.dvb.aYW();
                openDialog.CheckFileExists = true;

                // Cancelling leaves any earlier selection unchanged.
                if (openDialog.ShowDialog(dialog) != System.Windows.Forms.DialogResult.OK) {
                    return;
                }

                SelectFile(openDialog.FileName);
            }
        }

        internal async System.Threading.Tasks.Task<bool> ImportAsync() {
            // The checks run before the API call: with no file selected, or a file over 10,000,000
            // bytes, an ArgumentException is thrown and nothing is sent.
            if (selected == null) {
                throw new System.ArgumentException(baa.dvb.Bfq());
            }

            if (new System.IO.FileInfo(selected).Length > 10000000L) {
                throw new System.ArgumentException(baa.dvb.BfR());
            }

            var result = await page._api.ImportOrdersAsync(selected);
            // The title shows the imported, skipped and error counts. The using disposes the form,
            // with the log box it owns, after the modal window closes.
            using var form = new System.Windows.Forms.Form {
                Tag = baa.dvb.HM(),
                Text = $"{baa.dvb.Bfr()}{result.Imported}{baa.dvb.BfS()}{result.Skipped}{baa.dvb.Bfs()}{result.Errors.Count}",
                ClientSize = new System.Drawing.Size(580, 320),
                StartPosition = System.Windows.Forms.FormStartPosition.CenterParent,
                MinimizeBox = false,
                MaximizeBox = false
            };
            var log = new System.Windows.Forms.TextBox {
                Dock = System.Windows.Forms.DockStyle.Fill,
                Multiline = true,
                ScrollBars = System.Windows.Forms.ScrollBars.Vertical,
                ReadOnly = true,
                Font = ReferenceUi.Font(10f, false),
                Text = result.Errors.Count == 0 ? baa.dvb.BfT() : string.Join(System.Environment.NewLine, result.Errors)
            };
            form.Controls.Add(log);
            form.ShowDialog(dialog);
            // True is returned only after the result window is closed; failures surface as
            // exceptions instead.
            return true;
        }

        internal void SelectFile(string file) {
            // The full path is kept for the import, while the button shows only the file name.
            selected = file;
            select.Text = System.IO.Path.GetFileName(file);
        }
    }

    sealed partial class OrderDetailLoader {
        public OrderManagementPage page;
        public OrderManagement.OrderItem item;

        public OrderDetailLoader() {
        }

        internal System.Threading.Tasks.Task<System.Collections.Generic.IReadOnlyList<CustomerLookupOption>> SearchCustomers(string keyword,
            System.Threading.CancellationToken token) {
            // The keyword and cancellation token are passed unchanged to the page's API.
            return page._api.SearchCustomerNamesAsync(keyword, token);
        }
    }
}
