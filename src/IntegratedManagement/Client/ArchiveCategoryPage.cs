/*
 * Shows archive categories as a two-level tree of roots and their direct children, and lets users
 * with permission add, edit and delete them. LoadDataAsync fetches the categories and ticket
 * mappings from the client API, then calls RenderRows, which rebuilds every row from _categories
 * and the _expanded set. Expand buttons change only _expanded and re-render without fetching.
 * Edit, add and delete actions open a dialog or a confirmation and, on success, refetch through
 * LoadDataAsync. Load errors appear in the red label under the rows; action errors appear in
 * message boxes.
 */
namespace IntegratedManagement.Client;

internal sealed class ArchiveCategoryPage : UserControl
{
  private readonly ClientApi _api;
  /// <summary>
  /// LoadDataAsync reads this again, so a change in permission takes effect on the next load;
  /// rendering uses it to decide whether rows get action buttons.
  /// </summary>
  private bool _canEdit;
  private readonly Button _addRoot = ReferenceUi.Button(AppText.ArchiveAddRoot, true, 132);
  private readonly Panel _rowsHost = new() { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Color.White };
  private readonly Label _error = ReferenceUi.Text("", 9, false, Color.Firebrick);
  /// <summary>
  /// Holds the ids of root categories whose children are shown. It is kept across reloads, so the
  /// tree's open state survives a refetch.
  /// </summary>
  private readonly HashSet<long> _expanded = new();
  private IReadOnlyList<ArchiveCategory> _categories = Array.Empty<ArchiveCategory>();
  private IReadOnlyList<ArchiveTicketMapping> _mappings = Array.Empty<ArchiveTicketMapping>();

  public ArchiveCategoryPage(ClientApi api, ClientUser user)
  {
    _api = api;
    _canEdit = api.CanManageArchiveCategories();
    Tag = AppText.ArchiveCategories;
    BackColor = Color.White;
    var header = new Panel { Dock = DockStyle.Top, Height = 62, BackColor = Color.White, Padding = new Padding(20, 0, 20, 0) };
    var title = ReferenceUi.Text(AppText.ArchiveCategories, 16, true, ReferenceUi.Ink);
    title.Location = new Point(0, 20);
    header.Controls.Add(title);
    _addRoot.Anchor = AnchorStyles.Right | AnchorStyles.Top;
    // The header has not been sized yet at this point, so the Resize handler below sets the final
    // position.
    _addRoot.Location = new Point(Width - _addRoot.Width - 20, 12);
    _addRoot.Click += async (_, _) => await EditAsync(null);
    header.Controls.Add(_addRoot);
    header.Resize += (_, _) => _addRoot.Location = new Point(header.ClientSize.Width - _addRoot.Width, 12);
    header.Paint += (_, e) =>
    {
      using var pen = new Pen(Color.FromArgb(232, 236, 243));
      e.Graphics.DrawLine(pen, 0, header.Height - 1, header.Width, header.Height - 1);
    };
    var outer = new Panel { Dock = DockStyle.Fill, BackColor = Color.FromArgb(245, 247, 251), Padding = new Padding(20) };
    var card = new Panel { Dock = DockStyle.Fill, BackColor = Color.White, Padding = new Padding(12) };
    card.Paint += (_, e) =>
    {
      using var pen = new Pen(Color.FromArgb(225, 231, 240));
      using var path = CustomerRoundedPanel.RoundedPath(new Rectangle(0, 0, card.Width - 1, card.Height - 1), 8);
      e.Graphics.DrawPath(pen, path);
    };
    _error.Dock = DockStyle.Bottom;
    _error.Height = 24;
    // Docking handles the last-added control first, so the bottom label and, further down, the
    // header are placed before the fill panels take the remaining space.
    card.Controls.Add(_rowsHost);
    card.Controls.Add(_error);
    outer.Controls.Add(card);
    Controls.Add(outer);
    Controls.Add(header);
  }

  public async Task LoadDataAsync()
  {
    try
    {
      _error.Text = "";
      _canEdit = _api.CanManageArchiveCategories();
      _addRoot.Visible = _canEdit;
      // If either fetch throws, RenderRows is skipped and the rows already on screen stay.
      _categories = await _api.GetArchiveCategoriesAsync();
      _mappings = await _api.GetArchiveTicketMappingsAsync();
      RenderRows();
    }
    catch (Exception ex) { _error.Text = ex.Message; }
  }

  private void RenderRows()
  {
    _rowsHost.SuspendLayout();
    // The controls are copied before Clear because Clear only detaches them; disposing them frees
    // the old table and its rows on each render.
    var oldControls = _rowsHost.Controls.Cast<Control>().ToArray();
    _rowsHost.Controls.Clear();
    foreach (var oldControl in oldControls) oldControl.Dispose();
    var table = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, ColumnCount = 1, BackColor = Color.White, Margin = Padding.Empty, Padding = Padding.Empty };
    table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
    // Only roots (ParentId 0) and their direct children are listed, in list order, and children
    // only when the root's id is in _expanded.
    foreach (var root in _categories.Where(x => x.ParentId == 0))
    {
      AddRow(table, root, 0);
      foreach (var child in _categories.Where(x => x.ParentId == root.Id).ToArray()) if (_expanded.Contains(root.Id)) AddRow(table, child, 1);
    }
    _rowsHost.Controls.Add(table);
    _rowsHost.ResumeLayout(true);
  }

  private void AddRow(TableLayoutPanel table, ArchiveCategory category, int depth)
  {
    var hasChildren = _categories.Any(x => x.ParentId == category.Id);
    var row = new Panel { Height = 48, Dock = DockStyle.Top, BackColor = Color.White, Margin = Padding.Empty };
    row.Paint += (_, e) =>
    {
      using var pen = new Pen(Color.FromArgb(239, 242, 247), 1);
      e.Graphics.DrawLine(pen, 0, row.Height - 1, row.Width, row.Height - 1);
    };
    // Indent example: depth 0 gives x = 14 and depth 1 gives x = 40. An expand button adds 27, so
    // the label starts at 41 or 67.
    var x = 14 + depth * 26;
    if (hasChildren)
    {
      var expand = new Button
      {
        Text = _expanded.Contains(category.Id) ? "⌄" : "›",
        Location = new Point(x, 9),
        Size = new Size(24, 28),
        FlatStyle = FlatStyle.Flat,
        BackColor = Color.White,
        ForeColor = ReferenceUi.Blue,
        Font = ReferenceUi.Font(13, true),
        Cursor = Cursors.Hand
      };
      expand.FlatAppearance.BorderSize = 0;
      // HashSet.Add returns false when the id is already present, so one click adds a missing id
      // or removes a present one, then the whole list is redrawn.
      expand.Click += (_, _) => { if (!_expanded.Add(category.Id)) _expanded.Remove(category.Id); RenderRows(); };
      row.Controls.Add(expand);
      x += 27;
    }
    var text = $"{category.Name}  {ArchiveCategoryPeriodAppText.ToKorean(category.RemindMonths)}";
    var label = ReferenceUi.Text(text, 10, false, ReferenceUi.Ink);
    label.AutoSize = false;
    label.AutoEllipsis = true;
    label.TextAlign = ContentAlignment.MiddleLeft;
    // 292 px are kept free for the three buttons on the right, and the label is at least 100 px
    // wide. For a row 800 px wide at x = 14, the width is 800 - 14 - 292 = 494.
    label.SetBounds(x, 10, Math.Max(100, row.ClientSize.Width - x - 292), 28);
    label.Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top;
    row.Controls.Add(label);
    if (_canEdit)
    {
      var delete = Small(AppText.ArchiveCategoryDelete, 62, Color.FromArgb(246, 127, 127), Color.FromArgb(235, 100, 100));
      delete.Anchor = AnchorStyles.Right | AnchorStyles.Top;
      // Offsets from the right edge: delete at 76 (62 wide), edit at 156 (70 wide), add-child at
      // 272 (106 wide).
      delete.Location = new Point(row.ClientSize.Width - 76, 9);
      delete.Click += async (_, _) => await DeleteAsync(category);
      var edit = Small(AppText.ArchiveCategoryEdit, 70, ReferenceUi.Blue, ReferenceUi.Blue);
      edit.Anchor = AnchorStyles.Right | AnchorStyles.Top;
      edit.Location = new Point(row.ClientSize.Width - 156, 9);
      edit.Click += async (_, _) => await EditAsync(category, category.ParentId);
      var addChild = Small(AppText.ArchiveCategoryAddChild, 106, ReferenceUi.Blue, ReferenceUi.Blue);
      addChild.Anchor = AnchorStyles.Right | AnchorStyles.Top;
      addChild.Location = new Point(row.ClientSize.Width - 272, 9);
      addChild.Click += async (_, _) => await EditAsync(null, category.Id);
      row.Controls.AddRange(new Control[] { addChild, edit, delete });
      // The first positions use the row's width before the table lays it out, so this handler sets
      // them again once the row takes its real width.
      row.Resize += (_, _) =>
      {
        delete.Location = new Point(row.ClientSize.Width - 76, 9);
        edit.Location = new Point(row.ClientSize.Width - 156, 9);
        addChild.Location = new Point(row.ClientSize.Width - 272, 9);
        label.Width = Math.Max(100, row.ClientSize.Width - label.Left - 292);
      };
    }
    // RowCount++ returns the old count, which is the index of the new row; each row gets a fixed
    // 48 px style.
    var r = table.RowCount++;
    table.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
    table.Controls.Add(row, 0, r);
  }

  /// <summary>
  /// accent sets the border colour and text2 sets the text colour.
  /// </summary>
  private static Button Small(string text, int width, Color accent, Color text2)
  {
    var button = ReferenceUi.Button(text, false, width);
    button.Size = new Size(width, 26);
    button.Margin = Padding.Empty;
    button.Font = ReferenceUi.Font(8.5f, false);
    button.ForeColor = text2;
    button.FlatAppearance.BorderColor = accent;
    button.FlatAppearance.BorderSize = 1;
    return button;
  }

  /// <summary>
  /// A null category means create. parentId 0 creates a root, and editing passes the category's own
  /// parent.
  /// </summary>
  private async Task EditAsync(ArchiveCategory? category, long parentId = 0)
  {
    try
    {
      using var dialog = new ArchiveCategoryEditorDialog(_api, category, _categories, _mappings, parentId);
      await dialog.LoadAsync();
      if (dialog.ShowDialog(this) == DialogResult.OK)
      {
        // After a child is created, its parent is added to _expanded so the new row is visible
        // once the data reloads.
        if (category is null && parentId > 0) _expanded.Add(parentId);
        await LoadDataAsync();
      }
    }
    catch (Exception ex) { MessageBox.Show(this, ex.Message, AppText.ArchiveCategories, MessageBoxButtons.OK, MessageBoxIcon.Error); }
  }

  private async Task DeleteAsync(ArchiveCategory category)
  {
    // Deletion is blocked when any category in the last loaded list names this one as its parent.
    if (_categories.Any(x => x.ParentId == category.Id))
    {
      MessageBox.Show(this, AppText.ArchiveCategoryHasChildren, AppText.ArchiveCannotDelete, MessageBoxButtons.OK, MessageBoxIcon.Warning);
      return;
    }
    if (MessageBox.Show(this, $"{AppText.ArchiveDeleteCategoryConfirmPrefix}{category.Name}{AppText.ArchiveDeleteCategoryConfirmSuffix}", AppText.ArchiveDeleteCategoryConfirmTitle, MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
    // LoadDataAsync handles its own errors, so this message box appears only when the delete call
    // itself fails.
    try { await _api.DeleteArchiveCategoryAsync(category.Id); await LoadDataAsync(); }
    catch (Exception ex) { MessageBox.Show(this, ex.Message, AppText.ArchiveDeleteCategoryFailed, MessageBoxButtons.OK, MessageBoxIcon.Error); }
  }
}
