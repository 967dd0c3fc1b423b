/*
 * Builds an archive hub page with a heading above a two-by-two grid of clickable cards, one each
 * for the trademark, patent and other archives. A card appears only when its archive path is
 * somewhere in the caller's menu tree. Clicking a card, or anything on it, passes that path to the
 * supplied navigate callback.
 */
namespace IntegratedManagement.Client;

internal sealed class ServiceArchiveHubPage : UserControl
{
    public ServiceArchiveHubPage(IReadOnlyList<ClientMenu> menus, Func<string, Task> navigate)
    {
        Tag = "service-archive";
        BackColor = ReferenceUi.Background;
        Padding = new(26);
        Panel head = ReferenceUi.Heading("서비스별 자료실", "접근 가능한 업무별 첨부파일 목록과 클라이언트식 요약을 제공합니다.", 80);
        TableLayoutPanel grid = new()
        {
            Dock = DockStyle.Top,
            Height = 430,
            ColumnCount = 2,
            RowCount = 2,
            BackColor = Color.Transparent
        };
        grid.ColumnStyles.Add(new(SizeType.Percent, 50));
        grid.ColumnStyles.Add(new(SizeType.Percent, 50));
        grid.RowStyles.Add(new(SizeType.Percent, 50));
        grid.RowStyles.Add(new(SizeType.Percent, 50));
        // Filtering happens before any placement, so the cards that remain fill cells from the
        // first one. If trademark is filtered out, patent takes the top-left cell and other takes
        // the top-right.
        List<(string Title, string Description, string Path, Color Accent)> cards = new (string Title, string Description, string Path, Color Accent)[]
        {
            ("상표국 서식자료", "상표 업무 서식획을 자료실에서 바로 확인합니다.", ServiceArchiveApi.TrademarkPath, Color.FromArgb(47, 109, 246)),
            ("특허국 서식자료", "특허 업무 서식획을 자료실에서 바로 확인합니다.", ServiceArchiveApi.PatentPath, Color.FromArgb(22, 154, 132)),
            ("기타 서식자료", "기타 업무 서식획을 자료실에서 바로 확인합니다.", ServiceArchiveApi.OtherPath, Color.FromArgb(220, 137, 52))
        }.Where(x => HasMenu(x.Path, menus)).ToList();
        for (int index = 0; index < cards.Count; index++)
        {
            (string title, string description, string path, Color accent) = cards[index];
            Panel card = new()
            {
                Dock = DockStyle.Fill,
                BackColor = Color.White,
                Margin = new(0, 0, 16, 16),
                Cursor = Cursors.Hand
            };
            Control icon = ReferenceUi.Icon("folder", accent, 42);
            icon.Location = new(22, 24);
            Label textTitle = ReferenceUi.Text(title, 15, true);
            textTitle.Location = new(22, 82);
            Label textDescription = ReferenceUi.Text(description, 9, false, ReferenceUi.Muted);
            textDescription.Location = new(22, 123);
            Label open = ReferenceUi.Text("열기 ›", 9, true, accent);
            open.Location = new(22, 165);
            card.Controls.AddRange([icon, textTitle, textDescription, open]);
            card.Click += async (_, _) => await navigate(path);
            // WinForms does not pass a child control's Click on to its parent. Without this loop,
            // clicks on the icon or labels would not navigate.
            foreach (Control child in card.Controls)
            {
                child.Click += async (_, _) => await navigate(path);
            }

            // Column is index % 2 and row is index / 2. Index 2 goes to column 0, row 1, so the
            // fourth cell always stays empty.
            grid.Controls.Add(card, index % 2, index / 2);
        }

        Controls.Add(grid);
        Controls.Add(head);
    }

    /// <summary>
    /// Searches the tree depth-first with exact string comparison. A node whose Children is null
    /// counts as having none, so the search ends there instead of failing.
    /// </summary>
    internal static bool HasMenu(string path, IEnumerable<ClientMenu> nodes) => nodes.Any(x =>
        x.Path == path || HasMenu(path, x.Children ?? []));
}
