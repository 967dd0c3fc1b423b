/*
 * Runs a salary settlement page: it loads one month's settlement orders for the selected kind,
 * groups them by status into four grid sections with metric cards and, for auditors, a
 * per-employee sales summary, then posts settlement or bookkeeping actions and reloads. The Load
 * event and month or kind changes call LoadAsync, which rebuilds the employee filter and feeds
 * BindSales and ApplyFilter, and ApplyFilter feeds Bind. _data, _loadedMonth, _loadedKind and
 * _activeSection are shared by every step. The shared Actions panel moves into the active
 * section's toolbar, and UpdateCommands sets each button from that section and the user's
 * permissions.
 */
using System.Net.Http;

namespace IntegratedManagement.Client;

internal sealed class UnifiedSalaryPage:SalaryPage
{
 /// <summary>
 /// Null until the first load completes; ApplyFilter, Bind and UpdateCommands all tolerate that.
 /// </summary>
 SalaryWorkspace.SettlementPageData _data;
 /// <summary>
 /// While true, employee-combo changes do not refilter, because LoadAsync is clearing and refilling
 /// the combo.
 /// </summary>
 bool _binding;readonly string _initialTab;
 readonly ReferenceMonthPicker _month=new();
 readonly ComboBox _kind=ReferenceUi.Combo(104),_employee=ReferenceUi.Combo(104);
 readonly CustomerRoundedTextBox _keyword=new(){Width=198,PlaceholderText=Students.BdJ};
 readonly Dictionary<string,Button> _commands=[];
 /// <summary>
 /// The month and kind of the data on screen. Posts and exports use these, not the pickers, which
 /// may already show a new choice.
 /// </summary>
 string _loadedMonth=Students.fH,_loadedKind=Students.fH;
 /// <summary>
 /// The per-section arrays have four slots: 0 holds the two editable statuses, 1 and 2 both hold
 /// the submitted rows (2 only for auditors), and 3 holds the adjusted rows.
 /// </summary>
 readonly DataGridView[] _settlementGrids=new DataGridView[4];
 readonly Panel[] _settlementSections=new Panel[4];
 readonly FlowLayoutPanel[] _sectionTools=new FlowLayoutPanel[4];
 readonly Label[] _sectionLabels=new Label[4],_sectionCounts=new Label[4],_metricValues=new Label[3],_metricNames=new Label[3],_metricNotes=new Label[3];
 readonly DataGridViewLinkColumn[] _primaryActions=new DataGridViewLinkColumn[4],_secondaryActions=new DataGridViewLinkColumn[4];
 readonly FlowLayoutPanel _settlementRoles=new(){WrapContents=false};
 readonly Panel _salesRows=new(){Dock=DockStyle.Top};CustomerRoundedPanel _salesCard;Label _salesCaption;
 /// <summary>
 /// _settingTables stops SelectionChanged from activating a section while Bind swaps data sources.
 /// </summary>
 bool _settingTables;int _activeSection;
 public UnifiedSalaryPage(ClientApi api,string initialTab=null):base(api,Students.Bdj)
 {
  _initialTab=initialTab;
  // The order of these three kinds matters: the role buttons in BuildLayout select kinds by the
  // same index.
  AddKind(Students.aXb,Students.BdK);AddKind(Students.JX,Students.Bdk);AddKind(Students.BAj,Students.BdL);
  _kind.SelectedIndex=0;_kind.Width=108;_employee.Width=130;
  // _kind is not placed in Filters; the role buttons in BuildLayout switch it instead.
  Filters.Controls.AddRange([_month,_employee,_keyword,Button(Students.su,LoadAsync,false,70)]);
  // Columns are defined once on Grid; BuildLayout clones them into the other three section grids.
  Columns((Students.aZM,Students.jm,96),(Students.acJ,Students.fc,190),(Students.Bdl,Students.hs,92),(Students.RX,Students.ahf,205),(Students.Ho,Students.TM,156),(Students.Tp,Students.BdM,102),(Students.aBY,Students.aem,98),(Students.Bdm,Students.azt,94),(Students.BdN,Students.azU,94),(Students.Hp,Students.azw,100),(Students.Ka,Students.KB,86),(Students.XZ,Students.Bdn,96),(Students.Kc,Students.Fr,135),(Students.BdO,Students.Bcx,146));
  Grid.MultiSelect=true;AddCommand(Students.aGb,Students.Bdo,true);AddCommand(Students.BdP,Students.Bdp,true);AddCommand(Students.aeX,Students.aGD,true);AddCommand(Students.aGC,Students.alz,false);AddCommand(Students.BdQ,Students.Bdq,false);AddCommand(Students.BdR,Students.Bdr,false);
  AddBookkeepingCommand(Students.BdS,Students.Bds);AddBookkeepingCommand(Students.BdT,Students.Bdt);AddBookkeepingCommand(Students.BdU,Students.Bdu);
  _commands[Students.aGC].ForeColor=_commands[Students.BdR].ForeColor=Color.IndianRed;
  // Must follow Columns and the commands, since BuildLayout clones Grid's columns and
  // ActivateSection reparents Actions.
  BuildLayout();
  // Handlers attach after SelectedIndex is set, so setup triggers no load; the first load comes
  // from the Load event.
  _kind.SelectedIndexChanged+=async(_,_)=>await RunAsync(LoadAsync);_month.ValueChanged+=async(_,_)=>await RunAsync(LoadAsync);
  // Filtering is client side on the loaded rows, so each keystroke refilters without a request.
  _employee.SelectedIndexChanged+=(_,_)=>{if(!_binding)ApplyFilter();};_keyword.TextChanged+=(_,_)=>ApplyFilter();
  UpdateCommands();Load+=async(_,_)=>await RunAsync(LoadAsync);
 }
 void AddKind(string d,string e)=>_kind.Items.Add(new Choice(d,e));
 void AddCommand(string d,string e,bool f=false)
 {var b=Button(e,()=>SettleAsync(d),f,106);_commands.Add(d,b);Actions.Controls.Add(b);}
 void AddBookkeepingCommand(string d,string e)
 {var b=Button(e,()=>BookkeepingAsync(d),false,120);_commands.Add(d,b);Actions.Controls.Add(b);}
 async Task LoadAsync()
 {
  // The default kind is used when nothing is selected.
  var month=SalaryPage.Period(_month.Value);var kind=(_kind.SelectedItem as Choice)?.Value??Students.aXb;
  var data=await Api.GetAsync<SalaryWorkspace.SettlementPageData>(Students.Bhj+month+Students.BhK+kind);
  // Sales data is fetched only for auditors; everyone else gets an empty list, and BindSales hides
  // the card anyway.
  var sales=data.CanAudit?await Api.GetAsync<List<SalaryWorkspace.SalarySalesBrief>>(Students.Bhk+month):new List<SalaryWorkspace.SalarySalesBrief>();
  if(IsDisposed)return;
  // If the month or kind changed during the awaits, this result is stale; it is dropped and a
  // fresh load runs for the current choice.
  if(month!=SalaryPage.Period(_month.Value)||kind!=(_kind.SelectedItem as Choice)?.Value){await LoadAsync();return;}
  _loadedMonth=month;_loadedKind=kind;_data=data;
  // Item 0 has Id 0 and means all employees; the previous Id is kept so the selection survives the
  // reload.
  _binding=true;var old=(_employee.SelectedItem as Person)?.Id??0;_employee.Items.Clear();_employee.Items.Add(new Person(0,Students.jc));
  foreach(var x in _data.Orders.DistinctBy(x=>x.UserId).OrderBy(x=>x.Employee))_employee.Items.Add(new Person(x.UserId,x.Employee));
  // Falls back to the all-employees item if the previous employee has no orders this month.
  _employee.SelectedItem=_employee.Items.OfType<Person>().FirstOrDefault(x=>x.Id==old)??_employee.Items[0];_binding=false;
  foreach(var g in _settlementGrids)
  {
   // Column visibility depends on the loaded kind, so it is reapplied on every load for all four
   // grids.
   foreach(var n in new[]{Students.aBY,Students.Bdm,Students.BdN})g.Columns[n].Visible=_loadedKind==Students.aXb;
   g.Columns[Students.Bdl].Visible=_loadedKind==Students.BAj;g.Columns[Students.RX].Visible=_loadedKind!=Students.BAj;g.Columns[Students.Tp].HeaderText=_loadedKind==Students.BAj?Students.we:Students.BdM;
  }
  BindSales(sales);ApplyFilter();
 }
 async Task ShowSalesAsync()
 {var sales=await Api.GetAsync<List<SalaryWorkspace.SalarySalesBrief>>(Students.Bhk+_loadedMonth);using var dialog=new OrderActionDialog(Students.BhL+_loadedMonth,Students.zs,715,null);
  // Columns whose property name ends with Students.Hp get the amount format; the others get the
  // empty format.
  var grid=new DataGridView{Height=298};SystemWorkspaceUi.Grid(grid,39);foreach(var column in new[]{new{Prop=Students.aZM,Head=Students.jm,Width=143},new{Prop=Students.Bhl,Head=Students.BhM,Width=96},new{Prop=Students.Bhm,Head=Students.aem,Width=135},new{Prop=Students.BhN,Head=Students.UA,Width=135}})grid.Columns.Add(new DataGridViewTextBoxColumn{DataPropertyName=column.Prop,HeaderText=column.Head,Width=column.Width,DefaultCellStyle=new(){Format=column.Prop.EndsWith(Students.Hp,StringComparison.Ordinal)?Students.Gr:Students.fH}});
  grid.DataSource=sales;dialog.Field(Students.Bhn,grid,false);dialog.Field(Students.aCX,ReferenceUi.Text(sales.Sum(x=>x.Orders).ToString(Students.Kk)+Students.BhO+sales.Sum(x=>x.OrderAmount).ToString(Students.Gr)+Students.Bho+sales.Sum(x=>x.PaidAmount).ToString(Students.Gr),10,true),false);
  // Submit does nothing but succeed, so the dialog only displays data.
  dialog.Submit=()=>Task.FromResult(true);dialog.ShowDialog(this);}
 /// <summary>
 /// Id 0 skips the employee test and an empty trimmed keyword skips the text test; otherwise Name
 /// or Customer must contain the keyword, ignoring case in the current culture.
 /// </summary>
 void ApplyFilter() {if(_binding||_data is null)return;long id=(_employee.SelectedItem as Person)?.Id??0;string key=_keyword.Text.Trim();Bind(_data.Orders.Where(x=>(id==0||x.UserId==id)&&(key.Length==0||x.Name.Contains(key,StringComparison.CurrentCultureIgnoreCase)||x.Customer.Contains(key,StringComparison.CurrentCultureIgnoreCase))).ToList());}
 void UpdateCommands()
 {
  var active=Selected();bool audit=_data?.CanAudit??false;
  bool editing=_activeSection==0,adjust=_activeSection==2,fund=_loadedKind==Students.BAj;
  // Show enables a visible button only when at least one row is selected; Toggle takes its enabled
  // rule from the caller.
  void Show(string name,bool visible){_commands[name].Visible=visible;_commands[name].Enabled=visible&&active.Count>0;}
  void Toggle(string name,bool visible,bool enabled){_commands[name].Visible=visible;_commands[name].Enabled=visible&&enabled;}
  Show(Students.aGb,editing&&(audit||(_data?.CanManage??false)));Show(Students.BdP,editing&&audit&&!fund);Show(Students.aeX,adjust&&audit);Show(Students.aGC,adjust&&audit);
  Show(Students.BdQ,_activeSection==3&&audit&&!fund);Show(Students.BdR,_activeSection==3&&audit&&!fund);
  // Bookkeeping needs exactly one selected row in section 0 of the fund kind. The row counts as
  // own for auditors, or for managers whose user id equals the row's ManagerId. For example, with
  // two rows selected, row is null and the bookkeeping buttons stay visible but disabled.
  var row=fund&&editing&&active.Count==1?active[0]:null;bool own=row is not null&&(audit||(_data?.CanManage==true&&row.ManagerId==_data.UserId));
  Toggle(Students.BdS,fund&&editing,own);Toggle(Students.BdU,fund&&editing,own);
  // This command also needs the row to have a positive ArchiveId.
  Toggle(Students.BdT,fund&&editing&&(_data?.CanEditPeriod??false),own&&row.ArchiveId>0);
  // The &= only narrows: non-auditors can use this command only when every selected row belongs to
  // them.
  _commands[Students.aGb].Enabled&=active.All(x=>audit||x.UserId==_data?.UserId);
 }
 async Task BookkeepingAsync(string action)
 {
  // Acts on the first selected row only; with no selection nothing happens.
  var row=Selected().FirstOrDefault();if(row is null)return;
  using var dialog=new OrderActionDialog(_commands[action].Text,Students.aDq,550,null);
  dialog.Field(Students.rD,ReferenceUi.Text(row.Customer,10,true),false);
  var manager=ReferenceUi.Combo(104);
  var start=new DateTimePicker{Format=DateTimePickerFormat.Short};var end=new DateTimePicker{Format=DateTimePickerFormat.Short};
  var reason=new TextBox{Multiline=true,Height=76,MaxLength=500};
  if(action==Students.BdS)
  {
   // The manager choices are loaded per row, and the current manager is preselected when present.
   var managers=await Api.GetAsync<List<SalaryWorkspace.SalaryAccount>>(Students.Bhi+row.Id);
   manager.Items.AddRange(managers.Cast<object>().ToArray());manager.SelectedItem=managers.FirstOrDefault(x=>x.Id==row.ManagerId);
   dialog.Field(Students.hs,manager);
  }
  else if(action==Students.BdT)
  {
   // If either date fails to parse, that picker keeps its default value.
   if(DateTime.TryParse(row.StartDate,out var from))start.Value=from;
   if(DateTime.TryParse(row.Date,out var to))end.Value=to;
   dialog.Field(Students.iM,start);dialog.Field(Students.fF,end);
  }
  else dialog.Field(Students.BhJ,reason);
  dialog.Submit=async()=>
  {
   // The request always carries every field. A field the dialog did not show is sent as is:
   // manager Id 0, the pickers' values, or an empty reason.
   await Api.SendRestAsync<SalaryWorkspace.BookkeepingChange>(HttpMethod.Post,Students.BAj,new(row.Id,action,(manager.SelectedItem as SalaryWorkspace.SalaryAccount)?.Id??0,start.Value.ToString(Students.gV),end.Value.ToString(Students.gV),reason.Text));
   return true;
  };
  // Reload only after a successful submit; a cancelled dialog leaves the page unchanged.
  if(dialog.ShowDialog(this)!=DialogResult.OK)return;
  await LoadAsync();
 }
 async Task SettleAsync(string action)
 {
  // Returns silently with no selection or no data. It also returns when a non-auditor applies
  // Students.aGb to another user's rows, which guards the double-click and row-link paths as well
  // as the buttons.
  var rows=Selected();if(rows.Count==0||_data is null||(rows.Any(x=>x.UserId!=_data.UserId)&&action==Students.aGb&&!_data.CanAudit))return;
  // By default each line carries only the order id; amounts stay null unless the single-row dialog
  // below replaces the list.
  string month=_loadedMonth;var lines=rows.Select(x=>new SalaryWorkspace.SettlementLine(x.Id,null,null,null,null)).ToList();string reason=null;
  // Post reads month, lines and reason when it runs, so values set in the dialog's Submit are the
  // ones sent.
  Task Post()=>Api.SendRestAsync<SalaryWorkspace.SettlementAction>(HttpMethod.Post,Students.Bhg,new(_loadedKind,action,month,lines,reason));
  // Students.aGC and Students.BdQ always open a dialog, and Students.aGb or Students.BdP open one
  // only for a single row; any other case asks for confirmation and posts the ids as they are.
  if(action==Students.aGC||action==Students.BdQ||(rows.Count==1&&(action==Students.aGb||action==Students.BdP)))
  {
   using var dialog=new OrderActionDialog(_commands[action].Text,Students.WO,510,null);
   // The note starts empty for Students.aGC and holds the row's existing remark otherwise.
   var note=new CustomerRoundedTextBox{Height=34,Text=action==Students.aGC?Students.fH:rows[0].Remark};
   // The lower bound passed for the amount is negative only for the Students.aXb kind and 0 for
   // the others.
   var amount=Number(rows[0].Amount,_loadedKind==Students.aXb?-99999999.99m:0,99999999.99m);
   var system=Number(rows[0].SystemCost,0,99999999.99m);var other=Number(rows[0].OtherCost,0,99999999.99m);
   // Defaults to the month shown in the page's month picker.
   var picker=new ReferenceMonthPicker{Value=_month.Value};
   if(action==Students.BdQ)dialog.Field(Students.Bdn,picker);
   else if(action==Students.aGC)dialog.Field(Students.aue,note);
   else
   {
    dialog.Field(Students.ahf,ReferenceUi.Text(rows[0].Name,10),false);
    // The two cost fields are shown only for the Students.aXb kind, but their prefilled values are
    // still sent for the other kinds.
    if(_loadedKind==Students.aXb){dialog.Field(Students.azt,system,false);dialog.Field(Students.azU,other,false);}
    dialog.Field(Students.azw,amount);dialog.Field(Students.Fr,note,false);
   }
   dialog.Submit=async()=>
   {
    if(action==Students.BdQ)month=SalaryPage.Period(picker.Value);
    if(action==Students.aGC)reason=note.Text.Trim();
    // For single-row edits the line list is replaced with the edited amount, costs and note.
    if(action==Students.aGb||action==Students.BdP)lines=
    [
     new(rows[0].Id,amount.Value,system.Value,other.Value,note.Text)
    ];
    await Post();
    return true;
   };
   if(dialog.ShowDialog(this)!=DialogResult.OK)return;
  }
  else
  {
   // The confirmation names the row count and the command's caption.
   if(!Confirm($"{Students.Bhh}{rows.Count}{Students.BhI}{_commands[action].Text}{Students.BGO}",Students.Bdj))return;
   await Post();
  }
  // Reloads after any successful post so the sections reflect the new statuses.
  await LoadAsync();
 }
 void BuildLayout()
 {
  // Every control the base page created is disposed except Grid, Filters and Actions, which the
  // new layout reuses.
  var visibleControls=Controls.Cast<Control>().Where(c=>c!=Grid&&c!=Filters&&c!=Actions).ToList();
  Controls.Clear();foreach(var control in visibleControls)control.Dispose();
  Padding=new(24);BackColor=Color.FromArgb(239,245,251);
  var viewport=new Panel{Dock=DockStyle.Fill,BackColor=BackColor,AutoScroll=true};
  var content=new TableLayoutPanel{Dock=DockStyle.Top,ColumnCount=1,AutoSize=true,Margin=Padding.Empty,BackColor=BackColor};
  content.ColumnStyles.Add(new(SizeType.Percent,100));viewport.Controls.Add(content);Controls.Add(viewport);
  // Each call appends one auto-sized row to the single-column table, with 18 pixels of space below
  // it.
  void Add(Control c){c.Dock=DockStyle.Fill;c.Margin=new(0,0,0,18);var row=content.RowCount++;content.RowStyles.Add(new(SizeType.AutoSize));content.Controls.Add(c,0,row);}
  var banner=new ReferenceGradientPanel{Height=169,CornerRadius=24,StartColor=Color.FromArgb(34,81,207),EndColor=Color.FromArgb(25,116,118),BackColor=BackColor};
  var kicker=ReferenceUi.Text(Students.BdV,10,true,Color.FromArgb(218,232,244));kicker.Location=new(28,28);
  var title=ReferenceUi.Text(Students.BBj,24,true,Color.White);title.Location=new(27,55);
  var description=ReferenceUi.Text(Students.Bdv,10,color:Color.White);description.Location=new(28,112);description.AutoSize=false;description.Height=38;
  // The description width follows the banner and leaves 28 pixels on each side; Math.Max keeps it
  // at least 1.
  banner.Controls.AddRange([kicker,title,description]);banner.Resize+=(_,_)=>description.Width=Math.Max(1,banner.Width-56);
  ReferenceUi.Right(banner,Button(Students.BdW,LoadAsync,true,76));
  Add(banner);
  var metrics=new TableLayoutPanel{Height=126,ColumnCount=3,RowCount=1,BackColor=BackColor};
  // Three equal cards; only the last one has no right margin, so the row stays flush.
  for(int i=0;i<3;i++){metrics.ColumnStyles.Add(new(SizeType.Percent,33.333f));var card=ReferenceUi.Card(126,22);card.Dock=DockStyle.Fill;card.Margin=new(0,0,i==2?0:16,0);_metricNames[i]=ReferenceUi.Text(Students.fH,10,true);_metricValues[i]=ReferenceUi.Text(Students.fH,18,true);_metricNotes[i]=ReferenceUi.Text(Students.fH,9,color:ReferenceUi.Muted);_metricNames[i].Location=new(20,18);_metricValues[i].Location=new(19,48);_metricNotes[i].Location=new(20,89);Stretch(card,_metricNames[i],_metricValues[i],_metricNotes[i]);metrics.Controls.Add(card,i,0);}
  Add(metrics);
  // Docking applies to the last-added control first, so the heading ends up on top, then the
  // caption, then the rows. The card stays hidden until BindSales shows it for auditors.
  _salesCard=ReferenceUi.Card(150,22);var salesHeading=ReferenceUi.Heading(Students.Bdw);salesHeading.Controls.OfType<Label>().First().Font=ReferenceUi.Font(14,true);_salesCaption=ReferenceUi.Text(Students.fH,9,color:ReferenceUi.Muted);_salesCaption.AutoSize=false;_salesCaption.Height=27;_salesCaption.Dock=DockStyle.Top;_salesCard.Controls.AddRange([_salesRows,_salesCaption,salesHeading]);_salesCard.Visible=false;
  Add(_salesCard);
  var toolbar=ReferenceUi.Card(66,20);toolbar.Padding=new(18,10,18,8);Filters.Dock=DockStyle.Right;Filters.Height=44;Filters.Width=600;Filters.BackColor=Color.White;
  _settlementRoles.Dock=DockStyle.Left;_settlementRoles.Width=212;
  // Button i selects kind item i and loads it: the selection change's own reload is dropped while
  // the click runs. The three labels match the three kinds added in the constructor.
  for(int i=0;i<_kind.Items.Count;i++){int index=i;var role=Button(new[]{Students.alJ,Students.tE,Students.azG}[i],()=>{_kind.SelectedIndex=index;return LoadAsync();},false,60);_settlementRoles.Controls.Add(role);}
  // The filters width is clamped between 220 and 600; for example, a 700-pixel toolbar gives 455.
  toolbar.Controls.AddRange([Filters,_settlementRoles]);toolbar.Resize+=(_,_)=>Filters.Width=Math.Min(600,Math.Max(220,toolbar.Width-245));Add(toolbar);
  // The columns are captured before the link columns are added, so every clone set leaves them out
  // and each grid gets its own link columns.
  var gridColumns=Grid.Columns.Cast<DataGridViewColumn>().ToArray();
  for(int i=0;i<4;i++)
  {
   int sectionIndex=i;
   // Section 0 reuses the base Grid; sections 1 to 3 get new grids.
   var grid=i==0?Grid:new DataGridView();ReferenceUi.Grid(grid,42);grid.MultiSelect=true;grid.ScrollBars=ScrollBars.Both;grid.AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.Fill;
   if(i>0)
   {
    foreach(var column in gridColumns)grid.Columns.Add((DataGridViewColumn)column.Clone());
    ReferenceUi.Empty(grid,Students.VW);
   }
   grid.DefaultCellStyle.ForeColor=Color.FromArgb(71,85,105);
   grid.RowTemplate.Height=42;
   // The fill weight is taken from the defined width, capped at 220. The two wide text columns
   // keep at least 125 pixels and the rest at least 74.
   foreach(var column in gridColumns.Where(c=>grid.Columns.Contains(c.Name))){var target=grid.Columns[column.Name];target.FillWeight=Math.Min(220,column.Width);target.MinimumWidth=column.Name==Students.acJ||column.Name==Students.RX?125:74;}
   _primaryActions[i]=ActionColumn(Students.BdX,Students.Bdx);_secondaryActions[i]=ActionColumn(Students.fH,Students.BdY);
   grid.Columns.AddRange(_primaryActions[i],_secondaryActions[i]);
   grid.CellFormatting+=(_,e)=>
   {
    if(e.Value is decimal amount){e.Value=Amount(amount);e.FormattingApplied=true;}
    // Status strings are shown through StatusText rather than as stored.
    if(e.ColumnIndex>=0&&grid.Columns[e.ColumnIndex].Name==Students.Ka&&e.Value is string status)e.Value=StatusText(status);
    if(e.RowIndex<0||e.ColumnIndex<0||grid.Rows[e.RowIndex].DataBoundItem is not SalaryWorkspace.SettlementOrder row)return;
    // Link captions come from RowAction per row, so an empty caption hides the link on rows where
    // no action is allowed.
    if(grid.Columns[e.ColumnIndex]==_primaryActions[sectionIndex])e.Value=RowAction(sectionIndex,row,false).Label;
    else if(grid.Columns[e.ColumnIndex]==_secondaryActions[sectionIndex])e.Value=RowAction(sectionIndex,row,true).Label;
   };
   grid.CellContentClick+=async(_,e)=>
   {
    if(e.RowIndex<0||e.ColumnIndex<0||grid.Rows[e.RowIndex].DataBoundItem is not SalaryWorkspace.SettlementOrder row)return;
    var column=grid.Columns[e.ColumnIndex];
    if(column!=_primaryActions[sectionIndex]&&column!=_secondaryActions[sectionIndex])return;
    var operation=RowAction(sectionIndex,row,column==_secondaryActions[sectionIndex]);
    if(operation.Action.Length==0)return;
    // Only the clicked row stays selected and its section becomes active, so Selected() in
    // SettleAsync returns just this row.
    grid.ClearSelection();grid.Rows[e.RowIndex].Selected=true;ActivateSection(sectionIndex);await RunAsync(()=>SettleAsync(operation.Action));
   };
   // Selection changes made by Bind itself are ignored so that rebinding does not switch sections.
   grid.SelectionChanged+=(_,_)=>{if(!_settingTables&&grid.SelectedRows.Count>0)ActivateSection(sectionIndex);};
   // Double-click edits only in section 0, and only if ActivateSection has just left that command
   // enabled.
   grid.CellDoubleClick+=async(_,e)=>{if(e.RowIndex<0)return;ActivateSection(sectionIndex);if(sectionIndex==0&&_commands[Students.aGb].Enabled)await RunAsync(()=>SettleAsync(Students.aGb));};
   _settlementGrids[i]=grid;var section=ReferenceUi.Card(220,20);_settlementSections[i]=section;
   var sectionHeader=new Panel{Dock=DockStyle.Top,Height=42};
   _sectionLabels[i]=ReferenceUi.Text(Students.fH,13,true);_sectionLabels[i].Location=new(0,7);
   _sectionCounts[i]=ReferenceUi.Text(Students.fH,9,color:ReferenceUi.Muted);_sectionCounts[i].AutoSize=false;_sectionCounts[i].Height=30;_sectionCounts[i].TextAlign=ContentAlignment.MiddleRight;_sectionCounts[i].Dock=DockStyle.Right;_sectionCounts[i].Width=190;
   sectionHeader.Controls.AddRange([_sectionLabels[i],_sectionCounts[i]]);
   var toolbarPanel=new FlowLayoutPanel{Dock=DockStyle.Top,WrapContents=false,Height=39};_sectionTools[i]=toolbarPanel;
   toolbarPanel.Controls.Add(Button(Students.Bdy,async()=>{Export(Students.BhH+_loadedMonth,grid);await Task.CompletedTask;},false,110));
   // Docking runs from the last-added control, so the header sits on top with the toolbar below
   // it.
   section.Controls.AddRange([grid,toolbarPanel,sectionHeader]);Add(section);
  }
  // Students.axm opens the page on section 2; any other value opens section 0.
  _activeSection=_initialTab==Students.axm?2:0;ActivateSection(_activeSection);
 }
 /// <summary>
 /// The link colour is red only for the Students.BdY command.
 /// </summary>
 static DataGridViewLinkColumn ActionColumn(string name,string command)=>new()
 {
  // The link settings go on the cell template: Mono's column setters fail while the column has no grid.
 HeaderText=name,AutoSizeMode=DataGridViewAutoSizeColumnMode.None,Width=94,CellTemplate=new DataGridViewLinkCell{LinkColor=command==Students.BdY?Color.IndianRed:Color.FromArgb(64,158,255),ActiveLinkColor=ReferenceUi.Blue,VisitedLinkColor=ReferenceUi.Blue,TrackVisitedState=false,LinkBehavior=LinkBehavior.HoverUnderline}
 };
 (string Action,string Label) RowAction(int sectionIndex,SalaryWorkspace.SettlementOrder row,bool secondary)
 {
  // Section 1 never matches a case. Cases without permission return an empty action, which the
  // click handler ignores.
  bool audit=_data?.CanAudit==true;
  return (sectionIndex,secondary)switch
  {
   (0,false) when audit||_data?.CanManage==true&&row.UserId==_data.UserId=>(Students.aGb,_loadedKind==Students.BAj?Students.aDq:Students.Bdo),
   (2,false) when audit=>(Students.aeX,Students.aIR),(2,true) when audit=>(Students.aGC,Students.alz),
   (3,false) when audit&&_loadedKind!=Students.BAj=>(Students.BdQ,Students.Bdq),
   (3,true) when audit&&_loadedKind!=Students.BAj=>(Students.BdR,Students.Bdr),
   _=>(Students.fH,Students.fH)
  };
 }
 /// <summary>
 /// Reads from the active section's grid only; rows selected in other sections are not included.
 /// </summary>
 List<SalaryWorkspace.SettlementOrder> Selected()=>_settlementGrids[_activeSection].SelectedRows.Cast<DataGridViewRow>().Select(x=>x.DataBoundItem).OfType<SalaryWorkspace.SettlementOrder>().ToList();
 void ActivateSection(int sectionIndex)
 {
  _activeSection=sectionIndex;var actionParent=_sectionTools[sectionIndex];
  // The single Actions panel is moved rather than copied, and only when the section changes.
  if(!ReferenceEquals(Actions.Parent,actionParent)){Actions.Parent?.Controls.Remove(Actions);Actions.Dock=DockStyle.None;Actions.AutoSize=true;Actions.AutoScroll=false;Actions.Margin=Padding.Empty;Actions.Padding=Padding.Empty;actionParent.Controls.Add(Actions);}
  UpdateCommands();
 }
 void Bind(List<SalaryWorkspace.SettlementOrder> rows)
 {
  var data=_data;if(data is null)return;
  // Section 2 reuses the submitted list for auditors and gets an empty list for everyone else.
  bool unifiedSettlement=_loadedKind==Students.aXb;List<SalaryWorkspace.SettlementOrder> store=[.. rows.Where(x=>x.Status==Students.aIn||x.Status==Students.aIp)];
  List<SalaryWorkspace.SettlementOrder> submitted=[.. rows.Where(x=>x.Status==Students.aIo)],adjusted=[.. rows.Where(x=>x.Status==Students.aIP)];var lists=new[]{store,submitted,data.CanAudit?submitted:new List<SalaryWorkspace.SettlementOrder>(),adjusted};
  // The section titles differ per kind, with one set for each of the three kinds.
  string[] names=unifiedSettlement?[Students.BdZ,Students.Bdz,Students.BEA,Students.BEa]:_loadedKind==Students.JX?[Students.BEB,Students.BEb,Students.BEC,Students.BEc]:[Students.BED,Students.BEd,Students.BEE,Students.BEe];_settingTables=true;
  try
  {
   for(int i=0;i<4;i++) {
    // Section 2 is hidden for non-auditors. The height leaves room for at least two rows: 0 rows
    // gives 236 pixels and 5 rows gives 362.
    var grid=_settlementGrids[i];_settlementSections[i].Visible=i!=2||data.CanAudit;_settlementSections[i].Height=152+Math.Max(2,lists[i].Count)*42;
    // Secondary links appear only in sections 2 and 3, and only where the primary link is visible.
    _primaryActions[i].Visible=((i==0&&(data.CanAudit||data.CanManage))||(i==2&&data.CanAudit)||(i==3&&data.CanAudit&&_loadedKind!=Students.BAj));_secondaryActions[i].Visible=_primaryActions[i].Visible&&i!=0;_sectionLabels[i].Text=names[i];
    // Each count label shows the row count followed by the summed amount.
    _sectionCounts[i].Text=lists[i].Count.ToString(Students.Kk)+Students.BEF+Amount(lists[i].Sum(x=>x.Amount));
    grid.DataSource=lists[i];grid.ClearSelection();}
  }
  finally{_settingTables=false;}
  // The role button whose index matches the selected kind is highlighted.
  for(int i=0;i<_settlementRoles.Controls.Count;i++)if(_settlementRoles.Controls[i] is Button button){bool active=i==_kind.SelectedIndex;button.BackColor=active?Color.FromArgb(34,104,168):Color.FromArgb(226,232,240);button.ForeColor=active?Color.White:ReferenceUi.Ink;button.FlatAppearance.BorderColor=button.BackColor;}
  (string,string,string)[] metrics=unifiedSettlement?[(Students.BEf,Amount(store.Sum(x=>x.Amount)+submitted.Sum(x=>x.Amount)),_loadedMonth+Students.BEG),(Students.BEg,Amount(store.Sum(x=>x.Amount)),Students.BEH),(Students.BEh,store.Count(x=>x.AuditComment.Length>0).ToString(Students.Kk),Students.BEI)]:_loadedKind==Students.JX?[(Students.BEi,Amount(store.Sum(x=>x.Amount)),Students.BEJ),(Students.BEj,Amount(submitted.Sum(x=>x.Amount)),Students.BEK),(Students.BEh,store.Count(x=>x.AuditComment.Length>0).ToString(Students.Kk),Students.BEk)]:[(Students.BEL,store.Count.ToString(Students.Kk),Students.BEl),(Students.BEM,Amount(submitted.Sum(x=>x.Amount)),Students.BEm),(Students.BEN,Amount(adjusted.Sum(x=>x.Amount)),Students.BEn)];
  for(int i=0;i<3;i++){_metricNames[i].Text=metrics[i].Item1;_metricValues[i].Text=metrics[i].Item2;_metricNotes[i].Text=metrics[i].Item3;}
  // A non-auditor cannot stay on the hidden section 2. ActivateSection refreshes the commands
  // itself, so the method returns early.
  if(_activeSection==2&&!data.CanAudit){ActivateSection(0);return;}
  UpdateCommands();
 }
 void BindSales(List<SalaryWorkspace.SalarySalesBrief> sales)
 {
  _salesCard.Visible=_data?.CanAudit==true;if(!_salesCard.Visible)return;
  _salesCaption.Text=_loadedMonth+Students.BEO;
  // The previous rows are disposed before rebuilding.
  foreach(var c in _salesRows.Controls.Cast<Control>().ToArray())c.Dispose();
  // A total row summing orders, order amount and paid amount is appended after the employees.
  var rows=sales.AsEnumerable().Append(new(Students.BEo,sales.Sum(x=>x.Orders),sales.Sum(x=>x.OrderAmount),sales.Sum(x=>x.PaidAmount))).ToList();
  // The rows are added in reverse because top docking stacks the last-added control highest, so
  // they show in list order with the total last.
  foreach(var item in rows.AsEnumerable().Reverse())
  {
   var row=new Panel{Dock=DockStyle.Top,Height=107,Padding=new(0,0,0,10)};
   var card=ReferenceUi.Card(97,16);card.Dock=DockStyle.Fill;card.Padding=new(18,14,18,14);card.BackColor=Color.FromArgb(245,248,251);
   var grid=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=4,RowCount=1,Margin=Padding.Empty};grid.ColumnStyles.Add(new(SizeType.Absolute,138));
   for(int i=1;i<4;i++)grid.ColumnStyles.Add(new(SizeType.Percent,33.333f));
   var employee=ReferenceUi.Text(item.Employee,11,true);employee.Dock=DockStyle.Fill;employee.TextAlign=ContentAlignment.MiddleLeft;employee.AutoEllipsis=true;grid.Controls.Add(employee,0,0);
   var values=new[]{(Students.BEP,item.Orders.ToString(Students.Kk)),(Students.BEp,Amount(item.OrderAmount)),(Students.afj,Amount(item.PaidAmount))};
   for(int i=0;i<values.Length;i++)
   {
    var metric=ReferenceUi.Card(70,13);metric.Dock=DockStyle.Fill;metric.Margin=new(0,0,i==2?0:12,0);if(i==2)metric.BackColor=Color.FromArgb(226,239,253);
    var label=ReferenceUi.Text(values[i].Item1,9,color:ReferenceUi.Muted);label.Location=new(12,10);
    var value=ReferenceUi.Text(values[i].Item2,13,true);value.Location=new(12,32);
    Stretch(metric,label,value);grid.Controls.Add(metric,i+1,0);
   }
   card.Controls.Add(grid);row.Controls.Add(card);_salesRows.Controls.Add(row);
  }
  // Each row is 107 pixels high; for example, three employees plus the total row give 428, and the
  // card 538.
  _salesRows.Height=rows.Count*107;_salesCard.Height=110+_salesRows.Height;
 }
 static void Stretch(Control card,params Label[] labels)
 {
  foreach(var label in labels)
  {
   // The label keeps its natural height plus 3 pixels, then stops auto-sizing so it can ellipsize.
   int labelHeight=label.PreferredHeight+3;
   label.AutoSize=false;label.AutoEllipsis=true;label.Height=labelHeight;
   // The label width follows the card and leaves 10 pixels on the right; Math.Max keeps it at
   // least 1.
   card.Resize+=(_,_)=>label.Width=Math.Max(1,card.ClientSize.Width-label.Left-10);
   card.Controls.Add(label);
  }
 }
 /// <summary>
 /// The amount is the Students.GR prefix followed by the value in the Students.Gr format.
 /// </summary>
 static string Amount(decimal d)=>Students.GR+d.ToString(Students.Gr);
 /// <summary>
 /// ToString returns Label so the combo boxes display it.
 /// </summary>
 sealed record Choice(string Value,string Label){public override string ToString()=>Label;}
 sealed record Person(long Id,string Label){public override string ToString()=>Label;}
}
