/*
 * Builds the reception panel for an archive detail view and handles paging of the archive list.
 * BuildOnlineFormPanel takes values from the detail's extension data, passing the archive row's
 * own fields as the second argument to PreviewText. It lays them out in two rounded cards, a hero
 * card with an image and headline text and an overview card with a two-by-two fact grid, inside
 * one container. SizeChanged handlers on each card and on the container recompute child widths and
 * positions. LoadPageAsync stores the requested page and limit in shared fields before reloading.
 */
namespace IntegratedManagement.Client;

internal sealed partial class ServiceArchivePage : UserControl
{
    /// <summary>
    /// ToString returns only Label, so a list control that shows items by ToString displays the
    /// label rather than the record's full text.
    /// </summary>
    private sealed record Option(long? Id, string Label)
    {
        public override string ToString()
        {
            return Label;
        }
    }

    /// <summary>
    /// The returned container holds both cards, and its resize handler does the final layout, so
    /// the panel only settles once it has been added and resized.
    /// </summary>
    private Control BuildOnlineFormPanel(ArchiveDetail detail)
    {
        var row = detail.Archive;
        var values = detail.ExtensionData;
        var ownerLabel = PreviewText(values["진행_상황"], BuildArchiveOwner(row));
        var serviceEndLabel = PreviewText(values["말소일"], string.IsNullOrWhiteSpace(row.ServiceEndTime) ? "지정되지 않음" : row.ServiceEndTime);
        var hero = new CustomerRoundedPanel { Name = "archive.detail.receptionHero", BackColor = Color.White, CornerRadius = 18, Height = 232, Padding = new Padding(20) };
        var image = new PictureBox { Name = "archive.detail.receptionImage", SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.FromArgb(247, 250, 255), Location = new Point(20, 22), Size = new Size(138, 148) };
        var fallback = new Label { Text = row.Category == "특허" ? "💡" : "📋", Font = ReferenceUi.Font(40, true), ForeColor = Color.FromArgb(173, 191, 220), TextAlign = ContentAlignment.MiddleCenter, Bounds = image.Bounds, BackColor = image.BackColor };
        hero.Controls.AddRange([image, fallback]);
        var imageUrl = PreviewText(values["사진_첨부파일"], "");
        // The fallback icon stays visible unless an image URL is present, and the preview click
        // handler is attached only in that case.
        if (imageUrl is { Length: > 0 })
        {
            fallback.Visible = false;
            LoadArchiveImage(image, imageUrl);
            image.Cursor = Cursors.Hand;
            image.Click += async (_, _) =>
            {
                await this.preview("파일 보기", imageUrl);
            };
        }
        var title = ReferenceUi.Text(PreviewText(values["신청서_제목"], row.Name), 19, true);
        title.Location = new Point(178, 24);
        title.Name = "archive.detail.receptionImage.title";
        var type = ReferenceUi.Text(row.Category + (row.Type.Length > 0 ? " / " + row.Type : ""), 10, true, ReferenceUi.Blue);
        type.Location = new Point(180, 69);
        var number = ReferenceUi.Text("기록번호 " + row.ArchiveNumber, 9, false, ReferenceUi.Muted);
        number.Location = new Point(180, 105);
        var applicant = ReferenceUi.Text("신청인 " + PreviewText(values["상품명"], row.CustomerName), 9);
        applicant.Location = new Point(180, 139);
        var application = ReferenceUi.Text("접수번호 " + PreviewText(values["접수번호"], row.Number), 9);
        application.Location = new Point(180, 173);
        hero.Controls.AddRange([title, type, number, applicant, application]);
        hero.SizeChanged += (_, _) =>
        {
            // Worked example: a client width of 1000 gives side 178 and 1000-178-58 = 764, clamped
            // to 138; a width of 120 gives side 0 and 62, raised to 96, so the image width stays
            // between 96 and 138.
            var side = hero.ClientSize.Width > 850 ? 178 : 0;
            image.Bounds = new Rectangle(20, 22, Math.Min(138, Math.Max(96, hero.ClientSize.Width - side - 58)), 148);
            fallback.Bounds = image.Bounds;
            // Title width is the client width minus 218 with a floor of 160, so a 500-pixel card
            // gives 282.
            title.Bounds = new Rectangle(178, 24, Math.Max(160, hero.ClientSize.Width - 178 - 40), 30);
        };

        var overview = new CustomerRoundedPanel { Name = "archive.detail.receptionOverview", BackColor = Color.White, CornerRadius = 18, Height = 232, Padding = new Padding(18) };
        var side1 = ReferenceUi.Text("접수 정보", 11, true);
        side1.Location = new Point(18, 15);
        overview.Controls.Add(side1);
        var grid = new TableLayoutPanel { Location = new Point(14, 48), ColumnCount = 2, RowCount = 2, Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right, Width = 420, Height = 168 };
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        grid.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
        grid.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
        // The order of these four facts matters: index i also picks the value label's name, and
        // index 1 gets the larger red font while index 0 is colored by ownerColor.
        var facts = new[] { ("진행 상황", ownerLabel), ("말소일", FormatFactValue(serviceEndLabel, "-")), ("연결 구조 수", detail.RelatedOrders.Count + "건"), ("처리 직원", row.ManagerName.Length > 0 ? row.ManagerName : "미배정") };
        for (var i = 0; i < facts.Length; i++)
        {
            var fact = new CustomerRoundedPanel { Dock = DockStyle.Fill, BackColor = Color.FromArgb(248, 251, 255), CornerRadius = 12, Margin = new Padding(4), Padding = new Padding(10) };
            var factLabel = ReferenceUi.Text(facts[i].Item1, 8, false, ReferenceUi.Muted);
            factLabel.Location = new Point(10, 9);
            var value = new Label { Name = new[] { "registration", "serviceEnd", "relationCount", "owner" }[i], Text = facts[i].Item2, Font = ReferenceUi.Font(i == 1 ? 14 : 12, true), ForeColor = i == 1 ? Color.FromArgb(230, 83, 83) : i == 0 ? ownerColor(ownerLabel) : ReferenceUi.Ink, Location = new Point(10, 31), Height = 35, AutoEllipsis = true, Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right, Width = 175 };
            fact.Controls.AddRange([factLabel, value]);
            fact.SizeChanged += (_, _) => value.Width = Math.Max(40, fact.ClientSize.Width - 20);
            // Index to cell: 0 goes to column 0, row 0; 1 to column 1, row 0; 2 to column 0, row
            // 1; 3 to column 1, row 1.
            grid.Controls.Add(fact, i % 2, i / 2);
        }
        overview.Controls.Add(grid);
        overview.SizeChanged += (_, _) =>
        {
            // Reapplies the per-fact width rule, client width minus 20 with a floor of 40, to
            // every fact panel whose second child is its value label.
            foreach (Control control in grid.Controls) if (control is CustomerRoundedPanel fact && fact.Controls.Count == 2) fact.Controls[1].Width = Math.Max(40, fact.ClientSize.Width - 20);
        };

        var container = new Panel { Name = "archive.detail.receptionPanel", Height = 246, Width = 1000, Margin = Padding.Empty };
        container.Controls.AddRange([hero, overview]);
        container.SizeChanged += (_, _) =>
        {
            // Width is forced from _densePageWidth with a 760 floor. When the handler runs again
            // it computes the same width, so the layout settles.
            container.Width = Math.Max(760, _densePageWidth - 34);
            // Example: a client width of 1000 gives overview (1000-16)/2 = 492 and hero 492, and
            // integer division gives any odd pixel to the hero.
            overview.Width = (container.ClientSize.Width - 16) / 2;
            hero.Width = container.ClientSize.Width - overview.Width - 16;
            overview.Left = hero.Right + 16;
        };
        return container;
    }

    /// <summary>
    /// The page and limit fields are set before LoadVisiblePageAsync runs, and the scroll position
    /// is reset only after the load has been awaited.
    /// </summary>
    private async Task LoadPageAsync(int page, int limit)
    {
        _page = page; _limit = limit;
        await LoadVisiblePageAsync();
        _list.AutoScrollPosition = Point.Empty;
    }
}
