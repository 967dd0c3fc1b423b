/*
 * Wires the service archive page's controls: the summary area reflows as it resizes, and each
 * import-style method attaches its event handlers at once and returns a deferred async action.
 * Those actions check the input, lock the related controls, start a server-side job through _api
 * and pass its id to WaitForImportAsync, whose bool they return. State such as the chosen file
 * path lives in closures shared by the handlers and the action.
 */
namespace IntegratedManagement.Client;

internal sealed partial class ServiceArchivePage : UserControl
{
    private void WireArchiveSummary(PictureBox image, CustomerRoundedPanel hero, Label title, Label number, Label applicant, Label application, TableLayoutPanel grid, CustomerRoundedPanel overview, Panel container)
    {
        // Does nothing without an image; otherwise shows it zoomed in a modal form that is
        // disposed on close.
        image.Click += (_, _) => { if (image.Image == null) return; var f = new Form { Text = "办理代码", ClientSize = new Size(680, 520), StartPosition = FormStartPosition.CenterParent }; using (f) { f.Controls.Add(new PictureBox { Image = image.Image, Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom }); f.ShowDialog(this); } };
        // Labels take the hero width minus 200, at least 100 (hero 500 gives 300); the title is 42
        // tall, the rest 30, with ellipsis on overflow.
        hero.SizeChanged += (_, _) => { int w = Math.Max(100, hero.Width - 200); foreach (var l in new[] { title, number, applicant, application }) { l.AutoSize = false; l.Width = w; l.Height = l == title ? 42 : 30; l.AutoEllipsis = true; } };
        overview.SizeChanged += (_, _) => grid.Width = Math.Max(200, overview.Width - 28);
        // At 980 or wider the panels sit side by side: width 1000 gives heroWidth 610, hero 598
        // wide, overview at x 610 and 390 wide. Narrower containers stack them, so height grows to
        // 484.
        container.Resize += (_, _) => { bool wide = container.Width >= 980; container.Height = wide ? 246 : 484; int heroWidth = wide ? (int)(container.Width * 0.61) : container.Width; hero.SetBounds(0, 0, wide ? heroWidth - 12 : container.Width, 232); overview.SetBounds(wide ? heroWidth : 0, wide ? 0 : 246, wide ? container.Width - heroWidth : container.Width, 232); };
    }
    private static void FitFactValue(CustomerRoundedPanel fact, Label value)
    {
        fact.SizeChanged += (_, _) => value.Width = Math.Max(50, fact.Width - 20);
    }
    private Func<Task<bool>> WireArchiveFileImport(OrderActionDialog dialog, Button select, Button template, Label status)
    {
        // Set only by the select handler and read by the returned action; stays null until a file
        // is chosen.
        string? path = null;
        // The template has a header sheet and a reference sheet; export errors are shown, not
        // rethrown.
        template.Click+=(_,_)=>{try{using var d=new SaveFileDialog{Filter="Excel 文件|*.xlsx",FileName="客户服务档案导入模板.xlsx"};if(d.ShowDialog(dialog)!=DialogResult.OK)return;ReferenceExcel.Save(d.FileName,new (string,string[][])[]{("客户服务档案",new[]{new[]{"客户名称","服务名称","申请人","申请号/办理号","交易日期","商品/服务名称","业务类型","备注","自动化说明","收费说明","时限说明"}}),("参考示例",new[]{new[]{"填写项1","填写说明1"},new[]{"填写项2","填写说明2"},new[]{"填写项3","填写说明3"},new[]{"商品/服务名称","填写说明4"},new[]{"填写项5","填写说明5"},new[]{"填写项6","填写说明6"}})});}catch(Exception ex){MainForm.Message("导入模板导出失败",ex.Message);}};
        select.Click+=(_,_)=>{using var d=new OpenFileDialog{Filter="Excel 文件|*.xlsx|旧版 Excel|*.xls",CheckFileExists=true};if(d.ShowDialog(dialog)!=DialogResult.OK)return;path=d.FileName;select.Text=Path.GetFileName(path);};
        return async()=>
        {
            // These checks throw before any control is locked, so nothing needs re-enabling; sizes
            // up to 10,000,000 bytes pass.
            if(path==null)throw new ArgumentException("请选择导入文件。");var length=new FileInfo(path).Length;if(length<=0||length>10_000_000)throw new ArgumentException("导入文件为空或超过 10MB。");
            select.Enabled=template.Enabled=false;
            // The finally block re-enables both buttons whether the import succeeds, fails or
            // throws.
            try{status.Text="导入中…";var id=await _api.StartArchiveFileImportAsync(path);return await WaitForImportAsync(id,status,false,dialog);}
            finally{select.Enabled=template.Enabled=true;}
        };
    }
    private Func<Task<bool>> WireArchiveTrademarkImport(OrderActionDialog dialog, ComboBox searchBy, TextBox keyword, Label status)
    {
        // Index 1 means service number; any other index, including -1, means application number.
        string KeywordName()=>searchBy.SelectedIndex!=1?"申请号":"服务号";
        searchBy.SelectedIndexChanged+=(_,_)=>keyword.PlaceholderText=KeywordName();
        // Fills in the fetched login number only if the user typed nothing. After the await it
        // checks that the dialog is still open and no submit has locked the keyword box; fetch
        // errors only change the status.
        dialog.Shown+=async(_,_)=>{try{string s=await _api.GetArchiveImportAgencyAsync();if(dialog.IsDisposed||!keyword.Enabled)return;if(string.IsNullOrWhiteSpace(keyword.Text))keyword.Text=s;status.Text=s.Length>0?"已自动获取当前登录号":"当前账号未配置登录号，仍可手动提交";}catch{if(!dialog.IsDisposed&&keyword.Enabled)status.Text="登录号自动获取失败，仍可手动提交";}};
        return async()=>
        {
            string no=keyword.Text.Trim();if(no.Length==0)throw new ArgumentException(KeywordName()+"不能为空。");int type=searchBy.SelectedIndex==1?5:6;
            searchBy.Enabled=keyword.Enabled=false;
            try{status.Text="商标调取中…";var id=await _api.StartArchiveTrademarkImportAsync(no,type);return await WaitForImportAsync(id,status,false,dialog);}
            finally{searchBy.Enabled=keyword.Enabled=true;}
        };
    }
    private Func<Task<bool>> ArchiveTrademarkSync(OrderActionDialog dialog, Label status)
    {
        // Unlike both import actions, this passes true to WaitForImportAsync.
        return async()=>{var id=await _api.StartTrademarkSyncAsync();return await WaitForImportAsync(id,status,true,dialog);};
    }
    private async Task DeleteArchiveAsync(ArchiveRow row)
    {
        if(MessageBox.Show(this,"确定删除服务档案 "+row.Name+" 吗？","删除档案",MessageBoxButtons.YesNo,MessageBoxIcon.Warning)!=DialogResult.Yes)return;
        try
        {
            await _api.DeleteArchiveAsync(row.Id);
            // Runs only after a successful delete; delete or reload errors both land in the
            // message box below.
            _detail.Visible=false;_list.Visible=true;
            await LoadArchivesAsync();
        }
        catch(Exception ex){MessageBox.Show(this,ex.Message,"删除失败",MessageBoxButtons.OK,MessageBoxIcon.Error);}
    }
}
