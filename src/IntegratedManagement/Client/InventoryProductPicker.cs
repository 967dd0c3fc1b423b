/*
 * Opens a modal product picker and returns the products the user checked. ShowProducts builds a
 * search callback that fetches either order sale products or inventory products and maps each into
 * a Product record, then passes that callback to Show. Show builds a dialog with a keyword box,
 * two category combos, a checkbox grid and a pager. Keyword and category changes go through a 250
 * ms debounce timer into Load, while Enter, paging and the dialog's Shown event call Load
 * directly. A shared version counter discards stale responses, and a dictionary keyed by product
 * id keeps checks across pages.
 */
using InventoryManagement;

namespace IntegratedManagement.Client;

internal static class InventoryProductPicker
{
    /// <summary>
    /// Used only by the pager to turn the total into pages; the search callback receives just a
    /// page number.
    /// </summary>
    internal const int PageSize = 30;

    /// <summary>
    /// The fromOrders branch always prices items at SalePrice; purchase selects CostPrice only on
    /// the inventory branch. The callback is built with returning set to false, so no return
    /// quantity or amount columns appear.
    /// </summary>
    public static List<Product> ShowProducts(
        IWin32Window? owner,
        ClientApi api,
        InventoryCatalog catalog,
        bool multiple,
        bool purchase,
        bool fromOrders = false,
        long? warehouseId = null)
    {
        async Task<InventoryPage<Product>> Search(
            string key,
            long? first,
            long? second,
            int page)
        {
            // Key, primary category and warehouse go in by position and the secondary category and
            // page by name; the other filters stay null.
            InventoryQuery query = new(
                key,
                first,
                warehouseId,
                null,
                null,
                SecondaryCategoryId: second,
                null,
                null,
                null,
                Page: page);
            // Rebuilt from the catalog on every search. Product.Fractional is true when the item's
            // UnitId is in this set.
            HashSet<long> fractionalUnits = catalog.Lookups
                .Where(item => item.Kind == "product-unit" && item.Fractional)
                .Select(item => item.Id).ToHashSet();
            if (fromOrders)
            {
                InventoryPage<InventorySaleProduct> sale =
                    await api.GetOrderSaleProductsAsync(query);
                return new InventoryPage<Product>(sale.Items.Select(item => new Product(
                    item.Id,
                    item.Name,
                    item.SalePrice,
                    Fractional: fractionalUnits.Contains(item.UnitId),
                    Stock: item.Stock)).ToList(), sale.Total);
            }
            InventoryPage<InventoryProduct> page2 =
                await api.GetInventoryProductsAsync(false, query);
            return new InventoryPage<Product>(page2.Items.Select(item => new Product(
                item.Id,
                item.Name,
                purchase ? item.CostPrice : item.SalePrice,
                Fractional: fractionalUnits.Contains(item.UnitId),
                Stock: item.Stock)).ToList(), page2.Total);
        }
        return Show(owner, catalog, multiple, false, Search, purchase);
    }

    /// <summary>
    /// The search callback receives the trimmed keyword, the primary and secondary category ids
    /// (null when unset) and the 1-based page. Returns the checked products on OK, otherwise an
    /// empty list.
    /// </summary>
    public static List<Product> Show(
        IWin32Window? owner,
        InventoryCatalog catalog,
        bool multiple,
        bool returning,
        Func<string, long?, long?, int, Task<InventoryPage<Product>>> search,
        bool purchase = false)
    {
        using OrderActionDialog dialog = new(
            returning ? UiText.ReturnProduct : UiText.SelectProduct,
            UiText.ProductHint,
            795);
        using System.Windows.Forms.Timer debounce = new() { Interval = 250 };
        TextBox keyword = new()
        {
            PlaceholderText = UiText.ProductHint,
            Font = dialog.Font,
            AutoSize = false,
            Height = 28
        };
        ComboBox primary = InventoryFields.Combo();
        ComboBox secondary = InventoryFields.Combo();
        DataGridView grid = new() { Height = 280, AccessibleName = UiText.ProductPick };
        ReferenceUi.Grid(grid, 34);
        grid.Dock = DockStyle.Top;
        // The grid is editable so the checkbox toggles on the first click; every other column is
        // made read-only below.
        grid.ReadOnly = false;
        grid.EditMode = DataGridViewEditMode.EditOnEnter;
        DataGridViewCheckBoxColumn check = new()
        {
            Name = UiText.Select,
            HeaderText = UiText.Select,
            AutoSizeMode = DataGridViewAutoSizeColumnMode.None,
            Width = 62,
            DefaultCellStyle = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleCenter }
        };
        grid.Columns.Add(check);
        ReferenceUi.Column(grid, UiText.Product, nameof(Product.Name), 180, 140);
        ReferenceUi.Column(grid, UiText.Stock, nameof(Product.Stock), 58, 88);
        if (returning)
        {
            ReferenceUi.Column(grid, UiText.OrderReturnedQuantity, nameof(Product.ReturnQuantity), 48, 90);
        }
        ReferenceUi.Column(grid, UiText.Price, purchase ? UiText.PurchasePrice : nameof(Product.UnitPrice), 64, 105);
        if (returning)
        {
            ReferenceUi.Column(grid, UiText.TotalAmount, nameof(Product.Amount), 64, 110);
        }
        grid.Columns[UiText.Product]!.ReadOnly = true;
        grid.Columns[UiText.Stock]!.ReadOnly = true;
        if (returning)
        {
            grid.Columns[UiText.OrderReturnedQuantity]!.ReadOnly = true;
        }
        // Three decimals so fractional stock quantities show in full.
        grid.Columns[UiText.Stock]!.DefaultCellStyle.Format = "N3";
        foreach (string name in returning
            ? new[] { UiText.Price, UiText.TotalAmount }
            : new[] { UiText.Price })
        {
            DataGridViewColumn column = grid.Columns[name]!;
            column.ReadOnly = true;
            column.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            column.DefaultCellStyle.Format = "N2";
        }
        ReferencePager pager = new() { Dock = DockStyle.Top };
        pager.SetPageSizeVisible(false);
        System.Windows.Forms.Label status = ReferenceUi.Text(
            UiText.Active,
            9,
            color: ReferenceUi.Muted);
        // Keyed by Id, so checks survive paging and re-searching, and each product appears once in
        // the result.
        Dictionary<long, Product> picked = [];
        List<Product> result = [];
        // While true, CellValueChanged ignores check values written by code rather than by the
        // user.
        bool rebinding = false;
        // Bumped by every Load and ScheduleLoad. A response is applied only if the number it
        // captured is still current.
        int version = 0;

        // These fills run before the SelectedIndexChanged handlers are attached, so they schedule
        // no load; the first load comes from Shown.
        InventoryFields.Fill(
            primary,
            InventoryFields.Categories(catalog, 1),
            null,
            UiText.Category);
        Refresh();

        // Stops the timer so a pending tick cannot start a second identical load, and commits any
        // open cell edit before the rows are replaced.
        async Task Load(int page = 1)
        {
            debounce.Stop();
            grid.EndEdit();
            grid.Enabled = false;
            pager.Enabled = false;
            status.Text = UiText.Loading;
            int current = ++version;
            try
            {
                InventoryPage<Product> data = await search(
                    keyword.Text.Trim(),
                    InventoryFields.Id(primary),
                    InventoryFields.Id(secondary),
                    page);
                // A newer search was scheduled or started, or the dialog closed, while this one
                // was awaited. The newer load re-enables the grid, so nothing is touched here.
                if (dialog.IsDisposed || current != version)
                {
                    return;
                }
                rebinding = true;
                try
                {
                    // Each check cell is seeded from picked, so products checked on an earlier
                    // page show as checked again. The row Tag carries the Product for the grid
                    // handlers.
                    grid.Rows.Clear();
                    foreach (Product item in data.Items)
                    {
                        // The order must match the column order: check, name, stock, optional
                        // return quantity, price, optional amount.
                        object?[] values = returning
                            ? [
                                picked.ContainsKey(item.Id),
                                item.Name,
                                item.Stock,
                                item.ReturnQuantity?.ToString("N3"),
                                item.UnitPrice,
                                item.Amount
                            ]
                            : [picked.ContainsKey(item.Id), item.Name, item.Stock, item.UnitPrice];
                        int row = grid.Rows.Add(values);
                        grid.Rows[row].Tag = item;
                    }
                    grid.ClearSelection();
                }
                finally
                {
                    rebinding = false;
                }
                grid.Enabled = true;
                pager.Update(data.Total, page, PageSize);
                pager.Enabled = true;
                UpdateStatus();
                // Appended to the selected-count text rather than replacing it.
                if (data.Items.Count == 0)
                {
                    status.Text += UiText.NoProducts;
                }
            }
            catch (Exception ex)
            {
                // Errors from superseded searches are dropped silently.
                if (!dialog.IsDisposed && current == version)
                {
                    status.Text = UiText.SearchFail + ex.Message;
                }
            }
        }
        void UpdateStatus() => status.Text = $"{UiText.SelectedInfo}{picked.Count}{UiText.Count}";

        // Bumping version makes any in-flight Load discard its result, and restarting the timer
        // delays the search until input pauses. For example, typing three characters 100 ms apart
        // restarts the timer each time, so a single Load runs 250 ms after the last one.
        void ScheduleLoad()
        {
            version++;
            grid.EndEdit();
            grid.Enabled = false;
            pager.Enabled = false;
            status.Text = UiText.Loading;
            debounce.Stop();
            debounce.Start();
        }

        // Lists the level-2 categories whose ParentId is the chosen primary id, or every level-2
        // category when no primary is chosen.
        void Refresh()
        {
            long? first = InventoryFields.Id(primary);
            InventoryFields.Fill(
                secondary,
                InventoryFields
                    .CategoryRows(catalog, 2)
                    .Where(row => first is null || row.Item1.ParentId == first)
                    .Select(row => new InventoryChoice(row.Item1.Id, row.Item2, 0, 0, UiText.Active)),
                null,
                UiText.Detail);
        }
        // The secondary list is rebuilt before the load is scheduled. Any extra schedule raised by
        // the refill only restarts the same timer.
        primary.SelectedIndexChanged += (_, _) =>
        {
            Refresh();
            ScheduleLoad();
        };
        secondary.SelectedIndexChanged += (_, _) => ScheduleLoad();
        keyword.TextChanged += (_, _) => ScheduleLoad();
        // Enter skips the debounce and searches at once. Suppressing the key press keeps it from
        // reaching the text box.
        keyword.KeyDown += async (_, e) =>
        {
            if (e.KeyCode == Keys.Enter)
            {
                e.SuppressKeyPress = true;
                await Load();
            }
        };
        debounce.Tick += async (_, _) => await Load();
        pager.Changed += (page, _) => Load(page);
        dialog.Shown += async (_, _) => await Load();
        dialog.Field(UiText.Search, keyword, false, true);
        TableLayoutPanel categoryPanel = new()
        {
            Dock = DockStyle.Top,
            Height = 39,
            ColumnCount = 4,
            RowCount = 1
        };
        // The two label columns have fixed widths and the two combos split the remaining width
        // equally.
        categoryPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 99));
        categoryPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        categoryPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 86));
        categoryPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        System.Windows.Forms.Label primaryLabel = ReferenceUi.Text(UiText.Category, 10, color: ReferenceUi.Muted);
        System.Windows.Forms.Label secondaryLabel = ReferenceUi.Text(UiText.Detail, 10, color: ReferenceUi.Muted);
        primaryLabel.Margin = new Padding(0, 6, 0, 0);
        secondaryLabel.Margin = new Padding(14, 6, 0, 0);
        primary.Dock = secondary.Dock = DockStyle.Top;
        primary.Margin = secondary.Margin = new Padding(0);
        primary.AccessibleName = UiText.Category;
        secondary.AccessibleName = UiText.Detail;
        categoryPanel.Controls.Add(primaryLabel, 0, 0);
        categoryPanel.Controls.Add(primary, 1, 0);
        categoryPanel.Controls.Add(secondaryLabel, 2, 0);
        categoryPanel.Controls.Add(secondary, 3, 0);
        dialog.WideField(categoryPanel);
        dialog.WideField(grid);
        dialog.WideField(pager);
        dialog.WideField(status);
        // Commits a checkbox edit immediately, so CellValueChanged fires on the click itself
        // rather than when the cell loses focus.
        grid.CurrentCellDirtyStateChanged += (_, _) =>
        {
            if (grid.IsCurrentCellDirty && grid.CurrentCell is DataGridViewCheckBoxCell)
            {
                grid.CommitEdit(DataGridViewDataErrorContexts.Commit);
            }
        };
        grid.CellValueChanged += (_, e) =>
        {
            // Ignores writes made while rebinding, header rows and columns other than the check
            // column.
            if (rebinding || e.RowIndex < 0 || e.ColumnIndex != check.Index)
            {
                return;
            }
            DataGridViewRow row = grid.Rows[e.RowIndex];
            if (row.Tag is not Product item)
            {
                return;
            }
            bool selected = row.Cells[check.Index].Value is true;
            if (selected)
            {
                // In single mode, checking one row clears every earlier pick, including picks from
                // other pages. Other visible rows are unchecked under the rebinding flag so those
                // writes do not re-enter this handler.
                if (!multiple)
                {
                    picked.Clear();
                    rebinding = true;
                    foreach (DataGridViewRow existing in grid.Rows)
                    {
                        if (!ReferenceEquals(existing, row))
                        {
                            existing.Cells[check.Index].Value = false;
                        }
                    }
                    rebinding = false;
                }
                // Indexer assignment replaces an existing entry with the same id instead of
                // throwing.
                picked[item.Id] = item;
            }
            else
            {
                picked.Remove(item.Id);
            }
            UpdateStatus();
        };
        grid.CellDoubleClick += (_, e) =>
        {
            // A double-click on the check column is skipped because the clicks already toggle it.
            if (e.RowIndex < 0 || e.ColumnIndex < 0 || e.ColumnIndex == check.Index)
            {
                return;
            }
            // Setting the cell raises CellValueChanged, which records the pick through the handler
            // above.
            grid.Rows[e.RowIndex].Cells[check.Index].Value = true;
            if (multiple)
            {
                return;
            }
            // 单选的双击即表示选中该商品并提交。
            result = [.. picked.Values];
            // Closing through DialogResult does not run Submit, so result is filled just before.
            if (result.Count > 0)
            {
                dialog.DialogResult = DialogResult.OK;
            }
        };
        // Returns false when nothing is checked; result is taken from picked after the last edit
        // is committed.
        dialog.Submit = () =>
        {
            grid.EndEdit();
            result = [.. picked.Values];
            return Task.FromResult(result.Count > 0);
        };
        // Cancelling or closing the dialog yields an empty list, never null.
        return dialog.ShowDialog(owner) == DialogResult.OK ? result : [];
    }

    /// <summary>
    /// Returns true when no filter is set. Otherwise the target is second if present, else first,
    /// and the check walks up the parent chain from categoryId. For example, with category 7 under
    /// 3 under 1 and first = 1, it compares 7, then 3, then 1 and returns true.
    /// </summary>
    public static bool MatchesCategory(
        InventoryCatalog catalog,
        long? categoryId,
        long? first,
        long? second)
    {
        if (first is null && second is null)
        {
            return true;
        }
        long? target = second ?? first;
        // The guard allows at most three comparisons, so a match four levels up is missed and a
        // parent cycle cannot loop forever.
        for (int guard = 0; guard < 3 && categoryId is not null; guard++)
        {
            if (categoryId == target)
            {
                return true;
            }
            // A missing lookup entry or a null ParentId makes categoryId null, which ends the loop
            // with false.
            categoryId = catalog.Lookups.Find(item =>
                item.Id == categoryId
                && item.Kind == UiText.ProductCategory)?.ParentId;
        }
        return false;
    }

    internal sealed record Product(
        long Id,
        string Name,
        decimal UnitPrice,
        decimal? ReturnQuantity = null,
        bool Fractional = false,
        decimal Stock = 0)
    {
        /// <summary>
        /// A missing ReturnQuantity counts as 1. For example, UnitPrice 3.333 times ReturnQuantity
        /// 2.5 gives 8.3325, which rounds to 8.33, and 12.345 with no quantity rounds away from
        /// zero to 12.35.
        /// </summary>
        public decimal Amount
            => decimal.Round(
                UnitPrice * (ReturnQuantity ?? 1m),
                2,
                MidpointRounding.AwayFromZero);
    }
}
