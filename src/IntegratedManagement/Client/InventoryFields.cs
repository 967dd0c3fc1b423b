/*
 * Builds and fills the WinForms input controls used by inventory screens: combo boxes of
 * InventoryChoice items, numeric and date helpers, an API-backed customer lookup box, a
 * label-plus-buttons picker row, and a modal search-and-pick dialog. Choice lists come from the
 * catalog's lookup rows. Categories are flattened from a parent/child tree into slash-joined path
 * names. Fill and Id share a convention: Id 0 marks the optional empty entry, which Id reports as
 * null.
 */
using InventoryManagement;

namespace IntegratedManagement.Client;

internal static class InventoryFields
{
    public static ComboBox Combo()
    {
        // DropDownList restricts the user to listed items, and DisplayMember shows each item's
        // Name.
        ComboBox combo = new() { DropDownStyle = ComboBoxStyle.DropDownList };
        combo.DisplayMember = nameof(InventoryChoice.Name);
        return combo;
    }

    /// <summary>
    /// Yields null both when nothing is selected and when the selected item has a non-positive Id,
    /// such as the empty entry Fill inserts.
    /// </summary>
    public static long? Id(ComboBox combo)
    {
        return combo.SelectedItem is InventoryChoice item && item.Id > 0 ? item.Id : null;
    }

    public static void Fill(ComboBox combo, IEnumerable<InventoryChoice> choices, long? selected = null, string? empty = null)
    {
        List<InventoryChoice> list = choices.ToList();
        // The empty entry gets Id 0 so that Id() maps it back to null.
        if (empty != null) list.Insert(0, new InventoryChoice(0, empty));
        // Painting is suspended while items are replaced, and the finally block resumes it even if
        // AddRange throws.
        combo.BeginUpdate();
        try
        {
            combo.Items.Clear();
            combo.Items.AddRange(list.Cast<object>().ToArray());
        }
        finally
        {
            combo.EndUpdate();
        }
        // The index is searched in list, which includes the empty entry, so it matches combo
        // positions. For example, with an empty entry, choices with Ids [3, 7] and selected 7,
        // list holds Ids [0, 3, 7] and index is 2. An Id that isn't found falls back to the empty
        // entry, or to no selection.
        int index = selected is long id ? list.FindIndex(item => item.Id == id) : -1;
        combo.SelectedIndex = index >= 0 ? index : empty == null ? -1 : 0;
    }

    public static IEnumerable<InventoryChoice> OfKind(InventoryCatalog catalog, string kind)
    {
        // Keeps only lookup rows of the given kind, carrying their Id and Name.
        return catalog.Lookups.Where(row => row.Kind == kind).Select(row => new InventoryChoice(row.Id, row.Name));
    }

    public static IEnumerable<InventoryChoice> Categories(InventoryCatalog catalog, int? level = null)
    {
        return CategoryRows(catalog, level).Select(row => new InventoryChoice(row.Row.Id, row.Name));
    }

    public static IEnumerable<(InventoryLookup Row, string Name)> CategoryRows(InventoryCatalog catalog, int? level = null)
    {
        // A null ParentId is keyed as 0 so root categories group under 0. Siblings are ordered by
        // Sort, then Id.
        ILookup<long, InventoryLookup> children = catalog.Lookups.Where(row => row.Kind == LookupKind.Category)
            .OrderBy(row => row.Sort).ThenBy(row => row.Id).ToLookup(row => row.ParentId ?? 0);
        // Depth-first walk that prefixes each name with its ancestors' names, joined by " / ".
        IEnumerable<(InventoryLookup, string)> Walk(long parentId, int depth, string? parentName)
        {
            foreach (InventoryLookup row in children[parentId])
            {
                string name = parentName == null ? row.Name : parentName + " / " + row.Name;
                // Without a level, every visited row is yielded. With a level, only rows at
                // exactly that depth are yielded; for example, level 2 yields "A / B" but not "A".
                if (level == null || depth == level.Value) yield return (row, name);
                // Descent stops at the requested level, or at depth 3 when none is given, so
                // deeper categories never appear.
                if (depth < (level ?? 3)) foreach ((InventoryLookup Row, string Name) child in Walk(row.Id, depth + 1, name)) yield return child;
            }
        }
        // Roots are depth 1.
        return Walk(0, 1, null);
    }

    public static NumericUpDown Number(decimal value, int precision = 2, decimal max = 99999999.99m)
    {
        // Value is clamped into [0, max] before assignment. Increment is 1 for whole numbers and
        // 0.01 for any other precision.
        return new NumericUpDown
        {
            DecimalPlaces = precision,
            Maximum = max,
            Minimum = 0,
            Value = Math.Clamp(value, 0, max),
            ThousandsSeparator = true,
            Increment = precision == 0 ? 1 : 0.01m,
            TextAlign = HorizontalAlignment.Right,
        };
    }

    public static DateOnly Date(DateTimePicker p)
    {
        // The picker's time of day is dropped.
        return DateOnly.FromDateTime(p.Value);
    }

    public static CustomerLookupBox Customer(ClientApi api, string label, long? id = null, string? name = null, bool fromOrders = false, string? placeholder = null)
    {
        CustomerLookupBox box = new(
            async (keyword, token) =>
            {
                // Each search passes the box's keyword and token to the API and keeps the manager
                // name with every option.
                IReadOnlyList<InventoryChoice> rows = await api.GetInventoryChoicesAsync(LookupKind.Customer, keyword, token: token, fromOrders: fromOrders);
                return rows.Select(row => new CustomerLookupOption(row.Id, row.Name, row.ManagerName)).ToList();
            },
            placeholder ?? (label == "发票抬头" ? "输入邮箱搜索或直接填写" : "输入客户名称或联系人后搜索"));
        box.SetCustomer(id, name);
        box.AccessibleName = label;
        return box;
    }

    public static (Panel Panel, Label Label, Button Choose, Button Clear) Picker(string initial = "")
    {
        Panel panel = new() { Height = 38 };
        Label value = ReferenceUi.Text(initial);
        value.AutoSize = false;
        value.AutoEllipsis = true;
        value.SetBounds(0, 8, 160, 28);
        value.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        Button change = ReferenceUi.Button("选择...", width: 74);
        change.Dock = DockStyle.Right;
        Button clear = ReferenceUi.Button("清除", width: 55);
        clear.Dock = DockStyle.Right;
        panel.Controls.AddRange(new Control[] { value, clear, change });
        // 134 covers the two right-docked buttons (74 + 55) plus 5 pixels. Math.Max keeps the
        // width from going negative on narrow panels.
        panel.Resize += (_, _) => value.Width = Math.Max(0, panel.Width - 134);
        return (panel, value, change, clear);
    }

    public static async Task<T?> PickAsync<T>(IWin32Window parent, string title, Func<string, Task<List<T>>> load, Func<T, string> format) where T : class
    {
        TextBox keyword = new() { PlaceholderText = "留空查询全部" };
        ListBox list = new() { Height = 260, DisplayMember = nameof(Choice<T>.Label), BorderStyle = BorderStyle.FixedSingle };
        Button search = ReferenceUi.Button("搜索", width: 86);
        T? result = null;
        async Task Search()
        {
            // The button stays disabled during a load, which also blocks Enter-triggered searches.
            // The IsDisposed check covers a dialog that closes mid-load. On failure a message is
            // shown and the earlier results stay.
            search.Enabled = false;
            try { list.DataSource = (await load(keyword.Text)).Select(item => new Choice<T>(item, format(item))).ToList(); }
            catch (Exception exc) { MainForm.Message("搜索资料", exc.Message); }
            finally { if (!search.IsDisposed) search.Enabled = true; }
        }
        search.Click += async (_, _) => await Search();
        keyword.KeyDown += async (_, e) => { if (e.KeyCode == Keys.Enter && search.Enabled) { e.SuppressKeyPress = true; await Search(); } };
        using OrderActionDialog dialog = new(title, "输入名称或点击搜索后选择", 640);
        dialog.Field("关键词", keyword);
        dialog.Field("", search);
        dialog.Field("结果", list);
        // Reports success only when a row is selected; result is what an OK close returns.
        dialog.Submit = () => { result = (list.SelectedItem as Choice<T>)?.Item; return Task.FromResult(result != null); };
        // An initial search with the empty keyword fills the list before the dialog opens.
        await Search();
        return dialog.ShowDialog(parent) == DialogResult.OK ? result : null;
    }

    /// <summary>
    /// Pairs each item with its formatted text, which the list shows through DisplayMember.
    /// </summary>
    private sealed record Choice<T>(T Item, string Label) where T : class;
}
