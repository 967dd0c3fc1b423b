/*
 * A bottom-docked paging bar with a total label, page-size list, previous and next buttons,
 * numbered page buttons and a jump box. Each user action goes through Go, which sets Page and
 * awaits the Changed handler with the page and current Limit. Go does not redraw anything; Update
 * rebuilds the bar from a total, page and limit that the caller supplies.
 */
namespace IntegratedManagement.Client;

internal sealed class ReferencePager : FlowLayoutPanel
{
    private readonly Label _total;
    private readonly ComboBox _size;
    private readonly Button _previous;
    private readonly Button _next;
    private readonly Button _number;
    private readonly NumericUpDown _jump;
    private readonly FlowLayoutPanel _pages;
    /// <summary>
    /// True only while Update runs, so the size list's handler ignores the index that Update sets
    /// itself. Without it, the handler would reset to page 1 and raise Changed.
    /// </summary>
    private bool _updating;
    public event Func<int, int, Task>? Changed;

    /// <summary>
    /// Shows or hides the page-size selector.
    /// </summary>
    public void SetPageSizeVisible(bool visible) => _size.Visible = visible;

    public ReferencePager()
    {
        _total = ReferenceUi.Text(baa.dvb.rV(), 9f, false, ReferenceUi.Muted);
        _size = new ComboBox { Width = 92, DropDownStyle = ComboBoxStyle.DropDownList };
        _previous = ReferenceUi.Button(baa.dvb.to(), false, 34);
        _next = ReferenceUi.Button(baa.dvb.Ip(), false, 34);
        _number = ReferenceUi.Button(baa.dvb.wD(), true, 34);
        _jump = new NumericUpDown { Minimum = 1, Maximum = 1, Width = 62 };
        _pages = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0) };
        Dock = DockStyle.Bottom;
        Height = 52;
        Padding = new Padding(8, 10, 8, 4);
        WrapContents = false;
        AutoScroll = true;
        BackColor = Color.White;
        _size.Items.AddRange([baa.dvb.rv(), baa.dvb.rW(), baa.dvb.rw(), baa.dvb.rX()]);
        _size.SelectedIndex = 0;
        Controls.AddRange([_total, _size, _previous, _pages, _next, ReferenceUi.Text(baa.dvb.aHH(), 9f), _jump, ReferenceUi.Text(baa.dvb.aHh(), 9f)]);
        _total.Margin = new Padding(0, 7, 14, 0);
        _size.Margin = new Padding(0, 0, 14, 0);
        _previous.Click += async (_, _) => await Go(Page - 1);
        _next.Click += async (_, _) => await Go(Page + 1);
        _size.SelectedIndexChanged += async (_, _) =>
        {
            if (_updating) return;
            // Maps the list index to a size, with index -1 clamped to 0 (giving 10). The page goes
            // back to 1 because the old page may not exist at the new size.
            Limit = new[] { 10, 20, 50, 100 }[Math.Max(0, _size.SelectedIndex)];
            await Go(1);
        };
        _jump.KeyDown += async (_, e) =>
        {
            if (e.KeyCode != Keys.Enter) return;
            e.SuppressKeyPress = true;
            // The box stays within 1..pageCount because Update sets its Maximum.
            await Go((int)_jump.Value);
        };
    }
    public int Page { get; private set; } = 1; public int Limit { get; private set; } = 10;

    public void Update(long total, int page, int limit)
    {
        _updating = true;
        Page = page; Limit = limit;
        _total.Text = $"{baa.dvb.Km()}{total.ToString(baa.dvb.Kk())}{baa.dvb.KN()}";
        _number.Text = page.ToString();
        // For example, 95 items at 20 per page gives ceiling(4.75) = 5 pages. A total of 0 still
        // gives 1 page.
        var pageCount = Math.Max(1, (int)Math.Ceiling(total / (double)limit));
        _previous.Enabled = page > 1; _next.Enabled = page < pageCount;
        foreach (var old in _pages.Controls.Cast<Control>().ToArray()) old.Dispose();
        // The pages shown are the first, the last and two either side of the current page. The
        // first five are also shown while the current page is 3 or lower. For page 7 of 20 this
        // gives {1,5,6,7,8,9,20}.
        var pages = new SortedSet<int> { 1, pageCount };
        for (var index = Math.Max(1, page - 2); index <= Math.Min(pageCount, page + 2); index++) pages.Add(index);
        if (page <= 3) for (var index = 1; index <= Math.Min(pageCount, 5); index++) pages.Add(index);
        var previousPage = 0;
        foreach (var currentPage in pages)
        {
            // A gap label goes wherever neighbouring pages are not consecutive, such as between 1
            // and 5 and between 9 and 20.
            if (previousPage > 0 && currentPage - previousPage > 1)
            {
                var gap = ReferenceUi.Text(baa.dvb.aHI(), 9f);
                gap.Margin = new Padding(2, 8, 5, 0);
                _pages.Controls.Add(gap);
            }
            // Each button's handler gets its own copy of the page number.
            var selected = currentPage;
            var button = ReferenceUi.Button(selected.ToString(), selected == page, 32);
            button.Click += async (_, _) => await Go(selected);
            _pages.Controls.Add(button);
            previousPage = currentPage;
        }
        _jump.Maximum = pageCount;
        _jump.Value = Math.Clamp(page, 1, pageCount);
        // A limit that is not one of the four sizes gives -1, which clears the selection.
        _size.SelectedIndex = Array.IndexOf([10, 20, 50, 100], limit);
        _updating = false;
    }
    private async Task Go(int candidatePage)
    {
        // Only pages below 1 are rejected here. The upper bound comes from the Next button being
        // disabled on the last page and from the jump box's Maximum.
        if (candidatePage < 1) return;
        Page = candidatePage;
        if (Changed is not null) await Changed(candidatePage, Limit);
    }
}
