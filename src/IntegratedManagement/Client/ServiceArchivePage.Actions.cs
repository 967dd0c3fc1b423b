/*
 * Drives the archive page's actions. It opens one archive's detail view with a toolbar of action
 * buttons, returns to the filtered list, applies smart filters, opens the edit and renew dialogs,
 * and runs trademark import and gazette spreadsheet upload. The methods share page state
 * (_selectedId, _categories, _categoryId, _stat, _page). Most dialogs, on OK, reload the list
 * through LoadArchivesAsync and may reopen the detail through DoDetail.
 */
using ExcelDataReader;
using static IntegratedManagement.Client.ReferenceUi;
using BA=IntegratedManagement.Client.StringAssets;
namespace IntegratedManagement.Client;
sealed partial class ServiceArchivePage:UserControl{
 async Task DoDetail(long id,Func<Task> detailOpened=null){
  // A null archive becomes an exception, so the catch shows the error before any page state
  // changes.
  try{var result=await _api.GetArchiveAsync(id)??throw new InvalidOperationException(BA.atI());
   _selectedId=id;
   // ToArray snapshots the children first, because disposing a control removes it from the
   // collection being enumerated.
   foreach(Control c in _detail.Controls.Cast<Control>().ToArray())c.Dispose();
   var bar=new Panel{Dock=DockStyle.Top,Height=62,BackColor=Color.White};
   var list=Button(BA.BBz(),false,110);list.Location=new Point(12,13);list.Click+=(_,_)=>_=DoList();
   bar.Controls.Add(list);
   var actions=new List<Control>();
   // The sync bar appears for the matching category or when the extension key is present, and the
   // bar grows from 62 to 92 to fit it.
   if(result.Archive.Category==BA.Fx()||result.ExtensionData.ContainsKey(BA.Fe())){
    bar.Height=92;var sync=new ArchiveTrademarkSyncBar(_api,id,result.ExtensionData.GetValueOrDefault(BA.ajL(),BA.fH()),SyncAsync)
     {Width=198};actions.Add(sync);
   }
   if(_canEdit){
    var edit=Button(BA.IY(),true,90);edit.Click+=(_,_)=>_=DoEdit(result.Archive);actions.Add(edit);
    var renew=Button(BA.BbA(),false,90);renew.Click+=(_,_)=>_=DoRenew(result.Archive);actions.Add(renew);
    // Cancel requests a transition to the first entry of that string array.
    var cancel=Button(BA.Bba(),false,70);cancel.Click+=(_,_)=>_=Transition(id,BA.BAq()[0]);actions.Add(cancel);
    var delete=Button(BA.It(),false,70);delete.ForeColor=Color.FromArgb(213,69,66);delete.Click+=(_,_)=>_=DeleteArchiveAsync(result.Archive);actions.Add(delete);
   }
   var template=Button(BA.BBZ(),false,90);template.Click+=(_,_)=>_=DownloadTemplateAsync(id,result.Archive.Category);actions.Add(template);
   // Layout is applied now and again whenever the bar is resized.
   if(actions.Count>0){foreach(var c in actions)bar.Controls.Add(c);bar.SizeChanged+=(_,_)=>LayoutActions(bar,actions);LayoutActions(bar,actions);}
   var view=BuildDetailView(result);_detail.Controls.Add(view);_detail.Controls.Add(bar);_list.Visible=false;_detail.Visible=true;_detail.BringToFront();
   // The callback runs only after the detail view is visible, so callers can act on it.
   if(detailOpened!=null)await detailOpened();
  }catch(Exception x){MessageBox.Show(this,x.Message,BA.BbB(),MessageBoxButtons.OK,MessageBoxIcon.Error);}
 }
 async Task DoList(bool selectTrademark=false){
  try{var categories=await _api.GetArchiveCategoriesAsync();_categories=categories;
   // This picks the top-level category (ParentId 0) with the matching name, or null if there is
   // none, and resets the stat filter.
   if(selectTrademark){_categoryId=_categories.FirstOrDefault(category=>category.ParentId==0&&category.Name==BA.Fx())?.Id;_stat=BA.vm();}
   Categories();_page=1;await LoadArchivesAsync();}catch(Exception x){MainForm.Message(BA.Bbb(),x.Message);}
 }
 async Task DoSmartFilters(int index){
  // Indexes 0 to 4 select a stat, and any other index throws here without being caught.
  var stat=new[]{BA.vm(),BA.jx(),BA.Rv(),BA.Rw(),BA.BBY()}[index];
  _stat=stat;_page=1;await LoadArchivesAsync();
 }
 async Task DoEdit(ArchiveRow row){
  // A null row means a new archive: detail and model stay null, so after OK only the list reloads.
  try{var detail=row==null?null:await _api.GetArchiveAsync(row.Id);var model=detail?.Archive??row;
   using var dialog=new ArchiveEditorDialog(_api,model,detail,_categories,_categoryId){DefaultManagerId=_user.Id};
   await dialog.LoadOptionsAsync();if(dialog.ShowDialog(this)==DialogResult.OK){await LoadArchivesAsync();if(model!=null)await DoDetail(model.Id);}
  }catch(Exception x){MessageBox.Show(this,x.Message,BA.BbH(),MessageBoxButtons.OK,MessageBoxIcon.Error);}
 }
 async Task DoRenew(ArchiveRow row){
  // The archive is fetched fresh rather than passing the possibly stale list row.
  try{var detail=await _api.GetArchiveAsync(row.Id)??throw new InvalidOperationException(BA.BbC());
   using var dialog=new ArchiveRenewDialog(_api,detail.Archive);
   await dialog.LoadOrdersAsync();if(dialog.ShowDialog(this)==DialogResult.OK){await LoadArchivesAsync();await DoDetail(row.Id);}
  }catch(Exception x){MainForm.Message(BA.JE(),x.Message);}
 }
 async Task DoSearch(){
  using var dialog=new OrderActionDialog(BA.aja(),BA.Bbc(),590);var searchBy=new ComboBox{DropDownStyle=ComboBoxStyle.DropDownList};
  searchBy.Items.AddRange(new object[]{BA.BbD(),BA.Bbd()});searchBy.SelectedIndex=0;var keyword=new TextBox{MaxLength=200};
  var status=ReferenceUi.Text(BA.BbE(),9f,false,Muted);status.MaximumSize=new(420,0);
  dialog.Field(BA.Bbe(),searchBy,false,true);dialog.Field(BA.Th(),keyword,true,true);dialog.Field(BA.BbF(),status,false,true);
  // Exceptions become an inline dialog error and return false, keeping the dialog open.
  var submit=WireArchiveTrademarkImport(dialog,searchBy,keyword,status);dialog.Submit=async()=>{try{return await submit();}catch(Exception x){dialog.Error(x.Message);return false;}};
  if(dialog.ShowDialog(this)==DialogResult.OK)await DoList(true);
 }
 async Task DoGazetteImport(){
  using var dialog=new OrderActionDialog(BA.Bbf(),BA.aYm(),590);
  var template=Button(BA.rG(),false,120);template.Click+=(_,_)=>TrademarkGazetteRegistry.OpenTemplate();
  dialog.Field(BA.BbG(),template,false,true);
  var hint=ReferenceUi.Text(BA.Bbg(),9f,false,Muted);hint.MaximumSize=new(420,0);dialog.Field(BA.BBQ(),hint,false,true);
  // The click handler captures path and status, and status is assigned before the dialog is shown.
  string path=null;Label status=null;var select=Button(BA.aYp(),false,160);select.Click+=(_,_)=>{using var picker=new OpenFileDialog{Filter="엑셀 파일|*.csv;*.xls;*.xlsx;*.xlsm|모든 파일|*.*"};
   if(picker.ShowDialog(dialog)==DialogResult.OK){path=picker.FileName;status.Text=Path.GetFileName(path);}};
  dialog.Field(BA.yL(),select,true,true);
  status=ReferenceUi.Text(BA.fH(),9f,false,Muted);status.MaximumSize=new(420,0);dialog.Field(BA.BbF(),status,false,true);
  dialog.Submit=async()=>{try{if(path==null)throw new InvalidOperationException(BA.Vr());
    // Only the first sheet is read and row 0 is skipped as a header. For example, a file with a
    // header and 3 records yields 3 lists, with null cells turned into empty strings.
    using var stream=ExcelReaderFactory.CreateReader(File.OpenRead(path));var sheet=stream.Name;var rows=new List<List<string>>();for(var row=0;stream.Read();row++)if(row>=1)rows.Add(Enumerable.Range(0,stream.FieldCount).Select(column=>Convert.ToString(stream.GetValue(column))??"").ToList());
    var payload=new WmSpreadsheet{Sheets={new(){Name=sheet,Rows=rows}}};
    // Validation runs before the busy state is set, and the finally block clears busy on every
    // path.
    payload.ValidateForGazetteExchange();dialog.SetBusy(true);
    var result=await _api.UploadGazettesAsync(payload);
    if(result.Errors>0)dialog.Error(BA.BuK(result.Updated,result.Errors,result.FirstError));
    else{MainForm.Message(BA.aVe(),BA.BuL(result.Updated));dialog.CloseAccepted();}
    // Submit always returns false: the dialog closes only through CloseAccepted on a fully
    // successful upload, and any row errors keep it open with the counts.
    return false;
   }catch(Exception x){dialog.Error(x.Message);return false;}finally{dialog.SetBusy(false);}};
  if(dialog.ShowDialog(this)==DialogResult.OK)await DoList(false);
 }
}
