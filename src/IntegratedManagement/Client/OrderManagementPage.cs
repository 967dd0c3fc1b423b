/*
 * Builds an order management screen: a scrolling two-column layout with a toolbar, five stat
 * cards, a filter card, an order grid with a pager and a sidebar, plus a detail host that starts
 * hidden. The constructor creates every control first and only then calls Layout, which reads
 * those fields to assemble the page. Filter combo boxes, status tab buttons, reset and query all
 * end in Reload, while the pager calls Load with its page and size. LayoutFilters resizes the
 * filter card from the wrapped content, reading shared state such as _batch and _options.
 */
using OrderManagement;
namespace IntegratedManagement.Client;
internal sealed partial class OrderManagementPage : UserControl
{
	/// <summary>
	/// _initialOrder is parsed once from the route's query string and stays null if the route
	/// carries no positive order id.
	/// </summary>
	private readonly ClientApi _api; private readonly ClientUser _user; private readonly Func<string, Task> _navigate; private readonly long? _initialOrder;
	private readonly Panel _scroll,_detailHost;
	private readonly CustomerRoundedTextBox _keyword;
	private readonly ComboBox _status,_sales,_agents,_parent,_subject;
	private readonly ExpenseDateFilter _from,_to;
	private readonly DataGridView _grid;
	private readonly Label[] _stats=new Label[5],_today=new Label[4];
	/// <summary>
	/// Filters fills this array by position in StatusTabs, so StatusTabs can hold at most six
	/// entries.
	/// </summary>
	private readonly Button[] _statusTabs=new Button[6];
	private readonly OrderStatusRing _ring=new(); private readonly Label _batchHint;
	private readonly TableLayoutPanel _left,_sidebar,_layout,_filter; private readonly FlowLayoutPanel _filterInputs,_filterFooter,_batchTools;
	private readonly TableLayoutPanel _statCards;
	private readonly ReferencePager _pager; private readonly Button _add,_import,_review,_batchCommit,_batchDelete;
	private readonly HashSet<long> _selection=[];
	private OrderOptions _options; private List<OrderItem> _rows=[]; private int _page=1,_size=20,_queryVersion;
	private string _activeTab = baa.dvb.fH(),_batch = baa.dvb.fH(); private bool _binding,_compactGrid;
	private Control _filterCard;
	private int _detailVersion;
	public OrderManagementPage(ClientApi api,ClientUser user,string route,Func<string,Task> navigate)
	{
		_api=api;_user=user;_navigate=navigate;_initialOrder=OrderRoute(route);
		// _scroll and _detailHost both fill the control; only the scroll panel is visible at
		// first.
		Tag=baa.dvb.HM(); Font=ReferenceUi.Font();BackColor=Surface;_scroll=new() { Dock=DockStyle.Fill, AutoScroll=true, BackColor=Surface, Padding=new(12) };
		_detailHost=new() { Dock=DockStyle.Fill, Visible=false };
		_keyword=new() { PlaceholderText=baa.dvb.aeC(), Height=34 }; _status=Select(104);_sales=Select(104);_agents=Select(104);_parent=Select(104);_subject=Select(104);
		_from=new() { Placeholder=baa.dvb.VV(), Height=34 };_to=new() { Placeholder=baa.dvb.Vv(), Height=34 };
		_grid=new();_batchHint=ReferenceUi.Text(baa.dvb.fH(),9,color:Muted);
		_left=Column();_sidebar=Column();_layout=new();_filter=Column();_filterInputs=new() { Dock=DockStyle.Fill, WrapContents=true, Margin=Padding.Empty };_filterFooter=new() { Dock=DockStyle.Fill, WrapContents=true, Margin=Padding.Empty };_batchTools=new() { Dock=DockStyle.Fill, WrapContents=true, Margin=Padding.Empty };_statCards=new() { ColumnCount=5, RowCount=1 };
		_pager=new();_add=ReferenceUi.Button(baa.dvb.aec(),true,105);_import=ReferenceUi.Button(baa.dvb.aeD(),false,88);_review=ReferenceUi.Button(baa.dvb.aed(),false,88);_batchCommit=ReferenceUi.Button(baa.dvb.aeE(),true,94);_batchDelete=ReferenceUi.Button(baa.dvb.aee(),false,108);
		// Layout must run after every field above is assigned, because it wires events on them and
		// adds them to containers.
		Layout();Controls.AddRange([_scroll,_detailHost]);
	}
	/// <summary>
	/// Takes the text after the first '?', splits it on '&amp;' and each pair on its first '=', and
	/// returns the first value that parses as a positive long under either accepted key. A value of
	/// 42 is returned, while 0, -5 or text are skipped; a route with no '?' gives an empty loop and
	/// null.
	/// </summary>
	private static long? OrderRoute(string route)
	{
		if(route is null)return null;
		foreach(var part in route.Split('?',2).ElementAtOrDefault(1)?.Split('&')??[])
			{
				var item=part.Split('=',2);
				if(item.Length==2&&(item[0]==baa.dvb.aeF()||item[0]==baa.dvb.aef())&&long.TryParse(item[1],out var order)&&order>0)return order;
		}
		return null;
	}
	private void Layout()
	{
		var toolbarHost=ReferenceUi.Card(74,15);toolbarHost.Padding=new Padding(15,8,8,0);var actions=ReferenceUi.Heading(baa.dvb.aeG(),baa.dvb.aeg(),58);toolbarHost.Controls.Add(actions);
		// The review button switches batch mode on and off, sending the default mode value when
		// review mode is already active.
		_add.Click+=async (_,_)=>await Create();_import.Click+=async (_,_)=>await Import();_review.Click+=(_,_)=>Batch(_batch==baa.dvb.aeX()?baa.dvb.fH():baa.dvb.aeX());
		// The three toolbar buttons start hidden.
		ReferenceUi.Right(actions,_import,_review,_add);_import.Visible=_review.Visible=_add.Visible=false;
		// The order of the Add calls sets the vertical order in the left column: toolbar, stat
		// cards, filter card, then grid.
		Add(_left,toolbarHost);Stats();Add(_left,_statCards);Filters();
		// The filter card starts at 118 px high; LayoutFilters recalculates the height on every
		// resize.
		_filterCard=Horizontal(_filter,14);_filterCard.AutoSize=false;_filterCard.Height=118;_filterCard.Resize+=(_,_)=>LayoutFilters();Add(_left,_filterCard);Grid();
		var grid=Column();Add(grid,_grid);var pageBar=new Panel { Height=54, Dock=DockStyle.Top };pageBar.Controls.Add(_pager);_pager.Changed+=async (page,size)=>await Load(page,size);Add(grid,pageBar);Add(_left,Horizontal(grid,10));
		// The left column takes the remaining width and the sidebar keeps a fixed 260 px.
		Sidebar();_layout.Dock=DockStyle.Top;_layout.AutoSize=true;_layout.AutoSizeMode=AutoSizeMode.GrowAndShrink;_layout.ColumnCount=2;_layout.RowCount=1;_layout.ColumnStyles.Add(new(SizeType.Percent,100));_layout.ColumnStyles.Add(new(SizeType.Absolute,260));
		_left.Margin=new Padding(0,0,16,0);_sidebar.Margin=Padding.Empty;_layout.Controls.Add(_left,0,0);_layout.Controls.Add(_sidebar,1,0);_scroll.Controls.Add(_layout);
		// LayoutFilters runs once here because the filter card has only just been created.
		_scroll.Resize+=(_,_)=>Fit();LayoutFilters();
	}
	private void Stats()
	{
		_statCards.Height=112;_statCards.Dock=DockStyle.Top;_statCards.Margin=new(0,0,0,14);
		string[] labels={baa.dvb.aeH(),baa.dvb.dL(),baa.dvb.aDB(),baa.dvb.aeh(),baa.dvb.dM()},
			notes={baa.dvb.aeI(),baa.dvb.aei(),baa.dvb.aeJ(),baa.dvb.aej(),baa.dvb.aeK()},
			icons={baa.dvb.jK(),baa.dvb.jl(),baa.dvb.uk(),baa.dvb.vX(),baa.dvb.abW()};
		Color[] colors={Blue,Color.SeaGreen,Color.DarkOrange,Color.MediumSlateBlue,Color.LightSeaGreen};
		for(var i=0;i<labels.Length;i++)
		{
			// Each of the five columns gets 20 percent, so the cards share the width equally.
			_statCards.ColumnStyles.Add(new(SizeType.Percent,20));
			// The last card has no right margin, so the row ends flush with the edge.
			var card=ReferenceUi.Card(112,15);card.Dock=DockStyle.Fill;card.Margin=new(0,0,i==4?0:10,0);
			var name=ReferenceUi.Text(labels[i],9,color:Muted);name.Location=new(11,10);
			_stats[i]=ReferenceUi.Text(baa.dvb.Hi(),16,true,color:Ink);_stats[i].AutoSize=false;_stats[i].AutoEllipsis=true;_stats[i].SetBounds(11,33,100,32);
			var hint=ReferenceUi.Text(notes[i],8,color:Muted);hint.Location=new(12,73);
			var icon=ReferenceUi.Icon(icons[i],colors[i]);icon.Anchor=AnchorStyles.Top|AnchorStyles.Right;
			var stat=_stats[i];
			// Keeps the icon 49 px from the right edge but never left of x=195, and fits the value
			// label in between with at least 82 px. At a width of 300 the icon sits at 251 and the
			// label is 235 wide; at 200 the icon stays at 195 and the label is 135 wide.
			void Place(object _,EventArgs _2){icon.Location=new(Math.Max(195,card.ClientSize.Width-49),14);stat.Width=Math.Max(82,card.ClientSize.Width-stat.Left-54);}
			// Called once right away so the card is laid out before its first resize.
			card.Resize+=Place;card.Controls.AddRange([name,stat,hint,icon]);Place(null,EventArgs.Empty);
			_statCards.Controls.Add(card,i,0);
		}
	}
	private void Filters()
	{
		// One StatusTabs key is left out of the combo box, and the entry whose key is the default
		// value gets its own caption.
		foreach(var tab in StatusTabs.Where(tab=>tab.Item1!=baa.dvb.aDb()))_status.Items.Add(new StatusOption(tab.Item1,tab.Item1==baa.dvb.fH()?baa.dvb.jd():tab.Item2));
		_status.SelectedIndex=0;_keyword.Width=228;_keyword.AccessibleName=baa.dvb.aek();
		foreach(Control control in new Control[] { _keyword, _status, _sales, _agents, _parent, _subject, _from, _to })
		{
			// Combo boxes are wrapped in a frame, so _agents.Parent is that frame, which
			// LayoutFilters relies on.
			Control field=control is ComboBox?new FilterFieldFrame(control):control;
			field.Margin=new(0,0,8,6);
			_filterInputs.Controls.Add(field);
		}
		_parent.SelectedIndexChanged += (_,_)=>RefreshAgents();
		// SelectionChangeCommitted fires only on a user's choice, so setting SelectedIndex in
		// code, as reset does, triggers no reload here.
		foreach(var input in new[]{_status,_sales,_agents,_parent,_subject})input.SelectionChangeCommitted+=async (_,_)=>await Reload();
		for(var i=0;i<StatusTabs.Length;i++)
		{
			var tab=StatusTabs[i];
			var button=new OrderFilterPill { Text=tab.Item2, Size=new(74,30), Margin=new(0,0,7,4) };
			_statusTabs[i]=button;
			button.Click+=async (_,_)=>
			{
				// The active tab is stored and the status box refreshed before the query runs, so
				// Reload sees the new tab.
				_activeTab=tab.Item1;FillStatus();
				await Reload();
			};
			_filterFooter.Controls.Add(button);
		}
		var reset=ReferenceUi.Button(baa.dvb.jw(),false,59);var query=ReferenceUi.Button(baa.dvb.ky(),true,59);
		query.BackColor=Color.FromArgb(57,156,251);query.FlatAppearance.BorderColor=query.BackColor;
		reset.Click+=async (_,_)=>
		{
			_keyword.Clear();_from.Clear();_to.Clear();_status.SelectedIndex=0;_activeTab=baa.dvb.fH();if(_sales.Items.Count>0)_sales.SelectedIndex=0;
			// Picks the first sales entry after index 0 whose target user shares the current
			// user's department; with no department the first entry stays selected.
			for(var i=1;i<_sales.Items.Count;i++)if(_user.DepartmentId!=null&&((ClientUser)((OrderOption)_sales.Items[i]).Target).DepartmentId==_user.DepartmentId){_sales.SelectedIndex=i;break;}
			// Reset also leaves batch mode before reloading.
			FillStatus();_batch=baa.dvb.fH();await Reload();
		};
		query.Click+=async (_,_)=>await Reload();
		var filterTools=new TableLayoutPanel { Dock=DockStyle.Fill, ColumnCount=2, RowCount=1, Margin=Padding.Empty };
		// The 132 px action column matches the width subtracted for the tab row in LayoutFilters.
		filterTools.ColumnStyles.Add(new(SizeType.Percent,100));filterTools.ColumnStyles.Add(new(SizeType.Absolute,132));
		var actions=new FlowLayoutPanel { Dock=DockStyle.Top, Height=35, WrapContents=false, Margin=Padding.Empty };
		reset.Margin=new(0,0,10,0);query.Margin=Padding.Empty;actions.Controls.AddRange([reset,query]);
		filterTools.Controls.Add(_filterFooter,0,0);filterTools.Controls.Add(actions,1,0);
		_batchHint.Margin=new(0,9,12,0);
		_batchCommit.Click+=async (_,_)=>await Commit();_batchDelete.Click+=(_,_)=>Batch(baa.dvb.uL());
		var batchClose=ReferenceUi.Button(baa.dvb.aeL(),false,88);batchClose.Click+=(_,_)=>Batch(baa.dvb.fH());
		_batchTools.Controls.AddRange([_batchHint,_batchCommit,_batchDelete,batchClose]);_batchTools.Visible=false;
		_filter.AutoSize=false;_filter.Dock=DockStyle.Fill;
		// The four rows are inputs, a 1 px divider, tabs with actions, and batch tools;
		// LayoutFilters sets the heights of rows 0 to 3 in this order.
		Add(_filter,_filterInputs);Add(_filter,new Panel { Height=1, BackColor=Line, Dock=DockStyle.Top, Margin=new(0,1,0,0) });Add(_filter,filterTools);Add(_filter,_batchTools);FillStatus();
	}
	private void LayoutFilters()
	{
		// Skipped while the card is not yet created or is too narrow to measure.
		if(_filterCard is null||_filterCard.Width<60)return;
		var width=_filterCard.Width-_filterCard.Padding.Horizontal-6;
		// The agents frame is left out of the count when there are no agents or _options is still
		// null, because a null count does not compare greater than 0.
		var inputHeight=Rows(_filterInputs.Controls.Cast<Control>().Where(control=>control!=_agents.Parent||_options?.Agents.Count>0),width,40);
		var tabHeight=Rows(_statusTabs,width-132,35);
		// The batch row collapses to 0 in the default mode; otherwise it is measured from its
		// visible controls plus 6 px.
		var batchHeight=_batch==baa.dvb.fH()?0:Rows(_batchTools.Controls.Cast<Control>().Where(c=>c.Visible),width,39)+6;
		int[] heights={inputHeight,10,tabHeight,batchHeight};
		for(var i=0;i<heights.Length;i++){_filter.RowStyles[i].SizeType=SizeType.Absolute;_filter.RowStyles[i].Height=heights[i];}
		// Height is set only when it changes, because setting it raises Resize, which calls this
		// method again.
		var total=heights.Sum()+_filterCard.Padding.Vertical;if(_filterCard.Height!=total)_filterCard.Height=total;
	}
	protected override bool ProcessCmdKey(ref Message message,Keys keyData)
	{
		// Enter in the keyword box starts a reload without awaiting it and consumes the key.
		if(keyData==Keys.Enter&&_keyword.ContainsFocus){_=Reload();return true;}
		return base.ProcessCmdKey(ref message,keyData);
	}
	/// <summary>
	/// The value is clamped to the control's 0 to 99,999,999.99 range before assignment, since
	/// NumericUpDown rejects an out-of-range Value; -5 becomes 0.
	/// </summary>
	private static NumericUpDown Money(decimal value)=>new() { Maximum=99999999.99M, Minimum=0, DecimalPlaces=2, ThousandsSeparator=true, Value=Math.Clamp(value,0,99999999.99M) };
	/// <summary>
	/// Falls back to the first option when no id matches, and leaves the box with no selection if
	/// it holds no OrderOption.
	/// </summary>
	private static void Select(ComboBox box,long? id)=>box.SelectedItem=box.Items.OfType<OrderOption>().FirstOrDefault(option=>option.Id==id)??box.Items.OfType<OrderOption>().FirstOrDefault();
}
