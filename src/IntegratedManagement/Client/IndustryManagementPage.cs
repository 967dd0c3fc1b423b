/*
 * Shows industries as a two-level tree in a read-only grid and lets the user add, batch-add, edit
 * and delete them through ClientApi. LoadDataAsync fetches the whole list into _items and rebuilds
 * the grid, putting each row's id in a hidden fourth column. GetSelectedIndustry reads that id
 * back and looks it up in _items, so the grid and _items must be filled together. Each change
 * awaits its API call and then reloads the list, and both dialogs take their parent choices from
 * the level-1 entries of the last load.
 */
namespace IntegratedManagement.Client;

internal sealed class IndustryManagementPage : UserControl
{
    private readonly ClientApi _api;
    private readonly DataGridView _grid = new DataGridView();
    private readonly Label _count = new Label { AutoSize = true, ForeColor = Color.FromArgb(100,116,139), Padding = new Padding(10, 9, 0, 0) };
    /// <summary>
    /// Snapshot from the last successful load, used for row lookup, the parent pickers and the
    /// total count.
    /// </summary>
    private List<IndustryItem> _items = new List<IndustryItem>();
    public IndustryManagementPage(ClientApi api)
    {
        _api = api;
        BackColor = Color.FromArgb(244,246,249);
        var title = new Label { Text = "行业管理：一级行业与二级行业维护", Font = new Font(AppText.FontFamily,18,FontStyle.Bold), Dock=DockStyle.Top, Height=56, Padding = new Padding(4,6,0,0) };
        var toolbar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 46, BackColor = Color.White, Padding = new Padding(8,6,4,4), WrapContents=false };
        // Refresh is the only button not passed through RolePermissionUi.Allow with the
        // industry_manage write check.
        var addRoot = RolePermissionUi.Allow(Button(AppText.新增一级行业, async()=>await AddAsync(0)), api.CanWrite("industry_manage"));
        var addChild = RolePermissionUi.Allow(Button(AppText.新增二级行业, async()=>await AddChildAsync()), api.CanWrite("industry_manage"));
        var batchAdd = RolePermissionUi.Allow(Button(AppText.批量新增行业, async()=>await BatchAddAsync()), api.CanWrite("industry_manage"));
        var edit = RolePermissionUi.Allow(Button(AppText.编辑选中行业, async()=>await EditAsync()), api.CanWrite("industry_manage"));
        var del = RolePermissionUi.Allow(Button(AppText.删除选中行业, async()=>await DeleteAsync()), api.CanWrite("industry_manage"));
        var refresh = Button(AppText.刷新列表, async()=>await LoadDataAsync());
        toolbar.Controls.AddRange(new Control[]{addRoot,addChild,batchAdd,edit,del,refresh,_count});
        _grid.Dock = DockStyle.Fill; _grid.AllowUserToAddRows=false; _grid.AllowUserToDeleteRows=false; _grid.ReadOnly=true; _grid.RowHeadersVisible=false; _grid.SelectionMode=DataGridViewSelectionMode.FullRowSelect; _grid.MultiSelect=false;
        _grid.BackgroundColor=Color.White; _grid.BorderStyle=BorderStyle.None; _grid.AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.Fill;
        // The id column must stay at index 3 because GetSelectedIndustry reads Cells[3].
        _grid.Columns.Add(AppText.行业名称,AppText.行业名称); _grid.Columns.Add(AppText.类型,AppText.类型); _grid.Columns.Add(AppText.上级行业,AppText.上级类型); _grid.Columns.Add("id","ID");
        _grid.Columns[0].FillWeight=55; _grid.Columns[1].FillWeight=15; _grid.Columns[2].FillWeight=30; _grid.Columns[3].Visible=false; _grid.RowTemplate.Height=38;
        var wrap = new Panel{ Dock=DockStyle.Fill, BackColor=Color.White, Padding=new Padding(12)}; wrap.Controls.Add(_grid);
        Controls.Add(wrap); Controls.Add(toolbar); Controls.Add(title);
    }
    private static Button Button(string text, Func<Task> action){ var b=new Button(); b.Text=text;b.AutoSize=true;b.Height=30;b.Margin=new Padding(4,0,4,0); b.Click+=async(_,__)=>await action(); return b; }
    public async Task LoadDataAsync()
    {
        try
        {
            // The fetch finishes before anything is assigned or cleared, so a failed fetch leaves
            // both _items and the grid as they were.
            _items = (await _api.GetIndustriesAsync()).ToList();
            _grid.Rows.Clear();
            // Each level-1 item is followed directly by its children, so an item whose ParentId
            // matches no level-1 Id gets no row.
            foreach (var parent in _items.Where(x=>x.Level==1))
            {
                _grid.Rows.Add(AppText.一级行业 + parent.Name, AppText.一级行业, AppText.本级, parent.Id);
                foreach (var child in _items.Where(x=>x.ParentId==parent.Id)) _grid.Rows.Add(AppText.二级缩进 + child.Name, AppText.二级行业, parent.Name, child.Id);
            }
            // The count is taken from _items, not from the grid, so it includes items that got no
            // row.
            _count.Text = AppText.分类总数 + _items.Count + AppText.个;
        }
        catch (Exception ex) { MainForm.ShowError(AppText.行业加载失败, ex.Message); }
    }
    private IndustryItem? GetSelectedIndustry()
    {
        var row = _grid.CurrentRow;
        // Returns null when nothing is selected, when the id cell does not parse, or when the id
        // is not in _items.
        if (row == null || !long.TryParse(Convert.ToString(row.Cells[3].Value), out var id)) return null;
        return _items.FirstOrDefault(x=>x.Id==id);
    }
    private async Task AddAsync(long parentId)
    {
        // A parentId of 0 means a top-level industry.
        var data = PromptIndustry(parentId, "新增行业", "");
        if (data==null) return;
        // A null id tells SaveIndustryAsync to create a record rather than update one.
        try { await _api.SaveIndustryAsync(null,data.Value.Name,data.Value.ParentId); await LoadDataAsync(); }
        catch(Exception ex){MainForm.ShowError(AppText.新增失败,ex.Message);}
    }
    private async Task AddChildAsync()
    {
        // A child can only be added under a row whose Level is 1.
        var parent=GetSelectedIndustry(); if(parent==null||parent.Level!=1){MessageBox.Show(this,AppText.请先在表格中选中一级行业,AppText.选一级新增二级);return;}
        await AddAsync(parent.Id);
    }
    private async Task EditAsync()
    {
        var item=GetSelectedIndustry(); if(item==null) return;
        // The current parent is preselected, so the dialog can also move the item to another
        // parent.
        var data=PromptIndustry(item.ParentId,"编辑行业",item.Name); if(data==null)return;
        try { await _api.SaveIndustryAsync(item.Id,data.Value.Name,data.Value.ParentId); await LoadDataAsync(); }
        catch(Exception ex){MainForm.ShowError(AppText.编辑失败,ex.Message);}
    }
    private async Task DeleteAsync()
    {
        var item=GetSelectedIndustry(); if(item==null) return;
        // The delete runs only on Yes; if the server refuses, the catch shows its message.
        if(MessageBox.Show(this,AppText.确定删除+item.Name+"？该行业已被企业使用时无法删除。",AppText.确认删除,MessageBoxButtons.YesNo,MessageBoxIcon.Warning)!=DialogResult.Yes)return;
        try { await _api.DeleteIndustryAsync(item.Id); await LoadDataAsync(); }
        catch(Exception ex){MainForm.ShowError(AppText.删除失败,ex.Message);}
    }
    private (string Name,long ParentId)? PromptIndustry(long parentId,string title,string text)
    {
        using var dlg=new Form{Text=title,StartPosition=FormStartPosition.CenterParent,FormBorderStyle=FormBorderStyle.FixedDialog,ClientSize=new Size(420,190),MaximizeBox=false,MinimizeBox=false,Font=Font};
        var name=new TextBox{Left=125,Top=24,Width=260,Text=text};
        var parents=_items.Where(x=>x.Level==1).ToList();
        var parent=new ComboBox{Left=125,Top=68,Width=260,DropDownStyle=ComboBoxStyle.DropDownList};
        // Index 0 is the top-level entry, and parent n sits at index n+1. For example, with
        // parents A (7) and B (9), parentId 9 gives FindIndex 1, so index 2 (B). An unknown
        // parentId gives -1+1=0, which Math.Max raises to 1, so A is selected.
        parent.Items.Add(AppText.一级行业);parent.Items.AddRange(parents.Cast<object>().ToArray());parent.SelectedIndex=parentId==0?0:Math.Max(1,parents.FindIndex(x=>x.Id==parentId)+1);
        var ok=new Button{Text=AppText.确定,Left=290,Top=120,Width=95,DialogResult=DialogResult.OK};var cancel=new Button{Text=AppText.取消,Left=184,Top=120,Width=95,DialogResult=DialogResult.Cancel};
        dlg.Controls.AddRange(new Control[]{new Label{Text=AppText.行业名称,Left=24,Top=28,AutoSize=true},name,new Label{Text=AppText.上级类型,Left=24,Top=72,AutoSize=true},parent,ok,cancel});dlg.AcceptButton=ok;dlg.CancelButton=cancel;
        // Returns null on cancel or on a blank name. Index 0 holds a plain string rather than an
        // IndustryItem, so choosing it yields parent 0.
        return dlg.ShowDialog(this)==DialogResult.OK && !string.IsNullOrWhiteSpace(name.Text)?(name.Text.Trim(),parent.SelectedItem is IndustryItem p?p.Id:0):null;
    }
    private async Task BatchAddAsync()
    {
        using var dlg = new Form{Text = AppText.批量新增行业,StartPosition=FormStartPosition.CenterParent,FormBorderStyle=FormBorderStyle.FixedDialog,ClientSize=new Size(480,250),MaximizeBox=false,MinimizeBox=false,Font=Font};
        var parent=new ComboBox{Left=130,Top=24,Width=310,DropDownStyle=ComboBoxStyle.DropDownList};
        // Defaults to the top-level entry, so names are saved as level-1 industries unless a
        // parent is picked.
        parent.Items.Add(AppText.一级行业);parent.Items.AddRange(_items.Where(x=>x.Level==1).Cast<object>().ToArray());parent.SelectedIndex=0;
        var input=new TextBox{Left=130,Top=66,Width=310,Height=112,Multiline=true,ScrollBars=ScrollBars.Vertical,PlaceholderText=AppText.逗号分隔批量行业};
        var ok=new Button{Text=AppText.确定,Left=350,Top=194,Width=90,DialogResult=DialogResult.OK};
        dlg.Controls.AddRange(new Control[]{new Label{Text=AppText.上级类型,Left=24,Top=28,AutoSize=true},parent,new Label{Text=AppText.行业名称,Left=24,Top=72,AutoSize=true},input,ok});
        dlg.AcceptButton=ok;
        // There is no cancel button, so closing the window is the only way to back out.
        if(dlg.ShowDialog(this)!=DialogResult.OK)return;
        var parentId=parent.SelectedItem is IndustryItem selected?selected.Id:0;
        // Splits on ASCII and full-width commas and semicolons and on line breaks, then trims and
        // drops blanks. Case-insensitive duplicates are removed, keeping the first, and at most
        // 100 names are kept. For example, "Retail, retail；\nBanking" becomes Retail and Banking.
        var names=input.Text.Split(new[]{',','，',';','；','\r','\n'},StringSplitOptions.RemoveEmptyEntries).Select(x=>x.Trim()).Where(x=>x.Length>0).Distinct(StringComparer.OrdinalIgnoreCase).Take(100).ToList();
        if(names.Count==0)return;
        try
        {
            // Saves run one at a time. If one throws, the names already saved stay saved, the rest
            // are skipped, and the reload is skipped too.
            foreach(var item in names) await _api.SaveIndustryAsync(null,item,parentId);
            await LoadDataAsync();
        }
        catch(Exception ex){MainForm.ShowError(AppText.批量新增失败,ex.Message);}
    }
}
