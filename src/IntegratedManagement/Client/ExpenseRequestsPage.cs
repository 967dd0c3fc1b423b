/*
 * A WinForms page that lists expense requests, with layouts chosen by the mode string: "approval",
 * "finance" and "accounting" are handled specially, and any other value, such as the default
 * "request", gets the general layout. The constructor builds stacked cards in a one-column shell.
 * LoadDataAsync is the central refresh: it reads the filter controls, fetches per-status totals
 * and the current page from ClientApi, and rebinds the grid. Grid handlers format and hand-paint
 * cells and map clicks in the actions cell to edit, delete, pay, export, approve or reject. Clicks
 * elsewhere open the inline detail view from OpenDetailAsync, whose buttons and dialogs call
 * LoadDataAsync again after each change.
 */
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.Text;
using System.Text.Json;
using InventoryManagement;
using static IntegratedManagement.Client.ExpenseRequestText;

namespace IntegratedManagement.Client;

internal sealed class ExpenseRequestsPage : UserControl
{
    /// <summary>
    /// Status values sent to the API, one per tab. Index i here must match StatusLabels[i] and
    /// _tabs[i], because SelectTab and LoadDataAsync pair these arrays by position. Index 0 is read
    /// as the unfiltered total.
    /// </summary>
    private static readonly string[] Statuses =
    [
        StatusAll.Text(),
        StatusPending.Text(),
        StatusApproved.Text(),
        StatusRejected.Text(),
        StatusPaid.Text()
    ];

    /// <summary>
    /// Captions for the five tabs, parallel to Statuses. LoadDataAsync appends each status's count
    /// to the caption at the same index, so reordering one array without the other mislabels the
    /// tabs.
    /// </summary>
    private static readonly string[] StatusLabels =
[
    ToolbarAll.Text(),
    PendingLabel.Text(),
    ApprovedLabel.Text(),
    RejectedLabel.Text(),
    PaidLabel.Text()
];

    private readonly ClientApi _api;
    /// <summary>
    /// Paging control. Its Changed event writes the new page and limit into _page and _limit and
    /// reloads, and LoadDataAsync pushes the server total back into it.
    /// </summary>
    private readonly ReferencePager _pager = new();
    private readonly Label _listCount = ReferenceUi.Text(
        ListCountInitial.Text(), 9, false, ReferenceUi.Muted);
    /// <summary>
    /// Layout selector fixed at construction. Branches compare it with "approval", "finance" and
    /// "accounting", and any other value takes the general branches.
    /// </summary>
    private readonly string _mode;
    private readonly DataGridView _grid = new();
    /// <summary>
    /// Set only in accounting mode, together with _requestTableCard and _requestTableRow.
    /// FitRequestTable returns early until all three are set, which limits table resizing to that
    /// mode.
    /// </summary>
    private TableLayoutPanel? _requestShell;
    private Panel? _requestTableCard;
    private int _requestTableRow = -1;
    /// <summary>
    /// Fixed height of every accounting-mode grid row. FitRequestTable multiplies it by the row
    /// count to size the card, so changing it changes the whole table height.
    /// </summary>
    private const int RequestRowHeight = 62;
    /// <summary>
    /// Created on first use from the header font in ConfigureDetailGrid and reused for cells and
    /// painted action labels. Both detail fonts are disposed with the page.
    /// </summary>
    private Font? _detailFont;
    private Font? _detailAmountFont;
    private readonly ComboBox _applicant = Combo(ApplicantLabel.Text());
    private readonly ComboBox _customer = new ExpenseCustomerFilter();
    private readonly ComboBox _subject = Combo(SubjectLabel.Text());
    private readonly ExpenseDateFilter _start = new()
    { Placeholder = ChooseStartTime.Text(), Width = 132 };
    private readonly ExpenseDateFilter _end = new()
    { Placeholder = ChooseEndTime.Text(), Width = 132 };
    private readonly ExpenseKeywordFilter _keyword = new()
    { PlaceholderText = PurposeLabel.Text(), Width = 170 };
    private readonly Label _allCount = Count();
    private readonly Label _pendingCount = Count();
    private readonly Label _approvedCount = Count();
    private readonly Label _amount = Count();
    private readonly Label _totalLabel = new()
    {
        AutoSize = true,
        ForeColor = Color.FromArgb(100, 116, 139)
    };
    private readonly Button _previous = Button(PreviousPageLabel.Text(), false);
    private readonly Button _next = Button(NextPageLabel.Text(), false);
    private readonly Button[] _tabs = new Button[5];
    /// <summary>
    /// Current status filter. It must equal one of the Statuses entries for SelectTab to highlight
    /// a tab.
    /// </summary>
    private string _status = StatusAll.Text();
    /// <summary>
    /// One-based page number and page size sent with the list request. The pager can change both.
    /// </summary>
    private int _page = 1, _limit = 10;
    private long _total;
    /// <summary>
    /// Subject options cached after a load. LoadDataAsync fetches them again whenever this list is
    /// empty.
    /// </summary>
    private List<FinanceSubjectRow> _subjects = [];
    /// <summary>
    /// Guards the one-time load of applicant names. Finance mode skips that load.
    /// </summary>
    private bool _applicantsLoaded;
    /// <summary>
    /// Incremented on each keystroke in the customer box. A search result is dropped if the counter
    /// has changed since the request began, so only the latest text fills the list.
    /// </summary>
    private int _customerSearchVersion;
    /// <summary>
    /// Debounce timer for the customer search. Each keystroke restarts it, so a search runs 300 ms
    /// after typing stops.
    /// </summary>
    private readonly System.Windows.Forms.Timer _customerSearchTimer =
        new() { Interval = 300 };

    /// <summary>
    /// Optional callback awaited after the editor dialog returns OK, before the list reloads.
    /// </summary>
    internal Func<Task>? RefreshNotifications { get; init; }

    /// <summary>
    /// Builds the cards for the chosen mode, collects them in parts and adds them row by row to a
    /// one-column shell. Nothing is fetched here, so the grid and counts stay empty until
    /// LoadDataAsync runs.
    /// </summary>
    public ExpenseRequestsPage(ClientApi api, string mode = "request")
    {
        _api = api;
        _mode = mode;
        // Each mode opens on its own status: approval on StatusPending, finance on StatusApproved,
        // all others on StatusAll. The reset handler repeats this rule and must stay in step with
        // it.
        _status = mode == "approval" ? StatusPending.Text() :
            mode == "finance" ? StatusApproved.Text() : StatusAll.Text();
        Tag = ExpenseRequestsTag.Text();
        BackColor = ReferenceUi.Background;
        // Accounting mode uses 12-pixel page padding and 10-pixel gaps between cards. Other modes
        // use 20 and 18.
        Padding = new Padding(mode == "accounting" ? 12 : 20);
        AutoScroll = true;
        var shell = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            ColumnCount = 1,
            Margin = Padding.Empty,
            Padding = Padding.Empty
        };
        // Only accounting mode keeps the shell, because only that mode resizes the table row after
        // loading.
        if (mode == "accounting")
        {
            _requestShell = shell;
        }
        shell.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        // Cards in top-to-bottom order. Each element's index becomes its shell row, and the
        // accounting row-height table below relies on this order.
        var parts = new List<Control>();
        // Approval mode puts a gradient banner first. Accounting adds its workbench and metric
        // cards instead, and other modes add nothing here.
        if (mode == "approval")
        {
            var header = new ReferenceGradientPanel
            {
                Height = 126,
                Dock = DockStyle.Top,
                CornerRadius = 14,
                BackColor = ReferenceUi.Background
            };
            var icon = ReferenceUi.Icon(RequestsIcon.Text(),
                Color.FromArgb(148, 148, 235), 34);
            icon.Location = new Point(38, 44);
            var title = ReferenceUi.Text(ApprovalTitle.Text(), 22, true, Color.White);
            title.Location = new Point(88, 38);
            var subtitle = ReferenceUi.Text(ApprovalSubtitle.Text(), 11, false, Color.FromArgb(225, 225, 255));
            subtitle.Location = new Point(298, 53);
            header.Controls.AddRange([icon, title, subtitle]);
            parts.Add(header);
        }
        else if (mode == "accounting")
        {
            // Accounting workbench strip: a caption block on the left and the new-request button
            // aligned right.
            var actions = ReferenceUi.Card(70, 18);
            actions.BackColor = Color.FromArgb(247, 250, 255);
            var actionTitle = ReferenceUi.Text(WorkbenchTitle.Text(), 8, true, ReferenceUi.Muted);
            actionTitle.Location = new Point(18, 8);
            var actionValue = ReferenceUi.Text(WorkbenchValue.Text(), 15, true);
            actionValue.Location = new Point(18, 25);
            var actionHint = ReferenceUi.Text(WorkbenchHint.Text(), 8, false, ReferenceUi.Muted);
            actionHint.Location = new Point(18, 49);
            actions.Controls.AddRange([actionTitle, actionValue, actionHint]);
            // The create button takes its state from the server's action policy for
            // CreateExpenseAction. A click opens the editor with no row, which means a new
            // request.
            var newButton = RolePermissionUi.ApplyActionPolicy(ReferenceUi.Button(
                NewRequestLabel.Text(), true, 110),
                _api.GetActionPolicy(CreateExpenseAction.Text()));
            newButton.Click += async (_, _) => await ShowEditorAsync();
            ReferenceUi.Right(actions, newButton);
            parts.Add(actions);

            // Four metric tiles that LoadDataAsync fills: the count for all statuses, the pending
            // count, the approved count and the amount for all statuses.
            var statistics = ReferenceUi.Card(100, 18);
            statistics.Padding = new Padding(8);
            var metricGrid = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 4,
                RowCount = 1
            };
            // Four equal 25 percent columns, one per tile.
            for (var column = 0; column < 4; column++)
            {
                metricGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25));
            }
            Metric(metricGrid, 0, ToolbarAll.Text(), _allCount, Color.FromArgb(90, 149, 245));
            Metric(metricGrid, 1, PendingLabel.Text(), _pendingCount, Color.FromArgb(250, 193, 83));
            Metric(metricGrid, 2, ApprovedCaption.Text(), _approvedCount, Color.FromArgb(91, 201, 143));
            Metric(metricGrid, 3, AmountCaption.Text(), _amount, Color.FromArgb(170, 134, 239));
            statistics.Controls.Add(metricGrid);
            parts.Add(statistics);
        }

        // The filter card heights per mode (150 approval, 174 finance, 80 otherwise) reappear as
        // controlsHeight in the wrap observer below and must stay equal to them.
        var filters = ReferenceUi.Card(mode == "approval" ? 150 : mode == "finance" ? 174 : 80,
            mode == "accounting" ? 14 : 12);
        var row = ReferenceUi.Flow(50);
        row.Dock = DockStyle.Fill;
        row.Padding = new Padding(0, 0, 0, 0);
        // Approval filters: a section title on top, then the applicant box and a period caption
        // placed before the shared date pickers.
        if (mode == "approval")
        {
            var block = ReferenceUi.Text(PendingHandling.Text(), 12, true);
            block.Dock = DockStyle.Top;
            block.AutoSize = false;
            block.Height = 48;
            // The Fill row is added before the Top title, so the title is docked first and the row
            // fills the space left below it.
            filters.Controls.Add(row);
            filters.Controls.Add(block);
            row.Controls.Add(new Label
            {
                Text = ApplicantHeader.Text(),
                AutoSize = true,
                Margin = new Padding(0, 8, 12, 0),
                ForeColor = ReferenceUi.Muted
            });
            _applicant.Width = 180;
            row.Controls.Add(_applicant);
            row.Controls.Add(new Label
            {
                Text = ApprovalPeriodLabel.Text(),
                AutoSize = true,
                Margin = new Padding(32, 8, 12, 0),
                ForeColor = ReferenceUi.Muted
            });
        }
        else if (mode == "accounting")
        {
            // Accounting mode puts the applicant, customer and subject boxes in the row with no
            // caption labels and no section title.
            row.Controls.AddRange([_applicant, _customer, _subject]);
        }
        else
        {
            // Request and finance modes share a large section title and a keyword caption.
            var block = ReferenceUi.Text(AllRequests.Text(), 17, true);
            block.Dock = DockStyle.Top;
            block.AutoSize = false;
            block.Height = 62;
            filters.Controls.Add(row);
            filters.Controls.Add(block);
            row.Controls.Add(new Label
            {
                Text = KeywordLabel.Text(),
                AutoSize = true,
                Margin = new Padding(0, 8, 14, 0)
            });
            _keyword.Width = 200;
            _keyword.PlaceholderText = SearchKeywordHint.Text();
        }
        // Both date pickers start unchecked, which LoadDataAsync reads as no date bound.
        _start.Checked = _end.Checked = false;
        _start.Width = _end.Width = 132;
        // The applicant box is wider in approval mode, where it sits alone behind its caption.
        _applicant.Width = mode == "approval" ? 180 : 104;
        _customer.Width = 126;
        _subject.Width = 100;
        // This overrides the 200 set in the general branch above: 300 in finance mode, 130 in
        // every other mode.
        _keyword.Width = mode == "finance" ? 300 : 130;
        _start.Font = _end.Font = ReferenceUi.Font(9);
        _keyword.Font = ReferenceUi.Font(9);
        _keyword.AutoSize = false;
        _keyword.TextAlign = HorizontalAlignment.Center;
        // The keyword box and date pickers copy the applicant box height so the controls in the
        // row line up.
        _keyword.Height = _applicant.Height;
        _start.Height = _end.Height = _applicant.Height;
        // Finance mode has no date range. Other modes get the start picker, a separator caption
        // and the end picker.
        if (mode != "finance")
        {
            row.Controls.AddRange([
                _start,
                new Label
                {
                    Text = DateUnitTitle.Text(),
                    AutoSize = true,
                    Margin = new Padding(10, 8, 10, 0)
                },
                _end
            ]);
        }
        // Approval mode leaves the keyword box out of the row.
        if (mode != "approval")
        {
            row.Controls.Add(_keyword);
        }
        var query = ReferenceUi.Button(mode == "accounting" ? QueryLabel.Text() : SearchButton.Text(), true,
            mode == "approval" ? 90 : 74);
        var reset = ReferenceUi.Button(ResetFilters.Text(), false, 74);
        // A search always goes back to page 1, so a narrower filter cannot leave the view past the
        // last page.
        query.Click += async (_, _) =>
        {
            _page = 1; await LoadDataAsync();
        };
        // Reset puts each combo back to its placeholder text, which Normalized treats as no
        // filter. It also clears the customer suggestions, unchecks both dates, restores the
        // mode's starting status and reloads from page 1.
        reset.Click += async (_, _) =>
        {
            _applicant.SelectedIndex = -1;
            _applicant.Text = ApplicantLabel.Text();
            _customer.SelectedIndex = -1;
            _customer.Items.Clear();
            _customer.Text = CustomerFilterLabel.Text();
            _subject.SelectedIndex = -1;
            _subject.Text = SubjectLabel.Text();
            _start.Checked = _end.Checked = false;
            _keyword.Clear();
            _status = mode == "approval" ? StatusPending.Text() :
                mode == "finance" ? StatusApproved.Text() : StatusAll.Text();
            _page = 1;
            SelectTab();
            await LoadDataAsync();
        };
        row.Controls.AddRange([query, reset]);
        // The accounting branch above added no title and did not add the row, so the row joins the
        // card only here.
        if (mode == "accounting")
        {
            filters.Controls.Add(row);
        }
        if (mode == "approval")
        {
            query.BackColor = Color.FromArgb(113, 112, 231);
            query.FlatAppearance.BorderColor = query.BackColor;
        }
        parts.Add(filters);

        // Status tabs are built, highlighted and counted in every mode, but their card is added to
        // the page only in accounting mode.
        var tabCard = ReferenceUi.Card(50, 18);
        tabCard.Padding = new Padding(14, 6, 14, 6);
        var tabRow = ReferenceUi.Flow(50);
        tabRow.Dock = DockStyle.Fill;
        for (var index = 0; index < 5; index++)
        {
            // Copies the loop index so that each click handler keeps its own tab position.
            var item = index;
            var tab = ReferenceUi.Button(StatusLabels[item], false, 88);
            tab.AutoSize = true;
            tab.Click += async (_, _) =>
            {
                _status = Statuses[item]; _page = 1;
                SelectTab();
                await LoadDataAsync();
            };
            _tabs[item] = tab;
            tabRow.Controls.Add(tab);
        }
        tabCard.Controls.Add(tabRow);
        if (mode == "accounting")
        {
            parts.Add(tabCard);
        }

        // The table card starts at 730 in accounting mode. That equals FitRequestTable's 110 + 10
        // × 62 for a page of ten rows.
        var card = ReferenceUi.Card(mode == "accounting" ? 730 : 290,
            mode == "accounting" ? 14 : 12);
        card.Padding = new Padding(12, 8, 12, 8);
        if (mode == "accounting")
        {
            _requestTableCard = card;
        }
        // Columns and handlers are set up before the grid joins the card. They depend on _mode
        // being assigned already.
        ConfigureGrid();
        card.Controls.Add(_grid);
        card.Controls.Add(_pager);
        // A pager change keeps the current filters and status. Only the page and limit move.
        _pager.Changed += async (page, limit) =>
        {
            _page = page;
            _limit = limit;
            await LoadDataAsync();
        };
        // Outside accounting mode the table gets a title strip. The total count under the title is
        // visible only in approval mode.
        if (mode != "accounting")
        {
            var tableFooter = new Panel
            {
                Dock = DockStyle.Top,
                Height = 76,
                BackColor = Color.White
            };
            var tableLabel = ReferenceUi.Text(
                mode == "approval" ? RequestList.Text() : RequestTableTitle.Text(),
                13, true);
            tableLabel.Location = new Point(0, 7);
            tableFooter.Controls.Add(tableLabel);
            _listCount.Location = new Point(0, 37);
            _listCount.Visible = mode == "approval";
            tableFooter.Controls.Add(_listCount);
            card.Controls.Add(tableFooter);
        }
        parts.Add(card);

        // Every card fills its cell. Its row gets an absolute height of the card height plus the
        // card's bottom margin.
        for (var partIndex = 0; partIndex < parts.Count; partIndex++)
        {
            var block = parts[partIndex];
            block.Dock = DockStyle.Fill;
            block.Margin = new Padding(0, 0, 0, mode == "accounting" ? 10 : 18);
            if (mode == "accounting")
            {
                // Accounting heights by position: workbench 70, metrics 100, filters 80, tabs 50,
                // matching the Card sizes used above. Any other index gets 0.
                var rowHeight = partIndex switch
                {
                    0 => 70,
                    1 => 100,
                    2 => 80,
                    3 => 50,
                    _ => 0
                };
                // The last part is the table card. Its row index is stored so FitRequestTable can
                // resize that row after each load.
                if (partIndex == parts.Count - 1)
                {
                    _requestTableRow = partIndex;
                    shell.RowStyles.Add(new RowStyle(SizeType.Absolute, card.Height + 10));
                }
                else
                {
                    shell.RowStyles.Add(new RowStyle(SizeType.Absolute, rowHeight + 10));
                }
            }
            else
            {
                // General modes size each row from the block's height at this moment plus the
                // 18-pixel gap.
                shell.RowStyles.Add(new RowStyle(SizeType.Absolute, block.Height + 18));
            }
            shell.Controls.Add(block, 0, partIndex);
        }
        Controls.Add(shell);
        // Paints the tabs for the starting status before any data arrives.
        SelectTab();
        _customer.DisplayMember = NameMember.Text();
        _customer.DropDownWidth = 420;
        _customer.IntegralHeight = false;
        _customer.DropDownHeight = 240;
        // Typing in the customer box does not search at once. It marks older searches as stale and
        // restarts the debounce timer.
        _customer.TextUpdate += (_, _) =>
        {
            _customerSearchVersion++;
            _customerSearchTimer.Stop();
            _customerSearchTimer.Start();
        };
        // Runs once per pause in typing. The timer is stopped first so it does not fire again
        // while the request is pending.
        _customerSearchTimer.Tick += async (_, _) =>
        {
            _customerSearchTimer.Stop();
            var version = _customerSearchVersion;
            var text = Normalized(_customer, CustomerFilterLabel.Text());
            // An empty box, or one that still shows its placeholder, sends no request and keeps
            // the current suggestions.
            if (text.Length == 0)
            {
                return;
            }
            try
            {
                var options = await _api.GetExpenseCustomerOptionsAsync(text);
                // The page may have closed, or the user may have typed again, during the await. In
                // either case these results are dropped.
                if (IsDisposed || version != _customerSearchVersion)
                {
                    return;
                }
                // The items are replaced inside BeginUpdate/EndUpdate. The typed text and caret
                // position are then written back so the user's input survives the swap.
                _customer.DroppedDown = false;
                _customer.BeginUpdate();
                _customer.Items.Clear();
                _customer.Items.AddRange(options.Cast<object>().ToArray());
                _customer.Text = text;
                _customer.SelectionStart = text.Length;
                _customer.EndUpdate();
                // The list opens only while the box has focus and at least one match came back.
                // Clearing the selection and resetting the text and caret once more keeps the
                // input as typed with the list open.
                if (_customer.Focused && options.Count > 0)
                {
                    _customer.DroppedDown = true;
                    _customer.SelectedIndex = -1;
                    _customer.Text = text;
                    _customer.SelectionStart = text.Length;
                    _customer.SelectionLength = 0;
                }
            }
            catch (Exception)
            {
                // Search failure must not alter the current page state.
            }
        };
        // The debounce timer is disposed together with the page.
        Disposed += (_, _) => _customerSearchTimer.Dispose();
        // When the filter row wraps onto more lines, its shell row grows. The height is the larger
        // of the mode's base card height and the wrapped controls plus the title (48 approval, 62
        // request or finance, 0 accounting) plus card padding; the card margin is then added.
        // Example in approval mode: wrapped height 114 and padding 24 give max(150, 114 + 48 + 24)
        // = 186, plus the 18 margin, 204.
        ReferenceUi.ObserveWrappedFlow(row, () =>
        {
            var rowHeight = mode == "approval" ? 48 : mode == "accounting" ? 0 : 62;
            var controlsHeight = mode == "approval" ? 150 :
                mode == "finance" ? 174 : 80;
            shell.RowStyles[parts.IndexOf(filters)].Height =
                Math.Max(controlsHeight,
                    ReferenceUi.WrappedFlowHeight(row, 38) +
                    rowHeight + filters.Padding.Vertical) + filters.Margin.Vertical;
        });
    }

    /// <summary>
    /// Filter combo built with its placeholder text. Reset writes the same text back, and
    /// Normalized treats it as no filter.
    /// </summary>
    private static ComboBox Combo(string empty) => new ExpenseFormCombo(empty)
    {
        CenterText = true,
        ItemHeight = 19,
        IntegralHeight = false,
        DropDownHeight = 240,
        DropDownWidth = 180
    };

    /// <summary>
    /// Large bold number label used by the four metric tiles.
    /// </summary>
    private static Label Count() => new()
    {
        AutoSize = true,
        Font = new Font(MainFontFamily.Text(), 17, FontStyle.Bold),
        ForeColor = Color.FromArgb(30, 41, 59)
    };

    private static Panel Section(DockStyle dock, int height) => new CustomerRoundedPanel
    {
        CornerRadius = 14,
        Dock = dock,
        Height = height,
        BackColor = Color.White,
        Margin = new Padding(0, 0, 0, 10),
        Padding = new Padding(10)
    };

    /// <summary>
    /// Builds one metric tile in the given column of the metrics table. The column index picks the
    /// background and the icon from four-entry arrays, so it must be 0 to 3.
    /// </summary>
    private static void Metric(TableLayoutPanel table, int column, string caption,
        Label value, Color color)
    {
        Color[] backgrounds =
        [
            Color.FromArgb(240, 245, 255),
            Color.FromArgb(255, 249, 237),
            Color.FromArgb(238, 251, 244),
            Color.FromArgb(247, 242, 255)
        ];
        var card = new CustomerRoundedPanel
        {
            CornerRadius = 14,
            Dock = DockStyle.Fill,
            BackColor = backgrounds[column],
            Margin = new Padding(0, 0, 12, 0),
            Padding = new Padding(16, 10, 12, 8)
        };
        value.Location = new Point(18, 12);
        card.Controls.Add(value);
        card.Controls.Add(new Label
        {
            Text = caption,
            AutoSize = true,
            ForeColor = Color.FromArgb(100, 116, 139),
            Location = new Point(19, 55)
        });
        string[] icons =
        [
            RequestsIcon.Text(),
            PendingIcon.Text(),
            ApprovedIcon.Text(),
            AmountIcon.Text()
        ];
        var icon = ReferenceUi.Icon(icons[column], color, 38);
        icon.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        card.Controls.Add(icon);
        // On each resize the icon is kept near the right edge and hidden below 260 pixels. The
        // value font drops from 17 to 14 points below 240, so narrow tiles still fit the number.
        card.Resize += (_, _) =>
        {
            icon.Location = new Point(card.ClientSize.Width - 54, 22);
            icon.Visible = card.ClientSize.Width >= 260;
            value.Font = new Font(MainFontFamily.Text(),
                card.ClientSize.Width < 240 ? 14 : 17, FontStyle.Bold);
        };
        table.Controls.Add(card, column, 0);
    }

    /// <summary>
    /// Small fixed-size button: white text on blue when primary, dark text on white otherwise. The
    /// payment dialog's save button is built with it.
    /// </summary>
    private static Button Button(string text, bool primary) => new()
    {
        Text = text,
        Height = 32,
        Width = 78,
        FlatStyle = FlatStyle.Flat,
        BackColor = primary ? Color.FromArgb(37, 99, 235) : Color.White,
        ForeColor = primary ? Color.White : Color.FromArgb(55, 65, 81),
        Font = new Font(MainFontFamily.Text(), 9),
        FlatAppearance = { BorderColor = Color.FromArgb(203, 213, 225) }
    };

    /// <summary>
    /// Highlights the tab whose Statuses entry equals _status and gives the rest neutral colors. A
    /// _status that matches no entry leaves every tab neutral.
    /// </summary>
    private void SelectTab()
    {
        for (var index = 0; index < _tabs.Length; index++)
        {
            var selected = Statuses[index] == _status;
            _tabs[index].BackColor = selected
                ? Color.FromArgb(47, 115, 246)
                : Color.FromArgb(244, 247, 252);
            _tabs[index].ForeColor = selected ? Color.White : Color.FromArgb(71, 85, 105);
            _tabs[index].FlatAppearance.BorderColor = selected
                ? Color.FromArgb(147, 197, 253)
                : Color.FromArgb(226, 232, 240);
        }
    }

    /// <summary>
    /// Adds the mode's columns and all grid handlers. Columns are bound by DataPropertyName, and
    /// the handlers find columns by that property name, not by position.
    /// </summary>
    private void ConfigureGrid()
    {
        ReferenceUi.Grid(_grid, _mode == "accounting" ? 38 : 48);
        if (_mode == "accounting")
        {
            // Accounting mode has no scroll bars, because FitRequestTable grows the card to hold
            // every row.
            _grid.ScrollBars = ScrollBars.None;
            _grid.CellBorderStyle = DataGridViewCellBorderStyle.None;
            // Cell borders are off, so a one-pixel line is drawn along each row's bottom edge to
            // separate the rows.
            _grid.RowPostPaint += (_, eventArgs) =>
            {
                using var pen = new Pen(Color.FromArgb(235, 238, 245));
                eventArgs.Graphics.DrawLine(pen, eventArgs.RowBounds.Left,
                    eventArgs.RowBounds.Bottom - 1, eventArgs.RowBounds.Right,
                    eventArgs.RowBounds.Bottom - 1);
            };
            _grid.DefaultCellStyle.Font = ReferenceUi.Font(9);
            _grid.DefaultCellStyle.Padding = new Padding(6, 2, 6, 2);
            _grid.DefaultCellStyle.BackColor = Color.White;
            _grid.AlternatingRowsDefaultCellStyle.BackColor = Color.FromArgb(248, 249, 251);
            // Accounting columns. Fill weights split the width in proportion, so the customer
            // column gets 2.75 times the subject column (256.667 vs 93.333).
            Column(SubjectNameProperty.Text(), SubjectLabel.Text(), 93.333F);
            Column(PurposeProperty.Text(), PurposeLabel.Text(), 180);
            Column(ApplicantNameProperty.Text(), ApplicantColumnHeader.Text(), 100);
            Column(CustomerNameProperty.Text(), CustomerColumnHeader.Text(), 256.667F);
            Column(AmountProperty.Text(), AmountColumnHeader.Text(), 110);
            Column(StatusProperty.Text(), StatusColumnHeader.Text(), 92);
            Column(ActionsProperty.Text(), ActionsColumnHeader.Text(), 116);
            // Indexes 2 and 3 are the applicant and customer columns, which carry two-part text.
            // Keep these indexes in step with the column order above.
            _grid.Columns[2].DefaultCellStyle.WrapMode = DataGridViewTriState.True;
            _grid.Columns[3].DefaultCellStyle.WrapMode = DataGridViewTriState.True;
        }
        else
        {
            // General columns. Approval adds the customer column captioned BudgetInfo, finance
            // adds payment account and date, and the created and actions columns differ in width
            // by mode.
            Column(IdProperty.Text(), IdColumnHeader.Text(), 80);
            Column(ApplicantNameProperty.Text(), ApplicantHeader.Text(), 120);
            Column(AmountProperty.Text(), RequestedAmount.Text(), 110);
            Column(SubjectNameProperty.Text(), SubjectLabel.Text(), 100);
            if (_mode == "approval") Column(CustomerNameProperty.Text(), BudgetInfo.Text(), 150);
            Column(PurposeProperty.Text(), PurposeLabel.Text(), 160);
            Column(StatusProperty.Text(), StatusColumnHeader.Text(), 100);
            if (_mode == "finance")
            {
                Column(PaymentAccountProperty.Text(), PaymentAccountHeader.Text(), 150);
                Column(PaymentDateProperty.Text(), PaymentTimeTitle.Text(), 120);
            }
            Column(CreatedAtProperty.Text(), CreatedAtHeader.Text(),
                _mode == "approval" ? 110 : 180);
            Column(ActionsProperty.Text(), ActionsColumnHeader.Text(),
                _mode == "approval" ? 250 : 230);
        }
        ReferenceUi.Empty(_grid, NoData.Text());
        // Called once now so the fonts exist before any painting. It runs again after each
        // binding, because new rows need their amount styles applied.
        ConfigureDetailGrid();
        _grid.DataBindingComplete += (_, _) =>
        {
            ConfigureDetailGrid();
            ApplyRowHeight();
        };
        // The two detail fonts live as long as the page.
        Disposed += (_, _) =>
        {
            _detailFont?.Dispose();
            _detailAmountFont?.Dispose();
        };
        // Turns bound values into display text. Each check is keyed by the column's property name
        // and stands alone. Rows not bound to an ExpenseRequestRow are left as they are.
        _grid.CellFormatting += (_, eventArgs) =>
        {
            // Header cells arrive with index -1 and are skipped. The range check guards the Rows
            // lookup below.
            if (eventArgs.RowIndex < 0 || eventArgs.ColumnIndex < 0 ||
                eventArgs.RowIndex >= _grid.Rows.Count)
            {
                return;
            }
            if (_grid.Rows[eventArgs.RowIndex].DataBoundItem is not ExpenseRequestRow record)
            {
                return;
            }
            var property = _grid.Columns[eventArgs.ColumnIndex].DataPropertyName;
            if (property == AmountProperty.Text())
            {
                // Amounts show the Yuan prefix followed by the number in MoneyFormat.
                eventArgs.Value = Yuan.Text() + record.Amount.ToString(MoneyFormat.Text());
            }
            if (property == StatusProperty.Text())
            {
                eventArgs.Value = DescribeStatus(record.Status);
            }
            // In accounting mode the applicant and customer cells also get combined text joined by
            // ValueSeparator. CellPainting draws these two cells itself, so this text is the cell
            // value and is not what appears on screen.
            if (_mode == "accounting" && property == ApplicantNameProperty.Text())
            {
                eventArgs.Value = record.ApplicantName + ValueSeparator.Text() + record.RequestDate;
            }
            if (_mode == "accounting" && property == CustomerNameProperty.Text())
            {
                eventArgs.Value = (string.IsNullOrWhiteSpace(record.CustomerName)
                    ? EmptyPlaceholder.Text() : record.CustomerName) + ValueSeparator.Text() +
                    (string.IsNullOrWhiteSpace(record.OrderName)
                        ? EmptyPlaceholder.Text() : record.OrderName);
            }
            // Approval mode shows only the first ten characters of the creation time. Math.Min
            // caps the slice, so a 7-character value is kept whole.
            if (property == CreatedAtProperty.Text() && _mode == "approval")
            {
                eventArgs.Value = record.CreatedAt[..Math.Min(10, record.CreatedAt.Length)];
            }
            // The actions value is cleared because CellPainting draws the labels instead.
            if (property == ActionsProperty.Text())
            {
                eventArgs.Value = EmptyText.Text();
            }
        };
        // Custom painting covers accounting's two-line applicant and customer cells, a status
        // badge in every mode, and the text labels in the actions cell. All other cells fall
        // through to default painting.
        _grid.CellPainting += (_, eventArgs) =>
        {
            if (eventArgs.RowIndex < 0 || eventArgs.ColumnIndex < 0 ||
                eventArgs.RowIndex >= _grid.Rows.Count ||
                eventArgs.ColumnIndex >= _grid.Columns.Count)
            {
                return;
            }
            if (_grid.Rows[eventArgs.RowIndex].DataBoundItem is not ExpenseRequestRow record)
            {
                return;
            }
            var property = _grid.Columns[eventArgs.ColumnIndex].DataPropertyName;
            // The two composite accounting columns go to dedicated painters, which set Handled
            // themselves.
            if (_mode == "accounting" && property == CustomerNameProperty.Text())
            {
                PaintCustomerSalesOrder(eventArgs, record);
                return;
            }
            if (_mode == "accounting" && property == ApplicantNameProperty.Text())
            {
                PaintRequester(eventArgs, record);
                return;
            }
            // Paid requests get a grey badge. Every other status gets the blue pair.
            if (property == StatusProperty.Text())
            {
                ReferenceUi.Badge(eventArgs, DescribeStatus(record.Status),
                    record.Status == StatusPaid.Text()
                        ? Color.FromArgb(150, 153, 160)
                        : ReferenceUi.Blue,
                    record.Status == StatusPaid.Text()
                        ? Color.FromArgb(245, 245, 247) : Color.FromArgb(237, 245, 255));
                return;
            }
            if (property != ActionsProperty.Text())
            {
                return;
            }
            // The actions cell background is painted first, because Handled stops the grid from
            // painting this cell at all.
            eventArgs.PaintBackground(eventArgs.CellBounds, true);
            // Labels come from the row's own flags: approval shows ApprovalActions when
            // CanApprove, finance shows PaymentActions when CanPay, and other modes pick edit,
            // delete, both or neither.
            var actions = _mode == "approval"
                ? (record.CanApprove ? ApprovalActions.Text() : ApprovalViewAction.Text())
                : _mode == "finance"
                    ? (record.CanPay ? PaymentActions.Text() : PaymentViewActions.Text())
                    : record.CanEdit && record.CanDelete ? EditDeleteActions.Text()
                        : record.CanEdit ? EditLabel.Text()
                        : record.CanDelete ? DeleteOnlyAction.Text() : EmptyText.Text();
            // The label string is split on ActionSeparator, and the cell is divided into equal
            // slices, one per label. The click handler maps clicks to halves or thirds, so label
            // counts and click zones must agree.
            var labels = actions.Split(ActionSeparator.Text(), StringSplitOptions.RemoveEmptyEntries);
            for (var actionIndex = 0; actionIndex < labels.Length; actionIndex++)
            {
                // Slice positions use integer math on the full width. For a 250-pixel cell with
                // three labels, slices start at 0, 83 and 166 and each is 83 wide.
                var actionRectangle = new Rectangle(
                    eventArgs.CellBounds.X + (actionIndex * eventArgs.CellBounds.Width / labels.Length),
                    eventArgs.CellBounds.Y,
                    eventArgs.CellBounds.Width / labels.Length,
                    eventArgs.CellBounds.Height);
                // In accounting mode _detailFont was already created by the ConfigureDetailGrid
                // call made earlier in ConfigureGrid.
                TextRenderer.DrawText(eventArgs.Graphics, labels[actionIndex],
                    _mode == "accounting" ? _detailFont! : ReferenceUi.Font(9),
                    actionRectangle, ReferenceUi.Blue,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            }
            // Handled stops the grid drawing the cleared value over the labels.
            eventArgs.Handled = true;
        };
        // Click routing: a click on any cell outside the actions column opens the detail view. In
        // the actions cell, the mode and the click position pick the operation. X is measured from
        // the clicked cell's left edge.
        _grid.CellMouseClick += async (_, eventArgs) =>
        {
            if (eventArgs.RowIndex < 0 || eventArgs.ColumnIndex < 0)
            {
                return;
            }
            if (_grid.Rows[eventArgs.RowIndex].DataBoundItem is not ExpenseRequestRow record)
            {
                return;
            }
            if (_grid.Columns[eventArgs.ColumnIndex].DataPropertyName != ActionsProperty.Text())
            {
                await OpenDetailAsync(record.Id);
                return;
            }
            try
            {
                // In accounting mode, only pending or rejected requests can be edited or deleted
                // here. The request is fetched again so the server's current permissions decide,
                // not the row's flags. Other statuses fall through to the approval check and
                // nothing happens.
                if (_mode == "accounting" &&
                    (record.Status == StatusPending.Text() || record.Status == StatusRejected.Text()))
                {
                    var detail = await _api.GetExpenseRequestAsync(record.Id);
                    // The editor opens unless the click is in the right half and delete is
                    // allowed. If editing is not allowed, delete is offered instead. With a
                    // 116-pixel column, X = 70 (at least 58) on a deletable request asks for
                    // deletion, while X = 30 opens the editor when CanEdit.
                    if (!(eventArgs.X >= _grid.Columns[eventArgs.ColumnIndex].Width / 2
                            && detail?.Permissions.CanDelete == true)
                        && detail?.Permissions.CanEdit == true)
                    {
                        await ShowEditorAsync(record);
                    }
                    else if (detail?.Permissions.CanDelete == true &&
                        MessageBox.Show(this, $"{DeleteQuestionPrefix.Text()}{record.Id}{DeleteQuestionSuffix.Text()}",
                            ConfirmTitle.Text(), MessageBoxButtons.YesNo) == DialogResult.Yes)
                    {
                        await _api.DeleteExpenseRequestAsync(record.Id);
                        await LoadDataAsync();
                    }
                    return;
                }
                // Finance mode: the right half exports the row to CSV. The left half records
                // payment when CanPay and opens the detail otherwise.
                if (_mode == "finance")
                {
                    if (eventArgs.X > _grid.Columns[eventArgs.ColumnIndex].Width / 2)
                    {
                        ExportRequest(record);
                    }
                    else if (record.CanPay)
                    {
                        await ShowPaymentAsync(record);
                        await LoadDataAsync();
                    }
                    else
                    {
                        await OpenDetailAsync(record.Id);
                    }
                    return;
                }
                if (_mode != "approval")
                {
                    return;
                }
                // Approve and reject permission is checked again on the server's copy before
                // either action.
                var approvalDetail = await _api.GetExpenseRequestAsync(record.Id);
                // The actions cell is split into thirds: 0 view, 1 approve, 2 reject. For a
                // 250-pixel column, X = 100 gives 300 / 250 = 1 (approve) and X = 200 gives 600 /
                // 250 = 2 (reject). Without CanApprove, every third opens the detail.
                var actionIndex = eventArgs.X * 3 / _grid.Columns[eventArgs.ColumnIndex].Width;
                if (actionIndex == 0 || approvalDetail?.Permissions.CanApprove != true)
                {
                    await OpenDetailAsync(record.Id);
                    return;
                }
                // The chosen third sets both the prompt hint and the status that is sent.
                var comment = Comment(actionIndex == 1
                    ? ApproveCommentHint.Text() : RejectCommentHint.Text());
                // Only a cancelled dialog stops here. An empty comment is sent as is, unlike the
                // reject in the detail view, which requires text.
                if (comment is null) return;
                await _api.ApproveExpenseRequestAsync(record.Id,
                    actionIndex == 1 ? StatusApproved.Text() : StatusRejected.Text(), comment);
                await LoadDataAsync();
            }
            catch (Exception exception) { MainForm.Err(OperationErrorTitle.Text(), exception.Message); }
        };
    }

    /// <summary>
    /// Sets the row template and every existing row to the fixed accounting height. Other modes
    /// keep the height the grid setup chose.
    /// </summary>
    private void ApplyRowHeight()
    {
        if (_mode != "accounting")
        {
            return;
        }
        _grid.RowTemplate.Height = RequestRowHeight;
        foreach (DataGridViewRow row in _grid.Rows)
        {
            row.Height = RequestRowHeight;
        }
    }

    /// <summary>
    /// Accounting-only styling. Every default style level gets the same regular font and slate
    /// color, so normal, alternating and selected rows match, and the amount column is drawn in
    /// bold.
    /// </summary>
    private void ConfigureDetailGrid()
    {
        if (_mode != "accounting")
        {
            return;
        }
        var baseFont = _grid.ColumnHeadersDefaultCellStyle.Font ?? _grid.Font;
        // The ??= assignments create each font once and keep it across rebinding, so the Disposed
        // handler frees each one only once.
        _detailFont ??= new Font(baseFont.FontFamily, baseFont.Size, FontStyle.Regular, baseFont.Unit);
        _detailAmountFont ??= new Font(baseFont.FontFamily, baseFont.Size, FontStyle.Bold, baseFont.Unit);
        _grid.DefaultCellStyle.Font = _detailFont;
        _grid.DefaultCellStyle.ForeColor = Color.FromArgb(71, 85, 105);
        _grid.DefaultCellStyle.SelectionForeColor = Color.FromArgb(71, 85, 105);
        _grid.RowTemplate.DefaultCellStyle.Font = _detailFont;
        _grid.RowTemplate.DefaultCellStyle.ForeColor = Color.FromArgb(71, 85, 105);
        _grid.RowsDefaultCellStyle.Font = _detailFont;
        _grid.RowsDefaultCellStyle.ForeColor = Color.FromArgb(71, 85, 105);
        _grid.AlternatingRowsDefaultCellStyle.Font = _detailFont;
        _grid.AlternatingRowsDefaultCellStyle.ForeColor = Color.FromArgb(71, 85, 105);
        _grid.AlternatingRowsDefaultCellStyle.SelectionForeColor = Color.FromArgb(71, 85, 105);
        // The amount column defaults to bold orange. Each existing row's amount cell is then
        // recolored by status through StatusColor, which is why this must run after every binding.
        foreach (DataGridViewColumn column in _grid.Columns)
        {
            var amount = column.DataPropertyName == AmountProperty.Text();
            column.DefaultCellStyle.Font = amount ? _detailAmountFont : _detailFont;
            if (amount)
            {
                column.DefaultCellStyle.ForeColor =
                    column.DefaultCellStyle.SelectionForeColor =
                        Color.FromArgb(249, 115, 22);
            }
            if (amount)
            {
                foreach (DataGridViewRow row in _grid.Rows)
                {
                    var style = row.Cells[column.Index].Style;
                    style.Font = _detailAmountFont;
                    style.ForeColor = style.SelectionForeColor =
                        StatusColor((row.DataBoundItem as ExpenseRequestRow)?.Status);
                }
            }
        }
    }

    /// <summary>
    /// Amount color by status: pending and submitted share one green, approved is gold, and
    /// anything else, including null for an unbound row, gets the default orange.
    /// </summary>
    private static Color StatusColor(string? status) =>
        status == StatusPending.Text() || status == StatusSubmitted.Text()
            ? Color.FromArgb(16, 185, 129)
            : status == StatusApproved.Text()
                ? Color.FromArgb(230, 184, 0)
                : Color.FromArgb(249, 115, 22);

    /// <summary>
    /// Draws the customer name above the sales-order name in one cell, each on a single line cut
    /// with an ellipsis, with EmptyPlaceholder for blank values. Handled is set so the default text
    /// is not drawn on top.
    /// </summary>
    private static void PaintCustomerSalesOrder(
        DataGridViewCellPaintingEventArgs eventArgs,
        ExpenseRequestRow record)
    {
        eventArgs.PaintBackground(eventArgs.CellBounds, true);
        var font = eventArgs.CellStyle?.Font ?? ReferenceUi.Font(9);
        // Line height is the measured height of a sample label plus 2 pixels.
        var rowHeight = TextRenderer.MeasureText(CustomerNameLabel.Text(), font).Height + 2;
        // The two lines are centred vertically. With a 62-pixel row and 17-pixel lines, the top
        // sits (62 - 34) / 2 = 14 pixels below the cell top. Width is clamped at 0, so a cell
        // narrower than 16 pixels never gives a negative rectangle.
        var top = eventArgs.CellBounds.Y + (eventArgs.CellBounds.Height - rowHeight * 2) / 2;
        var textRectangle = new Rectangle(
            eventArgs.CellBounds.X + 8,
            top,
            Math.Max(0, eventArgs.CellBounds.Width - 16),
            rowHeight);
        const TextFormatFlags textFlags = TextFormatFlags.NoPrefix |
            TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine |
            TextFormatFlags.Left | TextFormatFlags.VerticalCenter;
        TextRenderer.DrawText(eventArgs.Graphics,
            string.IsNullOrWhiteSpace(record.CustomerName) ? EmptyPlaceholder.Text() : record.CustomerName,
            font, textRectangle, Color.FromArgb(71, 85, 105), textFlags);
        textRectangle.Y += rowHeight;
        TextRenderer.DrawText(eventArgs.Graphics,
            string.IsNullOrWhiteSpace(record.OrderName)
                ? EmptyPlaceholder.Text() : record.OrderName,
            font, textRectangle, Color.FromArgb(148, 163, 184), textFlags);
        eventArgs.Handled = true;
    }

    /// <summary>
    /// Same two-line layout as the customer cell, with the applicant name above the request date.
    /// Both values are drawn as given, with no placeholder for blanks.
    /// </summary>
    private static void PaintRequester(
        DataGridViewCellPaintingEventArgs eventArgs,
        ExpenseRequestRow record)
    {
        eventArgs.PaintBackground(eventArgs.CellBounds, true);
        var font = eventArgs.CellStyle?.Font ?? ReferenceUi.Font(9);
        var rowHeight = TextRenderer.MeasureText(ApplicantLabel.Text(), font).Height + 2;
        var top = eventArgs.CellBounds.Y + (eventArgs.CellBounds.Height - rowHeight * 2) / 2;
        var rectangle = new Rectangle(
            eventArgs.CellBounds.X + 8,
            top,
            Math.Max(0, eventArgs.CellBounds.Width - 16),
            rowHeight);
        const TextFormatFlags flags = TextFormatFlags.NoPrefix |
            TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine |
            TextFormatFlags.Left | TextFormatFlags.VerticalCenter;
        TextRenderer.DrawText(eventArgs.Graphics, record.ApplicantName, font,
            rectangle, Color.FromArgb(71, 85, 105), flags);
        rectangle.Y += rowHeight;
        TextRenderer.DrawText(eventArgs.Graphics, record.RequestDate, font,
            rectangle, Color.FromArgb(148, 163, 184), flags);
        eventArgs.Handled = true;
    }

    /// <summary>
    /// Sizes the accounting table card to show every loaded row without scrolling: 110 plus 62 per
    /// row, and the shell row 10 more for the gap. A 3-row page gives 110 + 186 = 296 and a row of
    /// 306.
    /// </summary>
    private void FitRequestTable(int bodyRows)
    {
        if (_mode != "accounting" || _requestShell is null ||
            _requestTableCard is null || _requestTableRow < 0)
        {
            return;
        }
        ApplyRowHeight();
        // An empty page is sized as one row, which gives 172.
        var rows = Math.Max(1, bodyRows);
        var cardHeight = 110 + rows * RequestRowHeight;
        _requestTableCard.Height = cardHeight;
        _requestShell.RowStyles[_requestTableRow].Height = cardHeight + 10;
        // The shell and the page are laid out again so the new height takes effect at once.
        _requestShell.PerformLayout();
        PerformLayout();
    }

    /// <summary>
    /// Columns are not sortable, so rows keep the order of the server page.
    /// </summary>
    private void Column(string property, string header, float weight)
    {
        _grid.Columns.Add(new DataGridViewTextBoxColumn
        {
            DataPropertyName = property,
            HeaderText = header,
            FillWeight = weight,
            SortMode = DataGridViewColumnSortMode.NotSortable
        });
    }

    /// <summary>
    /// Central refresh. It loads the option lists on first use, reads every filter, requests counts
    /// for all five statuses and then the current page, and updates the grid, counts and pager. Any
    /// exception is shown through MainForm.Err, and the remaining updates are skipped.
    /// </summary>
    public async Task LoadDataAsync()
    {
        try
        {
            // Applicant names are fetched once, except in finance mode, where the applicant box is
            // not shown.
            if (!_applicantsLoaded && _mode != "finance")
            {
                var users = await _api.GetEmployeeOptionsAsync();
                var current = _applicant.Text;
                // Each employee adds a real name, or the username when the real name is blank.
                // Duplicates are removed, and names are sorted case-sensitively by the
                // SortCultureName culture.
                _applicant.Items.AddRange(users.Data.Select(x => string.IsNullOrWhiteSpace(x.RealName) ? x.Username : x.RealName).Distinct().OrderBy(x => x,
                    StringComparer.Create(
                        CultureInfo.GetCultureInfo(SortCultureName.Text()), false)).Cast<object>().ToArray());
                // Whatever the box showed before, typed text or placeholder, is put back so that
                // adding items does not change the active filter.
                _applicant.Text = current;
                _applicantsLoaded = true;
            }
            // Subjects load whenever the cache is empty, so an empty server list is requested
            // again on every refresh.
            if (_subjects.Count == 0)
            {
                _subjects = (await _api.GetExpenseSubjectOptionsAsync()).ToList();
                _subject.Items.Clear();
                // Only level-2 subjects are offered as filters. The full list stays in _subjects.
                _subject.Items.AddRange(_subjects.Where(s => s.Level == 2).Cast<object>().ToArray());
                _subject.DisplayMember = NameMember.Text();
            }
            // Placeholder text becomes an empty filter. The subject filter uses the selected
            // item's Id, so typed subject text with no selection sends no subject.
            var applicant = Normalized(_applicant, ApplicantLabel.Text());
            var customer = Normalized(_customer, CustomerFilterLabel.Text());
            long? subjectId = (_subject.SelectedItem as FinanceSubjectRow)?.Id;
            // Each date bound is sent only when its picker is checked.
            var start = _start.Checked ? _start.Value.ToString(DateFormat.Text()) : null;
            var end = _end.Checked ? _end.Value.ToString(DateFormat.Text()) : null;
            // Five count-only requests run in parallel, one per status, each with page 1, limit 1
            // and the same filters. Task.WhenAll keeps results in Statuses order, so totals[i]
            // belongs to tab i.
            var totals = await Task.WhenAll(Statuses.Select(s => _api.GetExpenseRequestsAsync(
                1, 1, s, _keyword.Text, applicant, customer, subjectId, start, end)).ToArray());
            for (var tabIndex = 0; tabIndex < _tabs.Length; tabIndex++)
            {
                _tabs[tabIndex].Text = StatusLabels[tabIndex] + TabCountSeparator.Text() +
                    totals[tabIndex].Total.ToString(CountFormat.Text());
            }
            // The metric tiles read index 0 (all), 1 (pending) and 2 (approved). The amount comes
            // from the total for all statuses.
            _allCount.Text = totals[0].Total.ToString(CountFormat.Text());
            _pendingCount.Text = totals[1].Total.ToString(CountFormat.Text());
            _approvedCount.Text = totals[2].Total.ToString(CountFormat.Text());
            _amount.Text = Yuan.Text() + totals[0].TotalAmount.ToString(MoneyFormat.Text());
            // The page request uses the selected status and the current page and limit.
            var page = await _api.GetExpenseRequestsAsync(_page, _limit, _status, _keyword.Text,
                applicant, customer, subjectId, start, end);
            _total = page.Total;
            // DataSource is cleared before the new list is assigned, which drops the old rows. The
            // new binding raises DataBindingComplete, which reapplies accounting styles and row
            // heights.
            _grid.DataSource = null;
            _grid.DataSource = page.List;
            // The accounting card is resized to the row count of this page.
            FitRequestTable(page.List.Count);
            _totalLabel.Text = TotalPrefix.Text() + _total.ToString(CountFormat.Text()) + TotalSuffix.Text();
            _listCount.Text = $"{TotalItemsCount.Text()}{_total}";
            // The pager gets the server total with the current page and limit.
            _pager.Update(_total, _page, _limit);
            _previous.Enabled = _page > 1;
            _next.Enabled = _page * _limit < _total;
            _grid.ClearSelection();
        }
        catch (Exception exception) { MainForm.Err(LoadErrorTitle.Text(), exception.Message); }
    }

    /// <summary>
    /// A box showing its placeholder counts as "no filter" and yields empty text. Anything else is
    /// trimmed. The comparison is ordinal, so the placeholder must match exactly: the label the page
    /// resets the box to, or the placeholder the filter box starts with (its AccessibleName).
    /// </summary>
    private static string Normalized(ComboBox combo, string all) =>
        string.Equals(combo.Text, all, StringComparison.Ordinal) || string.Equals(combo.Text, combo.AccessibleName, StringComparison.Ordinal)
            ? EmptyText.Text() : combo.Text.Trim();

    /// <summary>
    /// Builds a card that lists inventory lines with quantity, unit price and line total, followed
    /// by a line for freight, discount and total. The grid has no scroll bars, so its row is sized
    /// to show every line.
    /// </summary>
    private static Control InventoryDetailsCard(InventoryExpenseDetails details)
    {
        var lineTitle = ReferenceUi.Text(InventoryDetail.Text(), 12, true);
        lineTitle.Dock = DockStyle.Fill;
        lineTitle.Margin = Padding.Empty;
        var grid = new DataGridView();
        ReferenceUi.Grid(grid, 36);
        grid.Margin = Padding.Empty;
        grid.ScrollBars = ScrollBars.None;
        ReferenceUi.Column(grid, NameMember.Text(), ItemName.Text(), 110, 65);
        ReferenceUi.Column(grid, QuantityProperty.Text(), RequestedQuantityLabel.Text(), 50, 65);
        ReferenceUi.Column(grid, UnitPriceProperty.Text(), InlineQuote.Text(), 60, 65);
        ReferenceUi.Column(grid, LineTotalProperty.Text(), SubtotalAmount.Text(), 60, 65);
        grid.Columns[QuantityProperty.Text()].DefaultCellStyle.Format = QuantityFormat.Text();
        grid.Columns[UnitPriceProperty.Text()].DefaultCellStyle.Format = MoneyDetailFormat.Text();
        grid.Columns[LineTotalProperty.Text()].DefaultCellStyle.Format = MoneyDetailFormat.Text();
        grid.DataSource = details.Lines;
        var summary = ReferenceUi.Text(
            FreightAmount.Text() + details.Freight.ToString(MoneyFormat.Text()) +
            DiscountAmount.Text() + details.Discount.ToString(MoneyFormat.Text()) +
            TotalAmountLabel.Text() + details.Total.ToString(MoneyFormat.Text()),
            10, true);
        summary.Dock = DockStyle.Fill;
        summary.Margin = new Padding(0, 10, 0, 0);
        summary.TextAlign = ContentAlignment.MiddleLeft;
        var detailTable = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 3,
            Margin = Padding.Empty
        };
        // Grid height is the header plus 36 per line plus 2. With a 40-pixel header and 3 lines,
        // that is 40 + 108 + 2 = 150.
        var gridHeight = grid.ColumnHeadersHeight + details.Lines.Count * 36 + 2;
        foreach (var height in new[] { 32, gridHeight, 42 })
        {
            detailTable.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
        }
        detailTable.Controls.Add(lineTitle, 0, 0);
        detailTable.Controls.Add(grid, 0, 1);
        detailTable.Controls.Add(summary, 0, 2);
        // Card height adds the three rows (32 title, grid, 42 summary) and 40 more. For the
        // example above: 32 + 150 + 42 + 40 = 264.
        Control lineList = ReferenceUi.Card(32 + gridHeight + 42 + 40, 18);
        lineList.Controls.Add(detailTable);
        return lineList;
    }

    /// <summary>
    /// Fetches one request and shows it inline in place of the list. The view holds a summary,
    /// basic fields, and attachments, payment, approval history and inventory sections when
    /// present, plus footer buttons for the rights the server grants. detailOpened runs after
    /// mounting, and errors are reported through MainForm.Err.
    /// </summary>
    internal async Task OpenDetailAsync(long id, Func<Task>? detailOpened = null)
    {
        try
        {
            var envelope = await _api.GetExpenseRequestAsync(id);
            // A null envelope or request throws, and the catch below reports it under
            // DetailLoadErrorTitle.
            var request = envelope?.Request
                ?? throw new InvalidOperationException(DetailUnavailable.Text());
            var detail = new Panel
            {
                Name = DetailPageName.Text(),
                BackColor = ReferenceUi.Background
            };
            var header = new Panel
            {
                Dock = DockStyle.Top,
                Height = 64,
                BackColor = Color.White
            };
            var title = ReferenceUi.Text(ReviewTitle.Text(), 15, true);
            title.Location = new Point(118, 20);
            var back = ReferenceUi.Button(BackLabel.Text(), false, 88);
            back.Location = new Point(16, 15);
            header.Controls.AddRange([title, back]);
            var content = new Panel
            {
                Dock = DockStyle.Fill,
                AutoScroll = true,
                Padding = new Padding(20)
            };
            var stack = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                ColumnCount = 1,
                AutoSize = true
            };
            stack.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

            // Appends a block as a new stack row with an absolute height of the block plus the
            // 16-pixel gap. Each block must have its final height before it is added.
            void Add(Control block)
            {
                block.Dock = DockStyle.Fill;
                block.Margin = new Padding(0, 0, 0, 16);
                var rowIndex = stack.RowCount++;
                stack.RowStyles.Add(new RowStyle(SizeType.Absolute, block.Height + 16));
                stack.Controls.Add(block, 0, rowIndex);
            }

            var summary = ReferenceUi.Card(132, 18);
            var requestNumber = ReferenceUi.Text(
                $"{RequestNumberPrefix.Text()}{request.Id}", 9, true, ReferenceUi.Muted);
            requestNumber.Location = new Point(20, 15);
            var subject = ReferenceUi.Text(
                string.IsNullOrWhiteSpace(request.SubjectName) ? WorkbenchValue.Text() : request.SubjectName,
                18, true);
            subject.Location = new Point(20, 40);
            var purpose = ReferenceUi.Text(request.Purpose, 10, false, ReferenceUi.Muted);
            purpose.Location = new Point(20, 85);
            var status = ReferenceUi.Text(DescribeStatus(request.Status), 11, true, ReferenceUi.Blue);
            status.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            // On each resize the status label is moved so it stays 22 pixels from the card's right
            // edge.
            summary.Resize += (_, _) =>
                status.Location = new Point(summary.Width - status.Width - 22, 25);
            summary.Controls.AddRange([requestNumber, subject, purpose, status]);
            Add(summary);

            var basics = ReferenceUi.Card(340, 18);
            basics.Controls.Add(ReferenceUi.InfoGrid(new (string, string)[]
            {
                (ApplicantLabel.Text(), request.ApplicantName),
                (SubmittedAt.Text(), request.RequestDate),
                (RequestedAmount.Text(), Yuan.Text() + request.Amount.ToString(MoneyFormat.Text())),
                (SubjectLabel.Text(), request.SubjectName),
                (CustomerFilterLabel.Text(), request.CustomerName),
                (SalesOrderLabel.Text(), request.OrderName),
                (PurposeLabel.Text(), request.Purpose)
            }, 2, 72));
            Add(basics);

            // Attachments are skipped when blank or equal to EmptyAttachments. Otherwise a card
            // with one download link per file is added.
            if (!string.IsNullOrWhiteSpace(request.Attachments) &&
                request.Attachments != EmptyAttachments.Text())
            {
                var files = new List<(string Name, string Path)>();
                try
                {
                    // Attachments are first read as JSON. An array element may be a plain path
                    // string, or an object with a PathProperty value or, if that is missing, a
                    // UrlProperty value. Elements with neither, or with a blank path, are skipped.
                    using var document = JsonDocument.Parse(request.Attachments);
                    if (document.RootElement.ValueKind == JsonValueKind.Array)
                    {
                        foreach (var item in document.RootElement.EnumerateArray())
                        {
                            var path = item.ValueKind == JsonValueKind.String ? item.GetString()
                                : item.TryGetProperty(PathProperty.Text(), out var pathValue) ? pathValue.GetString()
                                : item.TryGetProperty(UrlProperty.Text(), out var urlValue) ? urlValue.GetString()
                                : null;
                            if (!string.IsNullOrWhiteSpace(path))
                            {
                                // An object's FileNameProperty gives the display name. Otherwise
                                // the last segment of the path is used.
                                var name = item.ValueKind == JsonValueKind.Object &&
                                    item.TryGetProperty(FileNameProperty.Text(), out var nameValue)
                                        ? nameValue.GetString() ?? Path.GetFileName(path)
                                        : Path.GetFileName(path);
                                files.Add((name, path));
                            }
                        }
                    }
                }
                catch (JsonException)
                {
                    // Text that is not valid JSON is read as one path per line, with empty lines
                    // dropped.
                    foreach (var line in request.Attachments.Split(['\n', '\r'],
                        StringSplitOptions.RemoveEmptyEntries))
                    {
                        files.Add((Path.GetFileName(line), line));
                    }
                }
                // Card height is 70 plus 40 per file. The links start at 54 and are placed 36
                // apart.
                var list = ReferenceUi.Card(70 + files.Count * 40, 18);
                var attachmentsTitle = ReferenceUi.Text(AttachmentsTitle.Text(), 12, true);
                attachmentsTitle.Location = new Point(20, 15);
                list.Controls.Add(attachmentsTitle);
                for (var index = 0; index < files.Count; index++)
                {
                    var file = files[index];
                    var link = new LinkLabel
                    {
                        Text = DownloadPrefix.Text() + file.Name,
                        AutoSize = true,
                        Location = new Point(22, 54 + index * 36),
                        Font = ReferenceUi.Font(10),
                        LinkColor = ReferenceUi.Blue
                    };
                    link.LinkClicked += (_, _) =>
                    {
                        // Each path is resolved against the server address, so a relative path
                        // becomes a server URL, while an absolute URL replaces the base. Only
                        // results whose scheme equals HttpScheme or HttpsScheme are opened,
                        // through the shell.
                        var url = new Uri(new Uri(_api.ServerUrl), file.Path);
                        if (url.Scheme == HttpScheme.Text() || url.Scheme == HttpsScheme.Text())
                        {
                            Process.Start(new ProcessStartInfo(url.AbsoluteUri)
                            {
                                UseShellExecute = true
                            });
                        }
                    };
                    list.Controls.Add(link);
                }
                Add(list);
            }

            // The payment card appears when either the account name or the payment date is set.
            if (!string.IsNullOrWhiteSpace(request.PaymentAccountName) ||
                !string.IsNullOrWhiteSpace(request.PaymentDate))
            {
                var paymentList = ReferenceUi.Card(150, 18);
                var paymentTitle = ReferenceUi.Text(PaymentInfoTitle.Text(), 12, true);
                paymentTitle.Dock = DockStyle.Top;
                paymentTitle.AutoSize = false;
                paymentTitle.Height = 42;
                paymentList.Controls.Add(ReferenceUi.InfoGrid(new (string, string)[]
                {
                    (AccountFunding.Text(), request.PaymentAccountName),
                    (PaymentTimeTitle.Text(), request.PaymentDate)
                }, 2, 72));
                paymentList.Controls.Add(paymentTitle);
                Add(paymentList);
            }

            if (envelope.Approvals.Count > 0)
            {
                // History height is 60 plus 105 per approval, matching the 105-pixel spacing of
                // the entries, each 96 high.
                var history = ReferenceUi.Card(60 + envelope.Approvals.Count * 105, 18);
                var historyTitle = ReferenceUi.Text(ApprovalRecord.Text(), 12, true);
                historyTitle.Location = new Point(20, 15);
                history.Controls.Add(historyTitle);
                for (var index = 0; index < envelope.Approvals.Count; index++)
                {
                    var approval = envelope.Approvals[index];
                    var entry = ReferenceUi.Text(
                        ApprovalEntryPrefix.Text() + approval.ApproverName + ActionSeparator.Text() +
                        DescribeStatus(approval.Status) + ApprovalEntryBreak.Text() +
                        (string.IsNullOrWhiteSpace(approval.Comment) ? NoRemark.Text() : approval.Comment) +
                        ApprovalEntryBreak.Text() + approval.CreatedAt,
                        10, false, ReferenceUi.Muted);
                    entry.AutoSize = false;
                    entry.SetBounds(20, 55 + index * 105, 560, 96);
                    history.Controls.Add(entry);
                }
                Add(history);
            }

            var inventory = envelope.Details;
            // Inventory lines appear only when the envelope has at least one.
            if (inventory?.Lines is { Count: > 0 })
            {
                Add(InventoryDetailsCard(inventory));
            }

            content.Controls.Add(stack);
            var actionFooter = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom,
                Height = 58,
                FlowDirection = FlowDirection.RightToLeft,
                Padding = new Padding(16, 12, 16, 8),
                BackColor = Color.White
            };
            // Controls dock in reverse order of addition. The header is placed first at the top,
            // the footer next at the bottom, and the scrolling content fills the rest.
            detail.Controls.AddRange([content, actionFooter, header]);
            // Mount takes this page and the detail panel and returns the callback that leaves the
            // detail view. The back button and every successful footer action use it.
            var returnToList = InlineRecordDetail.Mount(this, detail);
            back.Click += (_, _) => returnToList();

            // Footer button wrapper. The button is disabled while its action runs. On success the
            // view returns to the list if the panel still exists, and the list reloads. Failures
            // are reported and the button is enabled again. An action that returns without doing
            // anything, such as a cancelled delete, still goes back to the list.
            void AddAction(string text, Func<Task> action, bool primary = false)
            {
                var button = ReferenceUi.Button(text, primary, 98);
                button.Click += async (_, _) =>
                {
                    button.Enabled = false;
                    try
                    {
                        await action();
                        // The action may have disposed the detail panel already, so returning to
                        // the list is skipped in that case.
                        if (!detail.IsDisposed)
                        {
                            returnToList();
                        }
                        await LoadDataAsync();
                    }
                    catch (Exception exception)
                    {
                        MainForm.Err(DetailOperationErrorTitle.Text(), exception.Message);
                    }
                    finally
                    {
                        // The button may be gone once the view has returned to the list, so it is
                        // enabled again only if it still exists.
                        if (!button.IsDisposed) button.Enabled = true;
                    }
                };
                actionFooter.Controls.Add(button);
            }

            // Footer buttons depend only on the permissions in the fetched envelope, not on the
            // page mode. With the right-to-left flow, the first button added appears rightmost.
            if (envelope.Permissions.CanPay)
            {
                AddAction(MarkPaid.Text(), () => ShowPaymentAsync(request), true);
            }
            if (envelope.Permissions.CanApprove)
            {
                // Approving from the detail view sends the ApproveLabel text as the comment.
                AddAction(ApproveLabel.Text(), () => _api.ApproveExpenseRequestAsync(request.Id,
                    StatusApproved.Text(), ApproveLabel.Text()), true);
                AddAction(RejectLabel.Text(), async () =>
                {
                    // Rejecting needs a non-blank reason. A blank or cancelled comment sends
                    // nothing.
                    var comment = Comment(RejectReasonHint.Text());
                    if (string.IsNullOrWhiteSpace(comment))
                    {
                        return;
                    }
                    await _api.ApproveExpenseRequestAsync(request.Id, StatusRejected.Text(), comment);
                }, false);
            }
            if (envelope.Permissions.CanEdit)
            {
                AddAction(EditLabel.Text(), () => ShowEditorAsync(request), false);
            }
            if (envelope.Permissions.CanDelete)
            {
                // Delete asks for confirmation first. Answering No keeps the request.
                AddAction(DeleteLabel.Text(), async () =>
                {
                    if (MessageBox.Show(this, $"{DeleteQuestionPrefix.Text()}{request.Id}{DeleteQuestionSuffix.Text()}",
                            ConfirmTitle.Text(), MessageBoxButtons.YesNo) == DialogResult.Yes)
                    {
                        await _api.DeleteExpenseRequestAsync(request.Id);
                    }
                }, false);
            }
            // The footer is hidden when no permission added a button.
            actionFooter.Visible = actionFooter.Controls.Count > 0;
            // The optional callback runs only after the view is mounted and its buttons exist.
            if (detailOpened is not null)
            {
                await detailOpened();
            }
        }
        catch (Exception exception) { MainForm.Err(DetailLoadErrorTitle.Text(), exception.Message); }
    }

    /// <summary>
    /// Writes one request to a CSV file the user picks: a header row and a value row, each field
    /// quoted through QuoteCsv. The file starts with CsvPreamble and is saved as UTF-8 with a byte
    /// order mark. Cancelling the dialog writes nothing.
    /// </summary>
    private static void ExportRequest(ExpenseRequestRow row)
    {
        using var dialog = new SaveFileDialog
        {
            Filter = CsvFilter.Text(),
            FileName = $"{ExportFilePrefix.Text()}{row.Id}{ExportFileSuffix.Text()}"
        };
        if (dialog.ShowDialog() != DialogResult.OK)
        {
            return;
        }
        string[] headers =
        [
            IdLabel.Text(), ApplicantLabel.Text(), AmountColumnHeader.Text(), SubjectLabel.Text(),
            PurposeExportLabel.Text(), PaymentAccountHeader.Text(), PaymentDateLabel.Text(),
            CustomerNameLabel.Text(), OrderNameLabel.Text(), StatusColumnHeader.Text()
        ];
        string?[] values =
        [
            row.Id.ToString(), row.ApplicantName, row.Amount.ToString(ExportAmountFormat.Text()),
            row.SubjectName, row.Purpose, row.PaymentAccountName, row.PaymentDate,
            row.CustomerName, row.OrderName, DescribeStatus(row.Status)
        ];
        File.WriteAllText(dialog.FileName,
            CsvPreamble.Text() + string.Join(',', headers.Select(QuoteCsv)) +
            RowSeparator.Text() + string.Join(',', values.Select(QuoteCsv)),
            new UTF8Encoding(true));
    }

    /// <summary>
    /// Opens the editor modally for a new request (row null) or an existing one, after its options
    /// load. Only an OK result triggers the notification refresh and the reload. Errors are
    /// reported here and not thrown, so callers go on as if it finished.
    /// </summary>
    private async Task ShowEditorAsync(ExpenseRequestRow? row = null)
    {
        try
        {
            using var editor = new ExpenseRequestEditor(_api, row);
            await editor.LoadOptionsAsync();
            if (editor.ShowDialog(FindForm()) == DialogResult.OK)
            {
                if (RefreshNotifications is not null)
                {
                    await RefreshNotifications();
                }
                await LoadDataAsync();
            }
        }
        catch (Exception exception) { MainForm.Err(EditorErrorTitle.Text(), exception.Message); }
    }

    /// <summary>
    /// Modal dialog that records payment for one request. Payment accounts load before the dialog
    /// opens, and errors from that load go to the caller. Errors while saving are reported inside
    /// the dialog, which then stays open.
    /// </summary>
    private async Task ShowPaymentAsync(ExpenseRequestRow row)
    {
        var accounts = (await _api.GetExpensePaymentAccountsAsync()).ToList();
        using var dialog = new Form
        {
            Text = PaymentDialogTitle.Text(),
            Width = 600,
            Height = 330,
            StartPosition = FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false,
            MinimizeBox = false,
            BackColor = Color.White
        };
        var stack = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(24),
            ColumnCount = 2,
            RowCount = 3
        };
        stack.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 100));
        stack.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        var account = new ComboBox
        {
            Dock = DockStyle.Fill,
            DropDownStyle = ComboBoxStyle.DropDownList,
            DisplayMember = NameMember.Text()
        };
        account.Items.AddRange(accounts.Cast<object>().ToArray());
        var date = new DateTimePicker
        {
            Dock = DockStyle.Fill,
            Format = DateTimePickerFormat.Short
        };
        var vouchers = new TextBox
        {
            Dock = DockStyle.Fill,
            PlaceholderText = PaymentReceiptHint.Text()
        };
        stack.Controls.Add(new Label { Text = AccountFunding.Text(), AutoSize = true }, 0, 0);
        stack.Controls.Add(account, 1, 0);
        stack.Controls.Add(new Label { Text = PaymentTimeTitle.Text(), AutoSize = true }, 0, 1);
        stack.Controls.Add(date, 1, 1);
        stack.Controls.Add(new Label { Text = PaymentReceiptsTitle.Text(), AutoSize = true }, 0, 2);
        stack.Controls.Add(vouchers, 1, 2);
        // The save button is enabled or disabled by the row's CanPay flag.
        var save = RolePermissionUi.ApplyActionPolicy(
            Button(SavePaymentLabel.Text(), true),
            row.CanPay);
        save.Dock = DockStyle.Bottom;
        save.Height = 42;
        save.Click += async (_, _) =>
        {
            // An account must be chosen. Otherwise a message appears and the dialog stays open.
            if (account.SelectedItem is not FinanceAccountRow selected)
            {
                MessageBox.Show(dialog, SelectAccountMessage.Text());
                return;
            }
            try
            {
                // Receipts are typed as text separated by RowSeparator or ValueSeparator. Each
                // trimmed, non-empty entry becomes an object with name (the file-name part) and
                // path, and the array is serialized to JSON for the API.
                var attachments = vouchers.Text.Split([RowSeparator.Text(), ValueSeparator.Text()],
                    StringSplitOptions.RemoveEmptyEntries)
                    .Select(x => x.Trim()).Where(x => x.Length > 0)
                    .Select(x => new
                    {
                        name = Path.GetFileName(x),
                        path = x
                    })
                    .ToArray();
                await _api.PayExpenseRequestAsync(row.Id, selected.Id,
                    date.Value.ToString(DateFormat.Text()),
                    JsonSerializer.Serialize(attachments));
                // After a successful payment the dialog closes and the list reloads. The finance
                // click handler reloads once more when this method returns.
                dialog.Close();
                await LoadDataAsync();
            }
            catch (Exception exception) { MainForm.Err(PaymentErrorTitle.Text(), exception.Message); }
        };
        dialog.Controls.Add(stack);
        dialog.Controls.Add(save);
        dialog.ShowDialog(FindForm());
    }

    /// <summary>
    /// Small modal prompt for a comment. It returns the trimmed text on OK, which may be empty, and
    /// null when the dialog closes any other way.
    /// </summary>
    private static string? Comment(string placeholder)
    {
        using var dialog = new Form
        {
            Text = CommentTitle.Text(),
            Width = 430,
            Height = 190,
            StartPosition = FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.FixedDialog
        };
        var input = new TextBox
        {
            Multiline = true,
            Dock = DockStyle.Top,
            Height = 75,
            PlaceholderText = placeholder
        };
        var ok = new Button
        {
            Text = ConfirmAction.Text(),
            DialogResult = DialogResult.OK,
            Location = new Point(320, 105)
        };
        dialog.Controls.Add(input);
        dialog.Controls.Add(ok);
        dialog.AcceptButton = ok;
        return dialog.ShowDialog() == DialogResult.OK ? input.Text.Trim() : null;
    }

    /// <summary>
    /// Maps raw status codes to display labels. Pending and submitted share the pending label, paid
    /// and closed share the paid label, and an unknown status is shown unchanged.
    /// </summary>
    private static string DescribeStatus(string status)
    {
        if (status == StatusPending.Text() || status == StatusSubmitted.Text())
        {
            return PendingLabel.Text();
        }
        if (status == StatusApproved.Text())
        {
            return ApprovedLabel.Text();
        }
        if (status == StatusRejected.Text())
        {
            return RejectedLabel.Text();
        }
        if (status == StatusPaid.Text() || status == StatusClosed.Text())
        {
            return PaidLabel.Text();
        }
        return status;
    }

    /// <summary>
    /// Wraps a value in CsvQuote and replaces each CsvQuote inside it with CsvEscapedQuote. A null
    /// value becomes EmptyText before quoting.
    /// </summary>
    internal static string QuoteCsv(string? value) =>
        CsvQuote.Text() + (value ?? EmptyText.Text()).Replace(CsvQuote.Text(), CsvEscapedQuote.Text()) +
        CsvQuote.Text();
}
