/*
 * Builds a Windows Forms receivables screen. It has a header with action buttons and a month
 * picker, five metric cards, a filter strip, six status tabs, a read-only grid, a summary strip
 * and a pager. The query, reset, tab, month, page-size, previous and next controls change the
 * shared _page, _limit or _activeTab fields and then await Load. Grid cells are rewritten at
 * display time from the bound ReceivableRow. Double-clicks and link cells open a detail or
 * follow-up dialog for that row's Id.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace IntegratedManagement.Client;

internal sealed partial class FinanceReceivablesPage : UserControl
{
    private readonly ClientApi _api;
    private readonly Func<string, Task> _navigate;
    private readonly DataGridView _grid = new();
    private readonly TextBox _keyword = new();
    private readonly ComboBox _customer = new();
    private readonly ComboBox _business = new();
    private readonly ComboBox _responsible = new();
    private readonly ComboBox _agent = new();
    private readonly ComboBox _status = new();
    private readonly ComboBox _sort = new();
    private readonly Button _moreFilters = new();
    private readonly ComboBox _overdueStatus = new();
    private readonly ComboBox _receiptStatus = new();
    /// <summary>
    /// ShowUpDown replaces the calendar drop-down with a spinner. Build later sets the value to the
    /// first day of the current month.
    /// </summary>
    private readonly DateTimePicker _month = new() { Format = DateTimePickerFormat.Custom, CustomFormat = WebText.Last(), ShowUpDown = true };
    /// <summary>
    /// ShowCheckBox with Checked=false makes the picker start unticked, and the reset handler
    /// unticks it again.
    /// </summary>
    private readonly DateTimePicker _startDate = new() { Format = DateTimePickerFormat.Custom, CustomFormat = WebText.Last5(), ShowCheckBox = true, Checked = false, Width = 128 };
    private readonly DateTimePicker _endDate = new() { Format = DateTimePickerFormat.Custom, CustomFormat = WebText.Last5(), ShowCheckBox = true, Checked = false, Width = 128 };
    /// <summary>
    /// One label per metric card, matched to the card titles by index. Index 4 is the rate card and
    /// index 2 is drawn in red.
    /// </summary>
    private readonly Label[] _metricLabels = [new(), new(), new(), new(), new()];
    /// <summary>
    /// Value labels for the summary strip, paired by index with the sumTitles array in Build.
    /// </summary>
    private readonly Label[] _summaryLabels = [new(), new(), new(), new(), new()];
    private readonly Label _total = new();
    private readonly Label _pageText = new();
    private readonly Button _prev = new();
    private readonly Button _next = new();
    /// <summary>
    /// Sized for exactly six tabs. The keys array in Build must have the same length, or _tabs[i]
    /// throws an index-out-of-range exception.
    /// </summary>
    private readonly Button[] _tabs = new Button[6];
    /// <summary>
    /// _page is one-based. _limit must equal one of the page-size items (10, 20, 50, 100) so that
    /// setting SelectedItem to it selects an entry.
    /// </summary>
    private int _page = 1, _limit = 20;
    /// <summary>
    /// Starts as the same value as keys[0] in Build, so the first tab is the initial selection.
    /// </summary>
    private string _activeTab = WebText.UnreadyOverdue();
    private ReceivablePage _data = new();
    /// <summary>
    /// Read by the Next handler to work out the page count.
    /// </summary>
    private long _rowCount;

    public FinanceReceivablesPage(ClientApi api, Func<string, Task> navigate)
    {
        // BackColor is set before Build runs because the root panel copies BackColor when it is
        // created.
        _api = api; _navigate = navigate; BackColor = Color.FromArgb(245, 247, 251);
        Build();
    }

    private void Build()
    {
        Panel root = new() { Dock = DockStyle.Fill, Padding = new Padding(20,14,20,16), BackColor = BackColor };
        Panel header = new() { Dock = DockStyle.Top, Height = 88, BackColor = Color.Transparent };
        header.Controls.Add(new Label { Text = WebText.Bsnt(), AutoSize = true, Location = new Point(0,0), Font = new Font(WebText.Xc(),21,FontStyle.Bold), ForeColor = Color.FromArgb(29,41,57) });
        header.Controls.Add(new Label { Text = WebText.BsntDescription(), AutoSize=true, Location = new Point(2,45), Font = new Font(WebText.Xc(),9F), ForeColor=Color.FromArgb(102,112,133) });
        // RightToLeft flow puts the first added button at the far right, and later controls extend
        // leftward.
        FlowLayoutPanel actions = new() { Dock = DockStyle.Right, Width = 760, FlowDirection = FlowDirection.RightToLeft, WrapContents = false, Padding = new Padding(0,8,0,0), BackColor=Color.Transparent };
        // The sync button and the single-detail button both only await Load.
        actions.Controls.Add(Btn(WebText.Sync(), false, async () => await Load()));
        actions.Controls.Add(Btn(WebText.Export(), true, async () => await Export()));
        actions.Controls.Add(Btn(WebText.Reminder(), false, Reminder));
        actions.Controls.Add(Btn(WebText.CustomersCellReceivableNotPushSales(), false, async () => await LoadOldData()));
        actions.Controls.Add(Btn(WebText.CustomerReceivableSingleDetail(), false, async () => await Load()));
        _month.Width = 100;
        _month.Height = 30;
        _month.Margin = new Padding(6,2,6,0);
        // Sets day 1 of today's month. The ValueChanged handler is attached on the next line, so
        // this assignment does not trigger a load.
        _month.Value = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
        // Changing the month returns to page 1 before reloading.
        _month.ValueChanged += async (_,_) => { _page=1; await Load(); };
        actions.Controls.Add(_month);
        header.Controls.Add(actions);
        // Five columns, each given a 20% ColumnStyle in the loop below, so the cards share the
        // width equally.
        TableLayoutPanel cards = new() { Dock = DockStyle.Top, Height = 112, ColumnCount=5, Padding=new Padding(0,3,0,12), BackColor=Color.Transparent };
        string[] names = [WebText.Yjj(), WebText.PaymentReceived(), WebText.OverdueUnreceived(), WebText.OutstandingReceivable(), WebText.OverdueRate()];
        for (int i=0;i<5;i++)
        {
            cards.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,20));
            Panel card = new() { Dock=DockStyle.Fill, BackColor=Color.White, Margin=new Padding(0,0,10,0), Padding=new Padding(15,12,12,8) };
            // The border is drawn at Width-1 by Height-1 so the right and bottom edges stay inside
            // the client area.
            card.Paint += (_,e)=>{using Pen border=new(Color.FromArgb(232,239,250)); e.Graphics.DrawRectangle(border,0,0,card.Width-1,card.Height-1);};
            card.Controls.Add(new Label{Text=names[i],AutoSize=true,Location=new Point(12,8),Font=new Font(WebText.Xc(),9F),ForeColor=Color.FromArgb(102,112,133)});
            // The card at index 4 gets the rate placeholder text, and the others get the amount
            // placeholder.
            _metricLabels[i].Text = i == 4 ? WebText.Rate() : WebText.Yuan(); _metricLabels[i].AutoSize=true; _metricLabels[i].Location=new Point(12,34);
            _metricLabels[i].Font=new Font(WebText.Xc(),17F,FontStyle.Bold); _metricLabels[i].ForeColor=i==2?Color.FromArgb(220,74,74):Color.FromArgb(30,41,59);
            card.Controls.Add(_metricLabels[i]);
            cards.Controls.Add(card,i,0);
        }
        Panel body = new() { Dock=DockStyle.Fill, BackColor=Color.White, Padding=new Padding(16,12,16,10) };
        body.Paint += (_,e)=>{using Pen border=new(Color.FromArgb(232,239,250)); e.Graphics.DrawRectangle(border,0,0,body.Width-1,body.Height-1);};
        Panel titleBar = new() { Dock=DockStyle.Top, Height=42 };
        titleBar.Controls.Add(new Label{Text=WebText.ReceivableDetail(),AutoSize=true,Location=new Point(0,3),Font=new Font(WebText.Xc(),12F,FontStyle.Bold),ForeColor=Color.FromArgb(45,55,72)});
        _total.AutoSize=true; _total.Anchor=AnchorStyles.Top|AnchorStyles.Right; _total.Location=new Point(650,8); _total.ForeColor=Color.FromArgb(100,116,139);
        // Keeps _total right-aligned in the title bar but never lets it move left of x=12 on
        // narrow widths.
        titleBar.Resize += (_,_)=>_total.Left=Math.Max(12,titleBar.ClientSize.Width-_total.Width);
        titleBar.Controls.Add(_total);
        FlowLayoutPanel filters = new() { Dock=DockStyle.Top, Height=92, WrapContents=true, AutoScroll=false, Padding=new Padding(0,3,0,4), BackColor=Color.White };
        Style(_keyword,WebText.ReceivablePlaceholder(),210); Style(_customer,155,new Option(WebText.Yhffa(), WebText.Empty())); Style(_business,130,new Option(WebText.ApplicationScope(), WebText.Empty())); Style(_responsible,135,new Option(WebText.Owner(), WebText.Empty())); Style(_agent,220,new Option(WebText.Opeh(), WebText.Empty())); _agent.Visible=false;
        _status.DropDownStyle=ComboBoxStyle.DropDownList; _status.Width=125; _status.Height=30;
        _status.Items.AddRange([new Option(WebText.ReceivableStatus(), WebText.Empty()), new Option(WebText.Unpaid(), WebText.StatusUnpaid()), new Option(WebText.TextPartPayment(), WebText.Efhw())]);
        _status.SelectedIndex=0; _status.Margin=new Padding(4,4,4,5);
        Style(_overdueStatus,118,new Option(WebText.Dxfb(), WebText.Empty()), new Option(WebText.Overdue(), WebText.OverdueValue()), new Option(WebText.OverdueNot(), WebText.NotOverdueValue()));
        Style(_receiptStatus,132,new Option(WebText.IncomeStatus(), WebText.Empty()), new Option(WebText.Yswkxe(), WebText.StatusReceived()), new Option(WebText.ArrivalOff(), WebText.StatusArrived()), new Option(WebText.MatchingReceipt(), WebText.Yswkeg()));
        foreach (DateTimePicker picker in new[] { _startDate, _endDate }) picker.Margin=new Padding(4,4,4,5);
        _sort.DropDownStyle=ComboBoxStyle.DropDownList; _sort.Width=220; _sort.Height=30; _sort.Items.AddRange([new Option(WebText.Yjhkq(), WebText.SortDefault()), new Option(WebText.Zxgxsj(), WebText.Hnxe())]);
        _sort.SelectedIndex=0; _sort.Margin=new Padding(4,4,4,5);
        _moreFilters.Text = WebText.Brgs(); _moreFilters.Width=96; _moreFilters.Height=34; _moreFilters.FlatStyle=FlatStyle.Flat; _moreFilters.Margin=new Padding(4,4,4,5); _moreFilters.FlatAppearance.BorderColor=Color.FromArgb(203,213,225); _moreFilters.Visible=false;
        // The click only forces the filter panel to lay out again, and the button itself is
        // hidden.
        _moreFilters.Click += (_,_)=>filters.PerformLayout();
        // Reset sets each combo back to index 0, unticks both dates and goes to page 1. No change
        // handlers are attached to _status, _sort or the date pickers here, so the single Load at
        // the end is the only reload those steps cause.
        Button query=Btn(WebText.CustomerCommonPhrasesQuery(),true,async()=>{_page=1;await Load();}), reset=Btn(WebText.Reset(),false,async()=>{_keyword.Clear(); _customer.SelectedIndex=_business.SelectedIndex=_responsible.SelectedIndex=_agent.SelectedIndex=_status.SelectedIndex=_sort.SelectedIndex=0; _overdueStatus.SelectedIndex=_receiptStatus.SelectedIndex=0; _startDate.Checked=_endDate.Checked=false; _page=1; await Load();});
        filters.Controls.AddRange([_keyword,_customer,_business,_responsible,_status,_overdueStatus,_receiptStatus,_startDate,_endDate,_moreFilters,query,reset]);
        // The panel height is pinned at 92 on resize and whenever the wrap observer fires, so
        // wrapped rows beyond that height are clipped.
        filters.Resize += (_,_)=>filters.Height=92;
        ReferenceUi.ObserveWrappedFlow(filters, () => filters.Height = 92);
        filters.Height = 92;
        FlowLayoutPanel tabs = new() { Dock=DockStyle.Top, Height=40, WrapContents=false, BackColor=Color.White };
        string[] tabNames = [WebText.Yjf(), WebText.Yswkxe(), WebText.ArrivalOff(), WebText.MatchingReceipt(), WebText.Overdue(), WebText.OverdueNot()];
        // Parallel to tabNames by index. Each key is stored in its button's Tag and copied into
        // _activeTab on click.
        string[] keys = [WebText.UnreadyOverdue(), WebText.StatusReceived(), WebText.StatusArrived(), WebText.Yswkeg(), WebText.OverdueValue(), WebText.NotOverdueValue()];
        for (int i=0;i<keys.Length;i++)
        {
            // A for-loop variable is shared across iterations, so the local copy gives each click
            // handler its own index. Without it, every handler would read the final value 6.
            int index=i; _tabs[i]=new Button{Text=tabNames[i],Width=92,Height=32,FlatStyle=FlatStyle.Flat,Margin=new Padding(0,2,6,4),Tag=keys[i],Font=new Font(WebText.Xc(),9F)};
            _tabs[i].FlatAppearance.BorderColor=Color.FromArgb(226,232,240);
            // A click records the tab key, returns to page 1, calls FormatTabs and then reloads.
            _tabs[i].Click += async (_,_)=>{_activeTab=(string)_tabs[index].Tag!;_page=1;FormatTabs();await Load();}; tabs.Controls.Add(_tabs[i]);
        }
        FormatTabs(); ConfigureGrid();
        ComboBox pageSize = new ComboBox{DropDownStyle=ComboBoxStyle.DropDownList,Width=78,Height=30,Anchor=AnchorStyles.Top|AnchorStyles.Right};
        // SelectedItem is set before the handler is attached, so the initial value of 20 causes no
        // load.
        pageSize.Items.AddRange(new object[]{10,20,50,100}); pageSize.SelectedItem=_limit;
        // The pattern check skips the case where SelectedItem is null.
        pageSize.SelectedIndexChanged += async (_,_)=>{if(pageSize.SelectedItem is int size){_limit=size;_page=1;await Load();}};
        Panel footer = new() { Dock=DockStyle.Bottom, Height=45 };
        _prev.Text = WebText.Faa(); _next.Text = WebText.Burh(); foreach(Button button in new[]{_prev,_next}){button.Size=new Size(76,30);button.FlatStyle=FlatStyle.Flat;button.Anchor=AnchorStyles.Top|AnchorStyles.Right;button.FlatAppearance.BorderColor=Color.FromArgb(203,213,225);}
        // Previous stops at page 1. Next uses ceil(_rowCount/_limit) with a minimum of 1. For
        // example, 45 rows at 20 per page gives ceil(2.25)=3 pages, and 0 rows gives 1 page, so
        // Next does nothing.
        _prev.Click += async (_,_)=>{if(_page>1){_page--;await Load();}}; _next.Click += async (_,_)=>{int pages=Math.Max(1,(int)Math.Ceiling(_rowCount/(double)_limit));if(_page<pages){_page++;await Load();}};
        _pageText.AutoSize=true; _pageText.Anchor=AnchorStyles.Top|AnchorStyles.Right; _pageText.ForeColor=Color.FromArgb(100,116,139);
        // Places the pager relative to the footer's right edge, with minimum left offsets so the
        // controls do not overlap on narrow widths.
        footer.Resize += (_,_)=>{_prev.Left=Math.Max(22,footer.ClientSize.Width-170);_next.Left=_prev.Right+8;_pageText.Location=new Point(Math.Max(8,footer.ClientSize.Width-300),10);pageSize.Location=new Point(_pageText.Right+6,8);};
        footer.Controls.AddRange([_prev,_next,_pageText,pageSize]);
        TableLayoutPanel summary = new() { Dock=DockStyle.Bottom, Height=48, ColumnCount=5, BackColor=Color.FromArgb(249,250,252), Padding=new Padding(10,4,10,4) };
        string[] sumTitles = [WebText.CommitmentAmount(), WebText.Yjhyhkjh(), WebText.MatchingReceipt(), WebText.Yswkxe(), WebText.RemainingReceivable()];
        for (int i=0;i<5;i++)
        {
            summary.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,20));
            FlowLayoutPanel item = new() { Dock=DockStyle.Fill, WrapContents=false, Padding=new Padding(4,7,0,0), BackColor=Color.Transparent };
            item.Controls.Add(new Label{Text=sumTitles[i]+WebText.Xuhw(),AutoSize=true,ForeColor=Color.FromArgb(100,116,139),Font=new Font(WebText.Xc(),8F)});
            _summaryLabels[i].Text=WebText.Efp();_summaryLabels[i].AutoSize=true;_summaryLabels[i].ForeColor=Color.FromArgb(45,55,72);_summaryLabels[i].Font=new Font(WebText.Xc(),8F,FontStyle.Bold);
            item.Controls.Add(_summaryLabels[i]); summary.Controls.Add(item,i,0);
        }
        // WinForms docks the last-added control first, so titleBar, filters and tabs stack down
        // from the top. Footer docks at the bottom with summary above it, and the Fill grid takes
        // what remains.
        body.Controls.Add(_grid); body.Controls.Add(summary); body.Controls.Add(footer); body.Controls.Add(tabs); body.Controls.Add(filters); body.Controls.Add(titleBar);
        // Same ordering rule: header docks first, the cards sit below it, and the body fills the
        // rest.
        root.Controls.Add(body); root.Controls.Add(cards); root.Controls.Add(header); Controls.Add(root);
    }

    private void ConfigureGrid()
    {
        // AutoGenerateColumns is false, so only the columns added below appear. ReadOnly and
        // single full-row selection make clicks select rows rather than edit cells.
        _grid.Dock=DockStyle.Fill;_grid.AutoGenerateColumns=false;_grid.ReadOnly=true;_grid.AllowUserToAddRows=false;_grid.RowHeadersVisible=false;_grid.SelectionMode=DataGridViewSelectionMode.FullRowSelect;_grid.MultiSelect=false;_grid.AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.Fill;_grid.RowTemplate.Height=43;
        _grid.BackgroundColor=Color.White;_grid.BorderStyle=BorderStyle.None;_grid.CellBorderStyle=DataGridViewCellBorderStyle.SingleHorizontal;_grid.ColumnHeadersHeight=42;_grid.EnableHeadersVisualStyles=false;
        _grid.ColumnHeadersDefaultCellStyle=new DataGridViewCellStyle{BackColor=Color.FromArgb(247,249,252),ForeColor=Color.FromArgb(75,85,99),Font=new Font(WebText.Xc(),9F,FontStyle.Bold)};
        _grid.DefaultCellStyle=new DataGridViewCellStyle{Font=new Font(WebText.Xc(),9F),ForeColor=Color.FromArgb(55,65,81),SelectionBackColor=Color.FromArgb(239,246,255),SelectionForeColor=Color.FromArgb(31,41,55),Padding=new Padding(5,0,5,0)};
        Col(WebText.Dueaj(),WebText.DueDate(),82);Col(WebText.Db(),WebText.Yhffa(),180);Col(WebText.Dfafx(),WebText.ReceivableNo(),68);Col(WebText.Exojz(),WebText.ApplicationScope(),110);
        Col(WebText.CustomerName(),WebText.Yywpw(),160);Col(WebText.Jcwk(),WebText.Yjhyhkjh(),92);Col(WebText.Ydhub(),WebText.ReceiptPlan(),98);Col(WebText.ArrivedField(),WebText.ArrivingAmount(),98);
        // This column has no DataPropertyName, so CellFormatting finds it by Name and computes its
        // value from the row.
        _grid.Columns.Add(new DataGridViewTextBoxColumn{Name=WebText.OverdueValue(),HeaderText=WebText.RemainingReceivable(),FillWeight=92,MinimumWidth=64,SortMode=DataGridViewColumnSortMode.NotSortable});Col(WebText.Status(),WebText.StatusTitle(),78);Col(WebText.Ywqxr(),WebText.OverdueDays(),84);Col(WebText.Jada(),WebText.Ganm());Col(WebText.Yheph(),WebText.OverdueRemark());
        AddLinkColumn(WebText.Hvd(), WebText.Hvd()); AddLinkColumn(WebText.Arab(), WebText.Arab());
        // Skips the header row (RowIndex -1) and any row not bound to a ReceivableRow.
        _grid.CellFormatting += (_,e)=>{if(e.RowIndex<0||_grid.Rows[e.RowIndex].DataBoundItem is not ReceivableRow row)return;
            string p=_grid.Columns[e.ColumnIndex].DataPropertyName;
            // The three amount columns get a prefix and a fixed numeric format. Convert.ToDecimal
            // turns a null cell value into 0.
            if(p==WebText.Jcwk()||p==WebText.Ydhub()||p==WebText.ArrivedField())e.Value=$"{WebText.Iuns()}{Convert.ToDecimal(e.Value).ToString(WebText.AmountFormat())}";
            // The ID column is built from row.Id, whatever the cell held.
            if(p==WebText.Dfafx())e.Value=$"{WebText.Ehtq()}{row.Id}";
            // Convert.ToString turns a null value into an empty string, so TryParse fails and the
            // cell keeps its raw value. The same happens for any unparsable text.
            if((p==WebText.Dueaj()||p==WebText.Ywqxr())&&DateOnly.TryParse(Convert.ToString(e.Value),out var date))e.Value=date.ToString(WebText.Last5());
            // The value comes from Rem(row). Red means a positive remainder, and green covers zero
            // or a negative amount.
            if(_grid.Columns[e.ColumnIndex].Name==WebText.OverdueValue()){decimal rem=Rem(row);e.Value=$"{WebText.Iuns()}{rem.ToString(WebText.AmountFormat())}";if(e.CellStyle!=null)e.CellStyle.ForeColor=rem>0?Color.FromArgb(220,74,74):Color.FromArgb(34,156,105);}
            // Four known status codes are mapped to display text, and any other code is shown
            // unchanged.
            if(p==WebText.Status())e.Value=row.Status==WebText.StatusReceived()?WebText.Yswkxe():row.Status==WebText.StatusArrived()?WebText.ArrivalOff():row.Status==WebText.Yswkeg()?WebText.MatchingReceipt():row.Status==WebText.Efhw()?WebText.TextPartPayment():row.Status;
            // The arrived-amount cell is also turned red while Rem(row) is above zero.
            if(p==WebText.ArrivedField()&&Rem(row)>0&&e.CellStyle!=null)e.CellStyle.ForeColor=Color.FromArgb(220,74,74);
        };
        // A double-click on any data cell opens the detail dialog, and header double-clicks are
        // excluded by RowIndex.
        _grid.CellDoubleClick += async (_, e) => {
            if (e.RowIndex >= 0 && _grid.Rows[e.RowIndex].DataBoundItem is ReceivableRow row)
                await ReceivableDetailDialog.ShowAsync(_api, row.Id, this);
        };
        // CellContentClick fires for link-cell text, and the two link columns are told apart by
        // Name. Each link column was added with the same string as both its name and its text.
        _grid.CellContentClick += async (_, e) => {
            if (e.RowIndex < 0 || _grid.Rows[e.RowIndex].DataBoundItem is not ReceivableRow row) return;
            if (_grid.Columns[e.ColumnIndex].Name == WebText.Hvd())
                await ReceivableDetailDialog.ShowAsync(_api, row.Id, this);
            else if (_grid.Columns[e.ColumnIndex].Name == WebText.Arab())
                await ReceivableFollowUpDialog.ShowAsync(_api, row.Id, this);
        };
    }
}
