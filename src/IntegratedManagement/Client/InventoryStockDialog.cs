/*
 * Shows inventory in a dialog that runs in one of three views chosen by the view string: stock
 * movements, stock balances, or balances with the warning flag and an extra column. The
 * constructor builds a filter card, a totals card and a grid card with a pager. It also wires the
 * search, clear, product and pager events so that each one sets `_page` and calls LoadDataAsync.
 * LoadDataAsync turns the current control state into one InventoryQuery, then fills the grid,
 * totals label and pager from the API result. `_busy` stops loads from overlapping, and
 * `IsDisposed` checks after each await keep a closed dialog from being updated.
 */
namespace IntegratedManagement.Client;

internal sealed class InventoryStockDialog : Form
{
    /// <summary>
    /// `_movements` and `_warning` are fixed once in the constructor; when both are false the
    /// dialog shows plain balances.
    /// </summary>
    private readonly ClientApi _api; private readonly bool _movements,_warning;
    private readonly ComboBox _warehouse=InventoryFields.Combo(),_category=InventoryFields.Combo(),_secondary=InventoryFields.Combo(),_direction=new(){DropDownStyle=ComboBoxStyle.DropDownList,Width=101};
    private readonly DateTimePicker _from=new(){Width=130,ShowCheckBox=true,Checked=false},_to=new(){Width=130,ShowCheckBox=true,Checked=false};
    private readonly TextBox _keyword=new(){PlaceholderText=baa.dvb.ace()}; private readonly DataGridView _grid=new();private readonly Label _totals=ReferenceUi.Text(baa.dvb.fH(),12,true);
    /// <summary>
    /// `_product` is the id chosen through the product button, and `_page` is the 1-based page sent
    /// with each query.
    /// </summary>
    private readonly ReferencePager _pager=new();private readonly CustomerLookupBox? _customer;private long? _product;private int _page=1;private bool _busy;
    public InventoryStockDialog(ClientApi api,InventoryManagement.InventoryCatalog catalog,string view){_api=api;_movements=view==baa.dvb.abZ();_warning=view==baa.dvb.aCA();Text=_movements?baa.dvb.aby():_warning?baa.dvb.abz():baa.dvb.abx();Tag=baa.dvb.HM();StartPosition=FormStartPosition.CenterParent;BackColor=ReferenceUi.Background;Size=new(1130,710);MinimumSize=new(850,530);Padding=new(14);ShowInTaskbar=false;
        // In the balance views `actions` is the same flow panel as `filters`, so search and
        // buttons sit on the filter row; the movement view gives them a second row below.
        var q=ReferenceUi.Card(_movements?80:58,8);q.Padding=new(10,8,10,3);var filters=ReferenceUi.Flow(_movements?32:47);var actions=filters;_warehouse.Width=126;_category.Width=151;_secondary.Width=151;
        // FillSecondary lists level-2 categories whose parent lookup is the selected first
        // category, or every level-2 category with a parent when none is selected; it reruns on
        // each category change.
        InventoryFields.Fill(_warehouse,InventoryFields.OfKind(catalog,baa.dvb.abs()),null,baa.dvb.acL());InventoryFields.Fill(_category,InventoryFields.Categories(catalog,_movements?1:null),null,_movements?baa.dvb.acF():baa.dvb.aaV());void FillSecondary(){var first=InventoryFields.Id(_category);var ids=catalog.Lookups.Where(item=>item.Kind==baa.dvb.IE()&&item.ParentId is {}parent&&(!first.HasValue||parent==first)).Select(item=>item.Id).ToHashSet();InventoryFields.Fill(_secondary,InventoryFields.Categories(catalog,2).Where(item=>ids.Contains(item.Id)),null,baa.dvb.acf());}_category.SelectedIndexChanged+=(_,_)=>FillSecondary();
        FillSecondary();filters.Controls.AddRange(new Control[]{_warehouse,_category});
        // The movement view turns off wrapping and shrinks the widths so that each row fits on one
        // line.
        if(_movements){filters.WrapContents=false;actions=ReferenceUi.Flow(37);actions.WrapContents=false;_warehouse.Width=114;_category.Width=_secondary.Width=135;_direction.Width=92;_from.Width=_to.Width=120;
            // Direction index 0 means no direction filter, while indexes 1 and 2 map to the two
            // direction values in LoadDataAsync.
            _direction.Items.AddRange(new object[]{baa.dvb.acl(),baa.dvb.acM(),baa.dvb.acm()});_direction.SelectedIndex=0;ReferenceUi.Date(_from,baa.dvb.acN());ReferenceUi.Date(_to,baa.dvb.acn());
            _customer=InventoryFields.Customer(api,baa.dvb.rD(),null,null,false,baa.dvb.acO());_customer.Width=174;_customer.ItemHeight=_warehouse.ItemHeight+1;var product=ReferenceUi.Button(baa.dvb.abv(),false,102);product.Click+=async(_,_)=>await SelectProduct(product,catalog);filters.Controls.AddRange(new Control[]{_secondary,_direction,_from,_to});actions.Controls.AddRange(new Control[]{_customer,product});}
        var search=ArchiveBorder.Wrap(_keyword,_movements?new Padding(7,3,4,0):null);search.Size=new(182,_movements?_warehouse.PreferredHeight:34);search.Dock=DockStyle.None;search.Margin=new(_movements?3:0,_movements?3:0,8,0);actions.Controls.Add(search);
        // Enter in the keyword box suppresses the key press and, like the search button, restarts
        // at page 1.
        var ok=ReferenceUi.Button(baa.dvb.rN(),true,60);ok.Click+=async(_,_)=>{_page=1;await LoadDataAsync();};_keyword.KeyDown+=async(_,e)=>{if(e.KeyCode==Keys.Enter){e.SuppressKeyPress=true;_page=1;await LoadDataAsync();}};
        // Buttons with a string Tag get that text back; SelectProduct puts the button's original
        // caption in Tag before relabelling it, so clearing undoes the product label.
        var clear=ReferenceUi.Button(baa.dvb.jw(),false,60);clear.Click+=async(_,_)=>{_warehouse.SelectedIndex=0;_category.SelectedIndex=0;_secondary.SelectedIndex=0;if(_movements)_direction.SelectedIndex=0;_customer?.SetCustomer(null,null);_product=null;_keyword.Clear();_from.Checked=_to.Checked=false;foreach(var button in actions.Controls.OfType<Button>()){if(button.Tag is string text){button.Text=text;button.Invalidate();}}_page=1;await LoadDataAsync();};actions.Controls.AddRange(new Control[]{ok,clear});
        if(_movements)q.Controls.Add(actions);q.Controls.Add(filters);
        // The page size selector is hidden because LoadDataAsync always reports pages of 30 rows.
        var totals=ReferenceUi.Card(47,8);totals.Padding=new(12,10,12,0);totals.Controls.Add(_totals);var grid=ReferenceUi.Card(0,8);grid.Dock=DockStyle.Fill;grid.Padding=new(10);ReferenceUi.Grid(_grid,40);ReferenceUi.Empty(_grid,baa.dvb.aco());_pager.SetPageSizeVisible(false);_pager.Changed+=async(page,_)=>{_page=page;await LoadDataAsync();};grid.Controls.AddRange(new Control[]{_grid,_pager});Controls.AddRange(new Control[]{grid,q,totals});
        if(_movements){AddColumn(baa.dvb.Tp(),baa.dvb.acP(),140);AddColumn(baa.dvb.acp(),baa.dvb.aCa(),132);AddColumn(baa.dvb.Ho(),baa.dvb.abS(),105);AddColumn(baa.dvb.acQ(),baa.dvb.abw(),80);AddColumn(baa.dvb.acJ(),baa.dvb.rD(),92);AddColumn(baa.dvb.acq(),baa.dvb.FN(),68);AddColumn(baa.dvb.acR(),baa.dvb.Fk(),85);AddColumn(baa.dvb.acr(),baa.dvb.acS(),65,baa.dvb.Wh());AddColumn(baa.dvb.acs(),baa.dvb.acT(),65,baa.dvb.Wh());
            // Only data rows of the type column are rewritten: each known raw code is replaced
            // with its display text, and unmatched or null values are left as they are.
            _grid.CellFormatting+=(_,e)=>{if(e.RowIndex<0||_grid.Columns[e.ColumnIndex].Name!=baa.dvb.acR())return;var value=e.Value as string;e.Value=value==null?e.Value:value==baa.dvb.abM()?baa.dvb.abm():value==baa.dvb.abN()?baa.dvb.abn():value==baa.dvb.abO()?baa.dvb.abo():value==baa.dvb.abP()?baa.dvb.abp():value==baa.dvb.aXh()?baa.dvb.awv():value==baa.dvb.uL()?baa.dvb.aXI():e.Value;};
        }else{AddColumn(baa.dvb.acp(),baa.dvb.aCa(),145);AddColumn(baa.dvb.aCd(),baa.dvb.act(),95);AddColumn(baa.dvb.Ho(),baa.dvb.abS(),125);AddColumn(baa.dvb.acQ(),baa.dvb.abw(),100);AddColumn(baa.dvb.aBb(),baa.dvb.aBC(),65);AddColumn(baa.dvb.We(),baa.dvb.acU(),80,baa.dvb.Wh());AddColumn(baa.dvb.aBa(),baa.dvb.acu(),85,baa.dvb.WI());AddColumn(baa.dvb.Hp(),baa.dvb.acV(),95,baa.dvb.WI());if(_warning)AddColumn(baa.dvb.acv(),baa.dvb.acW(),88,baa.dvb.Wh());}
    }
    /// <summary>
    /// Setting the format relies on the new column being reachable by its property name.
    /// </summary>
    private void AddColumn(string property,string label,float weight,string? format=null){ReferenceUi.Column(_grid,property,label,weight,58);if(format!=null)_grid.Columns[property].DefaultCellStyle.Format=format;}
    /// <summary>
    /// Only the first picked product is used; when nothing is picked, the product filter and button
    /// text stay as they were.
    /// </summary>
    private async Task SelectProduct(Button button,InventoryManagement.InventoryCatalog catalog){button.Tag=baa.dvb.abv();var product=InventoryProductPicker.ShowProducts(this,_api,catalog,false,false,false,null).FirstOrDefault();if(product==null)return;_product=product.Id;button.Text=baa.dvb.aXl();button.Invalidate();_page=1;await LoadDataAsync();}
    /// <summary>
    /// A call made while a load is running returns at once and is not queued. Dates count only in
    /// the movement view and only when their checkbox is ticked. The lifted comparison `From &gt;
    /// To` is false when either date is null, so a start later than the end raises the error before
    /// any request is sent.
    /// </summary>
    public async Task LoadDataAsync(){if(_busy||IsDisposed)return;_busy=true;try{var query=new InventoryManagement.InventoryQuery(_keyword.Text,InventoryFields.Id(_category),InventoryFields.Id(_warehouse),_customer?.SelectedCustomerId,_product,InventoryFields.Id(_secondary),_direction.SelectedIndex switch{1=>baa.dvb.kf(),2=>baa.dvb.Jv(),_=>null},_movements&&_from.Checked?InventoryFields.Date(_from):null,_movements&&_to.Checked?InventoryFields.Date(_to):null,_page,_warning);if(query.From>query.To)throw new ArgumentException(baa.dvb.aXi());if(_movements){var data=await _api.GetInventoryMovementsAsync(query);if(IsDisposed)return;_totals.Text=$"{baa.dvb.aXJ()}{data.Quantity.ToString(baa.dvb.Wh())}{baa.dvb.aXj()}{data.Outgoing.ToString(baa.dvb.Wh())}";_grid.DataSource=data.Items;_pager.Update(data.Total,_page,30);}
        else{var data=await _api.GetInventoryBalancesAsync(query);if(IsDisposed)return;_totals.Text=$"{baa.dvb.aXK()}{data.Amount.ToString(baa.dvb.Gr())}{baa.dvb.aXk()}{data.Quantity.ToString(baa.dvb.Wh())}";_grid.DataSource=data.Items;_pager.Update(data.Total,_page,30);}}
    catch(Exception exception){if(!IsDisposed)MainForm.Message(baa.dvb.aXL(),exception.Message);}finally{_busy=false;}}
}
