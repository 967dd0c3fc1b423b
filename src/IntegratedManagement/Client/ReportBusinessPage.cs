/*
 * Shows a filterable, pageable grid of business report rows for one category at a time, with four
 * summary numbers, category tabs and dialogs to add, batch-create, edit, delete and export rows.
 * LoadDataAsync is the hub: it refetches the report configuration and the current page, then
 * rebuilds the tabs, the manager filter, the permission-driven buttons and the grid through
 * BindGrid. Edits flow back through SaveCellAsync for in-grid changes and through ShowEditorAsync
 * or BatchCreateAsync for dialogs, and each ends by calling LoadDataAsync again. The flags
 * _loading, _savingCell and _binding are shared guards that stop these paths from running into one
 * another.
 */
using System.Runtime.InteropServices;
using IntegratedManagement.Shared;

namespace IntegratedManagement.Client;

internal sealed class ReportBusinessPage : UserControl
{
    private readonly ClientApi _api;
    private readonly ClientUser _user;
    private readonly Func<string,Task>? _navigate;
    /// <summary>
    /// Null until the first successful LoadDataAsync and reset to null when a load fails, so every
    /// dialog entry point checks it before use.
    /// </summary>
    private ReportConfiguration? _configuration;
    private readonly Label _detailTitle=new(){AutoSize=true,Font=ReferenceUi.Font(12,true),Location=new Point(18,12)};
    private readonly Label _detailCount=new(){AutoSize=true,ForeColor=ReferenceUi.Muted,Location=new Point(18,37)};
    private readonly Button _categories=ReferenceUi.Button(baa.dvb.aFV(),false,94);
    private readonly Button _addCategory=ReferenceUi.Button(baa.dvb.aHk(),false,110);
    /// <summary>
    /// Holds the add and batch buttons so LoadDataAsync can show or hide both from the edit
    /// permission in one loop.
    /// </summary>
    private readonly List<Button> _editButtons=[];
    private readonly CustomerRoundedTextBox _keyword=new(){Width=250,PlaceholderText=baa.dvb.aHL()};
    private readonly ExpenseFormCombo _paid=new(baa.dvb.jd()){Width=110};
    private readonly ExpenseFormCombo _manager=new(baa.dvb.rl()){Width=145,DisplayMember=baa.dvb.RX()};
    private readonly ExpenseDateFilter _start=new(){Width=130,Placeholder=baa.dvb.VV()};
    private readonly ExpenseDateFilter _end=new(){Width=130,Placeholder=baa.dvb.Vv()};
    private readonly FlowLayoutPanel _tabs=new(){Dock=DockStyle.Top,Height=50,WrapContents=false,BackColor=Color.White};
    private readonly TableLayoutPanel _stats=new(){Dock=DockStyle.Top,Height=112,ColumnCount=4};
    private readonly DataGridView _grid=new();
    private readonly Label[] _numbers=[new(),new(),new(),new()];
    private readonly Label _empty=new(){Text=baa.dvb.aHl(),TextAlign=ContentAlignment.MiddleCenter,ForeColor=ReferenceUi.Muted,Visible=false};
    private readonly ReferencePager _pager=new();
    private readonly Label _error=ReferenceUi.Text(baa.dvb.fH(),9,false,Color.Firebrick);
    /// <summary>
    /// Row list for the current page; grid row indexes map one-to-one onto it because BindGrid adds
    /// one grid row per entry in order.
    /// </summary>
    private IReadOnlyList<BusinessReportRow> _rows=[];
    /// <summary>
    /// The fields that became grid columns in the last BindGrid call; SaveCellAsync looks a
    /// column's field definition up here by column name.
    /// </summary>
    private IReadOnlyList<ReportFieldDefinition> _visibleFields=[];
    private string _category=baa.dvb.es();
    /// <summary>
    /// _binding marks programmatic cell writes, _loading marks a fetch in progress, and _savingCell
    /// marks a cell save in flight; the handlers below bail out on these to avoid re-entrant loads
    /// and saves.
    /// </summary>
    private bool _binding,_loading,_savingCell,_canEdit,_canDelete;
    private object? _oldCellValue;
    private Button? _batchButton;
    /// <summary>
    /// One-based page number and page size sent to the server; query, reset and tab switches all
    /// put _page back to 1.
    /// </summary>
    private int _page=1,_limit=10;
    private long _total;

    public ReportBusinessPage(ClientApi api,ClientUser user,Func<string,Task>? navigate=null)
    {
        _api=api;_user=user;_navigate=navigate;Tag=baa.dvb.HM();BackColor=ReferenceUi.Background;Padding=new Padding(22);
        var head=ReferenceUi.Heading(baa.dvb.aHM(),null,62);
        _stats.BackColor=Color.Transparent;
        // Four equal 25% columns, one per summary card filled in the loop below.
        for(var i=0;i<4;i++) _stats.ColumnStyles.Add(new(SizeType.Percent,25));
        var labels=new[]{baa.dvb.aHm(),baa.dvb.aHN(),baa.dvb.aHn(),baa.dvb.aHO()};
        var colors=new[]{ReferenceUi.Blue,Color.FromArgb(24,156,109),Color.FromArgb(220,146,39),Color.FromArgb(123,94,177)};
        for(var i=0;i<4;i++)
        {
            var card=new Panel{Dock=DockStyle.Fill,Margin=new Padding(0,0,12,12),BackColor=Color.White};
            card.Controls.Add(new Label{Text=labels[i],Location=new Point(20,16),AutoSize=true,ForeColor=ReferenceUi.Muted,Font=ReferenceUi.Font(9)});
            // Each card's number label is kept in _numbers so LoadDataAsync can write Total, Year,
            // Month and LastMonth into positions 0 to 3.
            _numbers[i]=new(){Text=baa.dvb.ub(),Location=new Point(20,43),AutoSize=true,ForeColor=colors[i],Font=ReferenceUi.Font(19,true)};
            card.Controls.Add(_numbers[i]);_stats.Controls.Add(card,i,0);
        }
        BuildTabs();
        _paid.Items.AddRange([baa.dvb.jd(),baa.dvb.aHo(),baa.dvb.aHP()]);_paid.SelectedIndex=0;
        // A placeholder option with Id 0 comes first; FilterManagerId treats any Id that is not
        // positive as no manager filter.
        _manager.Items.Add(new ReportManagerOption(0,baa.dvb.rl()));_manager.SelectedIndex=0;
        _start.Checked=_end.Checked=false;
        var filters=new Panel{Dock=DockStyle.Top,Height=65,BackColor=Color.White,Padding=new(14,14,8,8)};
        var flow=new FlowLayoutPanel{Dock=DockStyle.Fill,WrapContents=true,AutoScroll=false};
        // Keeps the filter panel as tall as the wrapped flow: the flow's height comes from
        // WrappedFlowHeight with a row height of 36, and the panel adds 22 for its own top and
        // bottom padding (14 + 8).
        void resizeFilters()
        {
            var height=ReferenceUi.WrappedFlowHeight(flow,36);
            flow.Height=height;filters.Height=height+22;
        }
        var query=ReferenceUi.Button(baa.dvb.jW(),true,84);query.Click+=async(_,_)=>{_page=1;await LoadDataAsync();};
        // Reset clears every filter back to its first or unchecked state and reloads from page 1.
        var reset=ReferenceUi.Button(baa.dvb.jw(),false,70);reset.Click+=async(_,_)=>{_keyword.Clear();_paid.SelectedIndex=_manager.SelectedIndex=0;_start.Checked=_end.Checked=false;_page=1;await LoadDataAsync();};
        var dateSeparator=ReferenceUi.DateRangeSeparator();dateSeparator.Margin=new(0,0,6,0);
        foreach(var control in new Control[]{_start,_end,_paid,_manager,_keyword}) control.Margin=new(0,0,8,0);
        flow.Controls.AddRange(new Control[]{_start,dateSeparator,_end,_paid,_manager,_keyword,query,reset});
        filters.Controls.Add(flow);InputFieldHeight.ApplyTree(flow);
        flow.Resize+=(_,_)=>resizeFilters();
        ReferenceUi.ObserveWrappedFlow(flow,resizeFilters);
        filters.Resize+=(_,_)=>resizeFilters();resizeFilters();
        var detail=new Panel{Dock=DockStyle.Top,Height=66,BackColor=Color.White};detail.Controls.AddRange([_detailTitle,_detailCount]);
        // _canEdit is still false here, so add and batch start hidden until LoadDataAsync has read
        // the permissions.
        var add=ReferenceUi.Button(baa.dvb.aCL(),false,82);add.Visible=_canEdit;add.Click+=async(_,_)=>await EditAsync(null);
        var batch=ReferenceUi.Button(baa.dvb.aHp(),false,94);batch.Visible=_canEdit;_batchButton=batch;_editButtons.Add(add);_editButtons.Add(batch);batch.Click+=async(_,_)=>await BatchCreateAsync();
        var export=ReferenceUi.Button(baa.dvb.aHQ(),true,108);export.Click+=async(_,_)=>await ExportAsync();
        _categories.Click+=async(_,_)=>await EditCategoriesAsync(false);
        _addCategory.Click+=async(_,_)=>await EditCategoriesAsync(true);
        ReferenceUi.Right(detail,add,batch,export,_categories,_addCategory);
        ReferenceUi.Grid(_grid,42);
        _grid.Controls.Add(_empty);
        // Keeps the empty-state label inside the grid just below the top edge, spanning the client
        // width; Math.Max stops the width going negative on a very narrow grid.
        _grid.Resize+=(_,_)=>_empty.SetBounds(0,48,Math.Max(0,_grid.ClientSize.Width-4),64);
        _grid.ReadOnly=false;
        _grid.EditMode=DataGridViewEditMode.EditOnKeystrokeOrF2;
        _grid.SelectionMode=DataGridViewSelectionMode.CellSelect;
        _grid.CellBorderStyle=DataGridViewCellBorderStyle.Single;
        _grid.ColumnHeadersBorderStyle=DataGridViewHeaderBorderStyle.Single;
        _grid.GridColor=Color.FromArgb(232,236,244);
        _grid.DefaultCellStyle.ForeColor=ReferenceUi.Ink;
        _grid.AlternatingRowsDefaultCellStyle.BackColor=Color.FromArgb(250,252,255);
        // Draws the paid column as a coloured badge instead of plain text: the paid date plus a
        // suffix when IsPaid has a PaidAt, a fixed text when it is paid with no date, and another
        // text when unpaid. The cell being edited is skipped so its combo editor stays visible.
        _grid.CellPainting+=(_,e)=>
        {
            if(e.RowIndex<0||e.ColumnIndex<0||_grid.Columns[e.ColumnIndex].Name!=baa.dvb.Fp()||
               (_grid.IsCurrentCellInEditMode&&_grid.CurrentCell?.RowIndex==e.RowIndex&&
                _grid.CurrentCell.ColumnIndex==e.ColumnIndex)) return;
            var row=_rows[e.RowIndex];
            ReferenceUi.Badge(e,row.IsPaid?string.IsNullOrEmpty(row.PaidAt)?baa.dvb.aHP():row.PaidAt+baa.dvb.aHt():baa.dvb.aBG(),
                Color.White,row.IsPaid?Color.FromArgb(27,151,100):Color.FromArgb(230,143,63));
        };
        // Double-click opens the editor only on editable columns and not while a cell save is
        // running.
        _grid.CellDoubleClick+=(_,e)=>
        {
            if(_canEdit&&!_savingCell&&e.RowIndex>=0&&e.ColumnIndex>=0&&!_grid.Columns[e.ColumnIndex].ReadOnly)
            { _grid.CurrentCell=_grid[e.ColumnIndex,e.RowIndex];_grid.BeginEdit(true); }
        };
        _grid.CellBeginEdit+=(_,e)=>
        {
            // Cancelling here blocks editing during a load or save; the value recorded otherwise
            // is what SaveCellAsync compares against and restores on failure.
            if(!_canEdit||_savingCell||_loading) { e.Cancel=true;return; }
            _oldCellValue=_grid[e.ColumnIndex,e.RowIndex].Value;
        };
        _grid.CellEndEdit+=async(_,e)=>await SaveCellAsync(e.RowIndex,e.ColumnIndex);
        // Content clicks drive the two action columns that BindGrid adds by name: the link column
        // navigates using TicketId and SubTicketId when a navigate callback exists, and the button
        // column deletes when deletion is allowed.
        _grid.CellContentClick+=async(_,e)=>
        {
            if(e.RowIndex<0||e.ColumnIndex<0||_savingCell) return;
            var row=_rows[e.RowIndex];var fieldName=_grid.Columns[e.ColumnIndex].Name;
            if(fieldName==baa.dvb.aEs()&&row.TicketId>0&&_navigate is not null)
                await _navigate(baa.dvb.aYT()+row.TicketId+baa.dvb.BaP()+row.SubTicketId+baa.dvb.auR());
            else if(fieldName==baa.dvb.aad()&&_canDelete) await DeleteAsync(row);
        };
        // Grid data errors are swallowed and shown in the error label rather than raised as
        // exceptions.
        _grid.DataError+=(_,e)=>{e.ThrowException=false;_error.Text=baa.dvb.aHU();};
        var dataRegion=new Panel{Dock=DockStyle.Fill,BackColor=Color.White};dataRegion.Controls.Add(_grid);dataRegion.Controls.Add(detail);
        // Docked controls are laid out from the last one added: head, stats, tabs and filters
        // stack down from the top, pager and error sit at the bottom, and dataRegion, added first,
        // fills the rest.
        _pager.Dock=DockStyle.Bottom;_error.Dock=DockStyle.Bottom;Controls.Add(dataRegion);Controls.Add(_pager);Controls.Add(_error);Controls.Add(filters);Controls.Add(_tabs);Controls.Add(_stats);Controls.Add(head);
        _pager.Changed+=async(page,limit)=>{_page=page;_limit=limit;await LoadDataAsync();};
    }
    /// <summary>
    /// Rebuilds one button per configured category, highlighting the one whose Code equals
    /// _category. Clicking a tab switches category, resets to page 1, redraws the tabs and reloads.
    /// With no configuration loaded the tab strip ends up empty.
    /// </summary>
    private void BuildTabs()
    {
        _tabs.Controls.Clear();_tabs.AutoScroll=true;
        foreach(var category in _configuration?.Categories??[])
        {
            var key=category.Code;
            var tab=ReferenceUi.Button(category.Name,key==_category,122);tab.Margin=new(10,7,0,0);
            tab.Click+=async(_,_)=>{_category=key;_page=1;BuildTabs();await LoadDataAsync();};
            _tabs.Controls.Add(tab);
        }
    }
    /// <summary>
    /// Refetches the configuration and the current page, then refreshes everything that depends on
    /// them. It returns at once if a load or cell save is already running, which is why callers
    /// that save must clear _savingCell before calling it. On any failure it clears the
    /// configuration and permissions, hides the edit and category buttons and makes the grid
    /// read-only, so nothing can be edited against stale data.
    /// </summary>
    public async Task LoadDataAsync()
    {
        if(_loading||_savingCell||IsDisposed) return;_loading=true;_error.Text=baa.dvb.fH();
        try
        {
            _configuration=await _api.GetReportConfigurationAsync();
            // The manager filter id is read before the combo is cleared and refilled, then used to
            // reselect the same manager by Id; if that manager is gone, item 0 is selected and the
            // second FilterManagerId call below returns null.
            var managerId=FilterManagerId();
            _manager.BeginUpdate();
            try
            {
                _manager.Items.Clear();_manager.Items.Add(new ReportManagerOption(0,baa.dvb.rl()));
                foreach(var manager in _configuration.Managers) _manager.Items.Add(manager);
                _manager.SelectedItem=_manager.Items.Cast<ReportManagerOption>()
                    .FirstOrDefault(manager=>manager.Id==managerId)??_manager.Items[0];
            }
            finally{_manager.EndUpdate();}
            // If the current category no longer exists, the first configured category is used, or
            // the default code when there are none.
            if(_configuration.Categories.All(item=>item.Code!=_category))
                _category=_configuration.Categories.FirstOrDefault()?.Code??baa.dvb.es();
            BuildTabs();
            // Paid filter index 0 sends null (no filter); indexes 1 and 2 send the two filter
            // values to the server.
            var paid=_paid.SelectedIndex switch{1=>baa.dvb.Bau(),2=>baa.dvb.Wo(),_=>null};
            var data=await _api.GetBusinessReportsAsync(_category,_keyword.Text,paid,
                _start.Checked?_start.Value.ToString(baa.dvb.gV()):null,
                _end.Checked?_end.Value.ToString(baa.dvb.gV()):null,_page,_limit,
                managerId: FilterManagerId());
            _rows=data.List;_total=data.Total;_canEdit=data.Permissions.CanEdit;_canDelete=data.Permissions.CanDelete;
            _grid.ReadOnly=false;
            _categories.Visible=_addCategory.Visible=_configuration.CanManage;
            foreach(var button in _editButtons) button.Visible=_canEdit;
            // Batch creation is only offered on the default category, the same one
            // BatchCreateAsync requires.
            if(_batchButton is not null) _batchButton.Visible=_canEdit&&_category==baa.dvb.es();
            _numbers[0].Text=data.Stats.Total.ToString(baa.dvb.Kk());
            _numbers[1].Text=data.Stats.Year.ToString(baa.dvb.Kk());
            _numbers[2].Text=data.Stats.Month.ToString(baa.dvb.Kk());
            _numbers[3].Text=data.Stats.LastMonth.ToString(baa.dvb.Kk());
            BindGrid(data.Fields);
            _detailTitle.Text=(_configuration.Categories.FirstOrDefault(item=>item.Code==_category)?.Name??baa.dvb.BaV())+baa.dvb.BaW();
            _detailCount.Text=baa.dvb.Km()+_total.ToString(baa.dvb.Kk())+baa.dvb.JO()+
                (_canEdit?baa.dvb.BaX():baa.dvb.Baw());
            _pager.Update(_total,_page,_limit);
        }
        catch(Exception error)
        {
            _configuration=null;_canEdit=_canDelete=false;
            foreach(var button in _editButtons) button.Visible=false;
            _categories.Visible=_addCategory.Visible=false;
            _grid.ReadOnly=true;
            _error.Text=error.Message;
        }
        finally{_loading=false;}
    }
    /// <summary>
    /// Returns the row under the grid's current row, or null when there is no current row or its
    /// index falls outside _rows.
    /// </summary>
    private BusinessReportRow? SelectedRow()=>((_grid.CurrentRow?.Index??-1) is >=0 and var index&&index<_rows.Count)?_rows[index]:null;
    private Task EditAsync(BusinessReportRow? row)=>ShowEditorAsync(row);
    /// <summary>
    /// Only a selected option with a positive Id becomes a filter; the Id 0 placeholder yields
    /// null.
    /// </summary>
    private long? FilterManagerId()=>(_manager.SelectedItem as ReportManagerOption) is {Id:>0} manager?manager.Id:null;
    /// <summary>
    /// Maps a field key to the row's text: core keys read dedicated properties, the paid key turns
    /// IsPaid into one of two stored values that ControlValue and SaveCellAsync also produce, and
    /// any other key is looked up in row.Values, falling back to the default text when absent.
    /// </summary>
    private static string FieldValue(BusinessReportRow row,string key)=>
        key==baa.dvb.et()?row.ReportDate:
        key==baa.dvb.eW()?row.Applicant:
        key==baa.dvb.eY()?row.Name:
        key==baa.dvb.Fb()?row.Class:
        key==baa.dvb.FF()?row.Number:
        key==baa.dvb.Fi()?row.Contact:
        key==baa.dvb.FK()?row.BusinessType:
        key==baa.dvb.FM()?row.Salesperson:
        key==baa.dvb.FO()?row.Reporter:
        key==baa.dvb.Fp()?(row.IsPaid?baa.dvb.aHR():baa.dvb.aHq()):
        key==baa.dvb.FR()?row.Remark:
        row.Values.GetValueOrDefault(key)??baa.dvb.fH();
    /// <summary>
    /// Uses the server's CurrentUser when a configuration is loaded; otherwise it builds an option
    /// from the local user, preferring RealName and using Username when RealName is blank.
    /// </summary>
    private ReportManagerOption CurrentReporter=>_configuration?.CurrentUser??new(_user.Id,
        string.IsNullOrWhiteSpace(_user.RealName)?_user.Username:_user.RealName);
    /// <summary>
    /// Builds combo options as a placeholder with Id 0, then the configured managers. A selected
    /// name that matches none of them is appended with Id -1, so a stored name still displays;
    /// SelectedManagerId reports neither 0 nor -1 as an id.
    /// </summary>
    private ReportManagerOption[] ManagerOptions(string? selected)
    {
        var items=new List<ReportManagerOption>{new(0,baa.dvb.fH())};items.AddRange(_configuration?.Managers??[]);
        if(!string.IsNullOrEmpty(selected)&&items.All(x=>x.Name!=selected)) items.Add(new(-1,selected));
        return items.ToArray();
    }
    /// <summary>
    /// Owner-drawn drop-down list used for the salesperson and reporter editors, drawn flat with a
    /// one-pixel frame.
    /// </summary>
    private sealed class ReportEmployeeCombo:ComboBox
    {
        public ReportEmployeeCombo(string hint)
        { AccessibleName=hint;DropDownStyle=ComboBoxStyle.DropDownList;FlatStyle=FlatStyle.Flat;DrawMode=DrawMode.OwnerDrawFixed;ItemHeight=24;Font=ReferenceUi.Font(); }
        protected override void OnDrawItem(DrawItemEventArgs e)
        {
            // The highlight colour is used only for selected items in the open list, not for the
            // edit portion; disabled combos get a grey fill.
            using var brush=new SolidBrush((e.State&DrawItemState.Selected)!=0&&(e.State&DrawItemState.ComboBoxEdit)==0
                ?Color.FromArgb(237,244,255):Enabled?Color.White:Color.FromArgb(245,247,250));
            e.Graphics.FillRectangle(brush,e.Bounds);
            var text=e.Index is>=0?GetItemText(Items[e.Index]):baa.dvb.fH();
            TextRenderer.DrawText(e.Graphics,text,Font,new Rectangle(e.Bounds.X+8,e.Bounds.Y,e.Bounds.Width-14,e.Bounds.Height),
                ReferenceUi.Ink,TextFormatFlags.VerticalCenter|TextFormatFlags.EndEllipsis);
        }
        protected override void WndProc(ref Message m)
        {
            base.WndProc(ref m);
            // Draws the frame after the default handling of WM_PAINT (15), WM_NCPAINT (0x85),
            // WM_PRINT (791) or WM_PRINTCLIENT (792), and only when NativeFrame.Drawn is set. The
            // print messages supply a device context in WParam; the others get the window DC,
            // which must then be released.
            if(!IsHandleCreated||!NativeFrame.Drawn||m.Msg is not 15 and not 0x85 and not(791 or 792)) return;
            var nonClient=m.Msg is 791 or 792;
            var dc=nonClient?m.WParam:GetWindowDC(Handle);
            if(dc==IntPtr.Zero) return;
            try
            {
                using var graphics=Graphics.FromHdc(dc);using var pen=new Pen(FilterFieldFrame.LineColor);
                graphics.DrawRectangle(pen,0,0,Width-1,Height-1);
            }
            finally{if(!nonClient) ReleaseDC(Handle,dc);}
        }
        [DllImport("user32.dll")]private static extern IntPtr GetWindowDC(IntPtr hWnd);
        [DllImport("user32.dll")]private static extern int ReleaseDC(IntPtr hWnd,IntPtr hDc);
    }
    /// <summary>
    /// Opens the category editor for the current category, or for a new one when create is true,
    /// and reloads only when the dialog returns OK. It needs CanManage and does nothing during a
    /// cell save.
    /// </summary>
    private async Task EditCategoriesAsync(bool create)
    {
        if(_savingCell||_configuration is not{CanManage:true}) return;
        var editing=create?null:_configuration.Categories.FirstOrDefault(category=>category.Code==_category);
        using var dialog=new ReportCategoryEditorDialog(_api,_configuration,editing);
        if(dialog.ShowDialog(this)==DialogResult.OK) await LoadDataAsync();
    }
    /// <summary>
    /// Creates one report per checked class number in the default category. The form collects the
    /// shared fields plus any extra default-category fields outside
    /// BusinessReportDefaults.CoreKeys, and the server returns the count created.
    /// </summary>
    private async Task BatchCreateAsync()
    {
        if(!_canEdit||_configuration is null) return;
        if(_category!=baa.dvb.es()){ MessageBox.Show(this,baa.dvb.Bap());return; }
        using var form=new Form(){Text=baa.dvb.BaQ(),Size=new(720,690),MinimumSize=new(650,610),StartPosition=FormStartPosition.CenterParent,BackColor=Color.White,Font=ReferenceUi.Font(),Tag=baa.dvb.HM()};
        var layout=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=2,AutoScroll=true,Padding=new(20)};layout.ColumnStyles.Add(new(SizeType.Absolute,115));layout.ColumnStyles.Add(new(SizeType.Percent,100));
        var applicant=new CustomerRoundedTextBox();var name=new CustomerRoundedTextBox();
        // Adds 45 class entries; the save handler turns checked index i into class number i + 1.
        var classes=new CheckedListBox(){CheckOnClick=true,MultiColumn=true,ColumnWidth=105,BorderStyle=BorderStyle.None};for(var i=1;i<=45;i++) classes.Items.Add(baa.dvb.ayu()+i+baa.dvb.Baq());
        var date=new ExpenseDateFilter{Checked=true,Value=DateTime.Today};var business=new CustomerRoundedTextBox();
        var salesperson=EmployeeCombo(baa.dvb.FM(),baa.dvb.fH());var reporter=EmployeeCombo(baa.dvb.FO(),CurrentReporter.Name);var paid=new CheckBox{Text=baa.dvb.aHP()};
        var remark=MultilineEditor(baa.dvb.fH());
        // Appends a label and control pair as a new fixed-height row; RowCount++ returns the old
        // count, which becomes the new row's index.
        void row(string label,Control control,int height=42)
        {
            var rowIndex=layout.RowCount++;layout.RowStyles.Add(new(SizeType.Absolute,height));
            layout.Controls.Add(new Label{Text=label,Dock=DockStyle.Fill,TextAlign=ContentAlignment.MiddleRight,ForeColor=ReferenceUi.Muted},0,rowIndex);
            control.Dock=DockStyle.Fill;control.Margin=new(10,4,10,4);layout.Controls.Add(control,1,rowIndex);
        }
        row(baa.dvb.BaR(),applicant);
        row(baa.dvb.Bar(),name);row(baa.dvb.BaS(),Framed(classes),170);row(baa.dvb.Bas(),date);row(baa.dvb.Fk(),business);row(baa.dvb.FN(),salesperson);row(baa.dvb.Fo(),reporter);row(baa.dvb.TL(),paid);row(baa.dvb.Fr(),remark,80);
        var extraControls=new Dictionary<string,Control>();
        foreach(var field in _configuration.Categories.FirstOrDefault(category=>category.Code==baa.dvb.es())?.Fields.Where(field=>!BusinessReportDefaults.CoreKeys.Contains(field.Key))??[])
        {
            var control=FieldEditor(field,baa.dvb.fH());extraControls[field.Key]=control;
            row(field.Label+(field.Required?baa.dvb.akI():baa.dvb.fH()),control,field.ValueType==baa.dvb.FS()?80:42);
        }
        var actions=new FlowLayoutPanel{Dock=DockStyle.Bottom,Height=58,FlowDirection=FlowDirection.RightToLeft,Padding=new(0,9,20,0)};
        var save=ReferenceUi.Button(baa.dvb.abb(),true,100);var cancel=ReferenceUi.Button(baa.dvb.hr(),false,85);
        cancel.Click+=(_,_)=>form.Close();
        save.Click+=async(_,_)=>
        {
            // For example, checking the first and third entries gives [1, 3]. Applicant, name and
            // at least one class are required before anything is sent.
            var values=classes.CheckedIndices.Cast<int>().Select(index=>index+1).ToList();
            if(string.IsNullOrWhiteSpace(applicant.Text)||string.IsNullOrWhiteSpace(name.Text)||values.Count==0)
            { MessageBox.Show(form,baa.dvb.BgP(),baa.dvb.aGW());return; }
            try
            {
                save.Enabled=false;
                var date1=date.Value.ToString(baa.dvb.gV());
                // Class, number and contact are sent blank here because the classes travel
                // separately in the request alongside this shared input.
                var input=new BusinessReportInput(date1,baa.dvb.es(),applicant.Text,name.Text,baa.dvb.fH(),baa.dvb.fH(),
                    baa.dvb.fH(),business.Text,ControlValue(salesperson),ControlValue(reporter),paid.Checked,ControlValue(remark),
                    extraControls.ToDictionary(p=>p.Key,p=>ControlValue(p.Value))){SalespersonId=SelectedManagerId(salesperson)};
                // The reporter id is sent only when the configuration allows review; otherwise the
                // server receives null.
                input.ReporterId=_configuration?.CanReview==true?SelectedManagerId(reporter):null;
                var created=await _api.BatchCreateBusinessReportsAsync(new(input,values));
                MessageBox.Show(form,baa.dvb.Bgp()+created+baa.dvb.BgQ(),baa.dvb.Bgq(),MessageBoxButtons.OK,MessageBoxIcon.Information);
                form.DialogResult=DialogResult.OK;form.Close();
            }catch(Exception error){MessageBox.Show(form,error.Message,baa.dvb.BgR(),MessageBoxButtons.OK,MessageBoxIcon.Error);}
            finally{save.Enabled=true;}
        };
        actions.Controls.AddRange([save,cancel]);form.Controls.Add(layout);form.Controls.Add(actions);
        CustomerUiTheme.ApplyDialog(form);
        // A successful batch returns to page 1 before reloading.
        if(form.ShowDialog(this)==DialogResult.OK){_page=1;await LoadDataAsync();}
    }
    /// <summary>
    /// Exports every page matching the current filters by refetching them in pages of 100, then
    /// writes one sheet with the list-visible field labels plus a link column. The page count comes
    /// from _total of the last load: 230 rows gives Math.Ceiling(2.3) = 3 requests.
    /// </summary>
    private async Task ExportAsync()
    {
        using var dialog=new SaveFileDialog{Filter=baa.dvb.Sy(),FileName=baa.dvb.BaU()+_category+baa.dvb.sC()+DateTime.Today.ToString(baa.dvb.afq())+baa.dvb.KX()};
        if(dialog.ShowDialog(this)!=DialogResult.OK) return;
        try
        {
            const int limit=100;
            var paid=_paid.SelectedIndex switch{1=>baa.dvb.Bau(),2=>baa.dvb.Wo(),_=>null};
            var rows=new List<BusinessReportRow>();
            for(var page=1;page<=Math.Ceiling(_total/(double)limit);page++)
            {
                var data=await _api.GetBusinessReportsAsync(_category,_keyword.Text,paid,
                    _start.Checked?_start.Value.ToString(baa.dvb.gV()):null,
                    _end.Checked?_end.Value.ToString(baa.dvb.gV()):null,page,limit,
                    managerId: FilterManagerId());
                rows.AddRange(data.List);
            }
            var fields=_configuration?.Categories.FirstOrDefault(category=>category.Code==_category)?.Fields
                .Where(field=>field.ShowInList).ToArray()??[];
            var exportRows=new List<string[]>{fields.Select(field=>field.Label).Concat([baa.dvb.aHr()]).ToArray()};
            // The paid column is written as the paid date plus suffix or the unpaid text, matching
            // the grid badge; the extra cell holds the SubTicketId text only when it is positive.
            exportRows.AddRange(rows.Select(row=>fields.Select(field=>field.Key==baa.dvb.Fp()
                ?(row.IsPaid?row.PaidAt+baa.dvb.aHt():baa.dvb.aBG()):FieldValue(row,field.Key)).Concat([row.SubTicketId is>0?baa.dvb.aHs()+row.SubTicketId:baa.dvb.fH()]).ToArray()));
            ReferenceExcel.Save(dialog.FileName,[(baa.dvb.BaV(),exportRows.ToArray())]);
            MessageBox.Show(this,baa.dvb.afS()+rows.Count+baa.dvb.Bav(),baa.dvb.KZ(),MessageBoxButtons.OK,MessageBoxIcon.Information);
        }catch(Exception error){MessageBox.Show(this,error.Message,baa.dvb.Bah(),MessageBoxButtons.OK,MessageBoxIcon.Error);}
    }
    /// <summary>
    /// Asks for confirmation naming applicant, name and class, deletes by Id and reloads; errors
    /// are shown in a message box.
    /// </summary>
    private async Task DeleteAsync(BusinessReportRow row)
    {
        if(MessageBox.Show(this,baa.dvb.Bac()+row.Applicant+baa.dvb.IZ()+row.Name+baa.dvb.IZ()+row.Class+baa.dvb.BaT(),baa.dvb.Bat(),MessageBoxButtons.YesNo,MessageBoxIcon.Warning)!=DialogResult.Yes) return;
        try { await _api.DeleteBusinessReportAsync(row.Id);await LoadDataAsync(); }
        catch(Exception error){MessageBox.Show(this,error.Message,baa.dvb.arl(),MessageBoxButtons.OK,MessageBoxIcon.Error);}
    }
    /// <summary>
    /// Edits an existing row, or creates one when row is null, in the current category, with one
    /// editor per category field. New rows start with today's date, the current reporter and the
    /// unpaid value. Saving sends row?.Id so null means create, and the page reloads only after an
    /// OK result.
    /// </summary>
    private async Task ShowEditorAsync(BusinessReportRow? row)
    {
        if(!_canEdit||_configuration is null) return;
        var category=_configuration.Categories.Single(category=>category.Code==_category);
        using var form=new Form{Text=(row is null?baa.dvb.aws():baa.dvb.SJ())+category.Name,ClientSize=new(730,620),
            MinimumSize=new(650,500),StartPosition=FormStartPosition.CenterParent,Font=ReferenceUi.Font(),BackColor=Color.White,Tag=baa.dvb.HM()};
        var layout=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=4,AutoScroll=true,Padding=new(16)};
        layout.ColumnStyles.Add(new(SizeType.Absolute,105));layout.ColumnStyles.Add(new(SizeType.Percent,50));
        layout.ColumnStyles.Add(new(SizeType.Absolute,105));layout.ColumnStyles.Add(new(SizeType.Percent,50));
        var controls=new Dictionary<string,Control>();
        var index=0;
        foreach(var field in category.Fields)
        {
            // Existing rows take each editor's starting text from FieldValue, so the editors show
            // what the grid shows.
            var value=row is null?field.Key==baa.dvb.et()?DateTime.Today.ToString(baa.dvb.gV()):
                field.Key==baa.dvb.FO()?CurrentReporter.Name:field.Key==baa.dvb.Fp()?baa.dvb.aHq():baa.dvb.fH():FieldValue(row,field.Key);
            var control=FieldEditor(field,value);controls[field.Key]=control;
            // Places fields two per row in a four-column grid. A wide field must start a row, so
            // an odd index is bumped to the next even one, and it spans three columns and uses two
            // slots. For example, normal, wide, normal gives index 0 at row 0 column 0, the wide
            // field bumped to 2 at row 1 column 0, then index 4 at row 2 column 0.
            var wide=field.ValueType==baa.dvb.FS();if(wide&&index%2==1) index++;var rowIndex=index/2;var column=index%2*2;
            // Each new row's height is set by the field that first creates it: 80 when wide,
            // otherwise 46.
            while(layout.RowCount<=rowIndex)
            {
                layout.RowCount++;layout.RowStyles.Add(new(SizeType.Absolute,wide?80:46));
            }
            layout.Controls.Add(new Label{Text=field.Label+(field.Required?baa.dvb.akI():baa.dvb.fH()),Dock=DockStyle.Fill,
                TextAlign=ContentAlignment.MiddleRight,ForeColor=ReferenceUi.Muted},column,rowIndex);
            control.Dock=DockStyle.Fill;control.Margin=new(8,7,8,7);layout.Controls.Add(control,column+1,rowIndex);
            if(wide) layout.SetColumnSpan(control,3);index+=wide?2:1;
        }
        var actions=new FlowLayoutPanel{Dock=DockStyle.Bottom,Height=58,FlowDirection=FlowDirection.RightToLeft,Padding=new(0,10,16,0)};
        var save=ReferenceUi.Button(baa.dvb.Ix(),true,88);var cancel=ReferenceUi.Button(baa.dvb.hr(),false,88);
        cancel.Click+=(_,_)=>form.Close();
        save.Click+=async(_,_)=>
        {
            save.Enabled=false;
            try
            {
                var values=controls.ToDictionary(p=>p.Key,p=>ControlValue(p.Value));
                // Keys without an editor fall back to the existing row's value, or to blank for a
                // new row.
                string value(string key)=>values.GetValueOrDefault(key)??(row is null?baa.dvb.fH():FieldValue(row,key));
                var input=new BusinessReportInput(value(baa.dvb.et()),_category,value(baa.dvb.eW()),value(baa.dvb.eY()),value(baa.dvb.FF()),value(baa.dvb.Fb()),
                    value(baa.dvb.Fi()),value(baa.dvb.FK()),value(baa.dvb.FM()),value(baa.dvb.FO()),value(baa.dvb.Fp())==baa.dvb.aHR(),value(baa.dvb.FR()),values)
                {
                    SalespersonId=controls.TryGetValue(baa.dvb.FM(),out var salesperson)?SelectedManagerId(salesperson):null,
                    ReporterId=_configuration.CanReview&&controls.TryGetValue(baa.dvb.FO(),out var reporter)?SelectedManagerId(reporter):null
                };
                await _api.SaveBusinessReportAsync(row?.Id,input);form.DialogResult=DialogResult.OK;form.Close();
            }catch(Exception error){MessageBox.Show(form,error.Message,baa.dvb.ari(),MessageBoxButtons.OK,MessageBoxIcon.Error);save.Enabled=true;}
        };
        actions.Controls.AddRange([save,cancel]);form.Controls.Add(layout);form.Controls.Add(actions);
        CustomerUiTheme.ApplyDialog(form);
        if(form.ShowDialog(this)==DialogResult.OK) await LoadDataAsync();
    }
    /// <summary>
    /// Saves one edited grid cell. It ignores writes made during binding, loading or another save,
    /// read-only columns and unchanged values; the new value is trimmed and the old one is not. It
    /// then locks the grid, tabs and category buttons while the server call runs.
    /// </summary>
    private async Task SaveCellAsync(int rowIndex,int columnIndex)
    {
        if(_binding||_loading||_savingCell||rowIndex<0||columnIndex<0||rowIndex>=_rows.Count) return;
        var column=_grid.Columns[columnIndex];if(column.ReadOnly) return;
        var cell=_grid[columnIndex,rowIndex];
        var value=Convert.ToString(cell.Value)?.Trim()??baa.dvb.fH();
        var oldValue=Convert.ToString(_oldCellValue)??baa.dvb.fH();
        if(value==oldValue) return;
        var field=_visibleFields.Single(field=>field.Key==column.Name);
        // Boolean columns show display texts; the combo value is turned back into the stored pair
        // that FieldValue uses for IsPaid before sending.
        if(field.ValueType==baa.dvb.Fq()) value=value==baa.dvb.aBg()?baa.dvb.aHR():baa.dvb.aHq();
        _savingCell=true;_grid.ReadOnly=true;_tabs.Enabled=_categories.Enabled=_addCategory.Enabled=false;
        var succeeded=false;
        try
        {
            await _api.UpdateReportCellAsync(_rows[rowIndex].Id,field.Key,value,
                employeeId: cell.Value is ReportManagerOption{Id:>0} manager?manager.Id:null);
            succeeded=true;
        }
        catch(Exception error)
        {
            // On failure the cell goes back to the value captured in CellBeginEdit, with _binding
            // set so SaveCellAsync ignores the write.
            _binding=true;cell.Value=_oldCellValue;_binding=false;
            _error.Text=error.Message;
            MessageBox.Show(this,error.Message,baa.dvb.ari(),MessageBoxButtons.OK,MessageBoxIcon.Error);
        }
        finally{_savingCell=false;_grid.ReadOnly=false;_tabs.Enabled=_categories.Enabled=_addCategory.Enabled=true;}
        // The reload has to run after the finally block: while _savingCell is still true
        // LoadDataAsync returns without doing anything.
        if(succeeded) await LoadDataAsync();
    }
    /// <summary>
    /// Rebuilds all columns and rows from the list-visible fields and _rows, with _binding set
    /// throughout so no cell writes are treated as edits. It adds an action column at the end and a
    /// delete column only when deletion is allowed.
    /// </summary>
    private void BindGrid(IReadOnlyList<ReportFieldDefinition> visibleFields)
    {
        _binding=true;
        try
        {
            _grid.Rows.Clear();_grid.Columns.Clear();
            _visibleFields=visibleFields.Where(field=>field.ShowInList).ToArray();
            foreach(var field in _visibleFields)
            {
                // && binds tighter than ||: salesperson is always a manager combo, reporter only
                // when review is allowed, and other boolean-type fields get a two-item combo.
                DataGridViewColumn column=field.Key==baa.dvb.FM()||field.Key==baa.dvb.FO()&&_configuration?.CanReview==true
                    ?new DataGridViewComboBoxColumn{FlatStyle=FlatStyle.Flat,DisplayMember=baa.dvb.RX(),ValueType=typeof(ReportManagerOption)}:
                    field.ValueType==baa.dvb.Fq()?new DataGridViewComboBoxColumn{Items={baa.dvb.aBG(),baa.dvb.aBg()},FlatStyle=FlatStyle.Flat}
                        :new DataGridViewTextBoxColumn();
                // Reporter stays read-only without review permission even when editing is allowed.
                column.Name=field.Key;column.HeaderText=field.Label;column.ReadOnly=!_canEdit||field.Key==baa.dvb.FO()&&_configuration?.CanReview!=true;
                column.SortMode=DataGridViewColumnSortMode.NotSortable;
                // Name and applicant get 145, date-type fields 100, the paid key 135 and others
                // 85; FillWeight copies the minimum so columns share extra width in those
                // proportions.
                column.MinimumWidth=field.Key==baa.dvb.eY()||field.Key==baa.dvb.eW()?145:
                    field.ValueType==baa.dvb.eV()?100:field.Key==baa.dvb.Fp()?135:85;
                column.FillWeight=column.MinimumWidth;
                _grid.Columns.Add(column);
            }
            // The link column is always added. CellContentClick finds it by this name.
            // The link colours are set once the column is in the grid: Mono's setters reach into the grid.
            var link=new DataGridViewLinkColumn{Name=baa.dvb.aEs(),HeaderText=baa.dvb.aHr(),ReadOnly=true,MinimumWidth=110,FillWeight=110,
                SortMode=DataGridViewColumnSortMode.NotSortable};_grid.Columns.Add(link);link.LinkColor=link.VisitedLinkColor=ReferenceUi.Blue;link.TrackVisitedState=false;
            if(_canDelete) _grid.Columns.Add(new DataGridViewButtonColumn{Name=baa.dvb.aad(),HeaderText=baa.dvb.fH(),
                Text=baa.dvb.hP(),UseColumnTextForButtonValue=true,ReadOnly=true,AutoSizeMode=DataGridViewAutoSizeColumnMode.None,Width=40});
            foreach(var row in _rows)
            {
                var rowIndex=_grid.Rows.Add();var gridRow=_grid.Rows[rowIndex];
                foreach(var field in _visibleFields)
                {
                    var value=FieldValue(row,field.Key);
                    // Manager combo cells get their own item list from ManagerOptions, so a stored
                    // name missing from the configured managers still shows as an extra option.
                    if(gridRow.Cells[field.Key] is DataGridViewComboBoxCell combo&&(field.Key==baa.dvb.FM()||field.Key==baa.dvb.FO()))
                    {
                        var items=ManagerOptions(value);
                        combo.Items.AddRange(items.Cast<object>().ToArray());
                        combo.Value=items.FirstOrDefault(x=>x.Name==value)??items[0];
                    }
                    else gridRow.Cells[field.Key].Value=field.ValueType==baa.dvb.Fq()?value==baa.dvb.aHR()?baa.dvb.aBg():baa.dvb.aBG():value;
                }
                // The link text prefers SubTicketId, then TicketId, and otherwise uses a fallback
                // text.
                gridRow.Cells[baa.dvb.aEs()].Value=row.SubTicketId>0?baa.dvb.aHs()+row.SubTicketId:row.TicketId>0?baa.dvb.aHS()+row.TicketId:baa.dvb.Hi();
                if(row.IsPaid) gridRow.DefaultCellStyle.BackColor=Color.FromArgb(245,251,247);
            }
        }
        finally{_binding=false;_empty.Visible=_rows.Count==0;_empty.BringToFront();}
    }
    /// <summary>
    /// Picks the editor for a field: manager combos for salesperson and reporter, a checkbox for
    /// boolean types, a date picker for date types, a framed multiline box for wide text, otherwise
    /// a rounded text box. A date picker starts checked if the field is required or already has a
    /// value, and falls back to today when the value does not parse.
    /// </summary>
    private Control FieldEditor(ReportFieldDefinition field,string value)=>
        field.Key==baa.dvb.FM()||field.Key==baa.dvb.FO()?EmployeeCombo(field.Key,value):
        field.ValueType==baa.dvb.Fq()?new CheckBox{Text=baa.dvb.aBg(),Checked=value==baa.dvb.aHR()}:
        field.ValueType==baa.dvb.eV()?new ExpenseDateFilter{Value=DateTime.TryParse(value,out var date)?date:DateTime.Today,Checked=field.Required||!string.IsNullOrEmpty(value),Placeholder=baa.dvb.ih()}:
        field.ValueType==baa.dvb.FS()?MultilineEditor(value):
        new CustomerRoundedTextBox{Text=value};
    /// <summary>
    /// Multiline text is capped at 2000 characters and wrapped in the same frame as other inputs.
    /// </summary>
    private static Control MultilineEditor(string value)
    {
        var box=new TextBox{Multiline=true,ScrollBars=ScrollBars.Vertical,MaxLength=2000,
            Text=value};
        return Framed(box);
    }
    /// <summary>
    /// Removes the TextBox's own border and hosts the control in a rounded panel; ControlValue
    /// reads such panels through their first child.
    /// </summary>
    private static Control Framed(Control box)
    {
        if(box is TextBox text) text.BorderStyle=BorderStyle.None;
        var panel=new CustomerRoundedPanel{CornerRadius=2,BorderColor=FilterFieldFrame.LineColor,Padding=new(8,5,8,5)};
        box.Dock=DockStyle.Fill;box.Margin=Padding.Empty;panel.Controls.Add(box);
        return panel;
    }
    /// <summary>
    /// The reporter combo is enabled only when review is allowed. When the selected name equals the
    /// current reporter's, the option is matched by Id so another manager with the same name is not
    /// picked; otherwise it matches by name and then falls back to the placeholder.
    /// </summary>
    private ReportEmployeeCombo EmployeeCombo(string key,string selected)
    {
        var combo=new ReportEmployeeCombo(key==baa.dvb.FO()?baa.dvb.Fo():baa.dvb.aHT()){DisplayMember=baa.dvb.RX(),Enabled=key!=baa.dvb.FO()||_configuration?.CanReview==true};
        var items=ManagerOptions(selected);combo.Items.AddRange(items.Cast<object>().ToArray());
        combo.SelectedItem=(key==baa.dvb.FO()&&selected==CurrentReporter.Name?items.FirstOrDefault(x=>x.Id==CurrentReporter.Id):null)
            ??items.FirstOrDefault(x=>x.Name==selected)??items[0];
        return combo;
    }
    /// <summary>
    /// Returns only positive ids, so placeholder (0) and unlisted-name (-1) options become null.
    /// </summary>
    private static long? SelectedManagerId(Control control)=>control is ComboBox{SelectedItem:ReportManagerOption{Id:>0} value}?value.Id:null;
    /// <summary>
    /// Reads an editor back to text, mirroring FieldEditor: a checkbox gives the stored true or
    /// false value, an unchecked date gives blank, a manager combo gives the option's name, and
    /// framed or plain text is trimmed.
    /// </summary>
    private static string ControlValue(Control control)=>control is CheckBox check?check.Checked?baa.dvb.aHR():baa.dvb.aHq():
        control is ExpenseDateFilter date?date.Checked?date.Value.ToString(baa.dvb.gV()):baa.dvb.fH():
        control is ComboBox{SelectedItem:ReportManagerOption value}?value.Name:
        control is CustomerRoundedPanel panel?panel.Controls[0].Text.Trim():control.Text.Trim();
}
