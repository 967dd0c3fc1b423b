/*
 * Shows two grids of catalog entries, one loaded from key Wcg and one from key Wcgg, each with
 * edit and remove row actions and an add button. Both sets of actions open a shared dialog, save
 * the entry and then reload both grids and the four counters. The section key decides the dialog
 * layout and the save and remove keys: Tp means the first grid and Ti means the second.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
namespace IntegratedManagement.Client;
internal sealed partial class SystemAiToolsPage:SystemCatalogPage{readonly DataGridView _sources,_tools;readonly Label[] _stats={new(),new(),new(),new()};
 public SystemAiToolsPage(ClientApi api):base(api){
  // Each tuple gives the entry property key, the column header and the column width in pixels.
  _sources=MakeGrid((WorkspaceJsonKeys.Tp,tr("type"),125),(WorkspaceJsonKeys.NaM,tr("name"),170),(WorkspaceJsonKeys.AApN,t("AiSd0TdEC7UEiEMRoGR6j"),70),(WorkspaceJsonKeys.AApSb,t("AiSd0TdECOBTaL1GRJsxT"),70),(WorkspaceJsonKeys.Ct,t("category"),100),(WorkspaceJsonKeys.Sor,tr("displayorder"),65),(WorkspaceJsonKeys.Ena,tr("enabled"),60));
  _tools=MakeGrid((WorkspaceJsonKeys.IcoN,t("AiSd0TdECO8vIIYAl66DK"),55),(WorkspaceJsonKeys.NaM,tr("name"),100),(WorkspaceJsonKeys.AdR,tr("address"),155),(WorkspaceJsonKeys.Nts,tr("description"),120),(WorkspaceJsonKeys.Sor,tr("displayorder"),55),(WorkspaceJsonKeys.Ena,tr("enabled"),75));
  // Binds the row actions to their section key, which routes Edit and RemoveAsync to the right
  // catalog.
  Fill(_sources,WorkspaceJsonKeys.Tp);Fill(_tools,WorkspaceJsonKeys.Ti);
  var grids=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=2};
  grids.RowStyles.Add(new RowStyle(SizeType.Percent,54));grids.RowStyles.Add(new RowStyle(SizeType.Percent,46));
  // Passing a null row makes Edit create a new entry. RolePermissionUi.Apply ties the button to
  // Api.Can(ModulePath).
  grids.Controls.Add(SystemWorkspaceUi.Section(t("AiSd0TdECP7aLbnEC7UEi"),_sources,RolePermissionUi.Apply(Command(t("AiSd0TdECQ9ckSAWOWjVv"),()=>Edit(WorkspaceJsonKeys.Tp,null),true),Api.Can(ModulePath))),0,0);
  grids.Controls.Add(SystemWorkspaceUi.Section(t("AiSd0TdECUheuAG6wRwux"),_tools,RolePermissionUi.Apply(Command(t("AiSd0TdECVbpGpiGrTc87"),()=>Edit(WorkspaceJsonKeys.Ti,null),true),Api.Can(ModulePath))),0,1);
  var stats=SystemWorkspaceUi.Stats((t("AiSd0TdEC9dexhqvnsK8b"),t("AiSd0TdECPDdIvfUiHmO8"),_stats[0]),(t("AiSd0TdECAFxosCNjosy3"),t("AiSd0TdECPNCHkLQ1encq"),_stats[1]),(t("AiSd0TdECBqvgFHoRSWIy"),t("AiSd0TdECQ5X5gptmSimk"),_stats[2]),(t("AiSd0TdECCTs80lhDFgq8"),t("AiSd0TdECQqGw7O6vNza1"),_stats[3]));
  // The page loads its data on the Load event, and the hero command reloads the same data on
  // demand.
  SystemWorkspaceUi.Mount(this,grids,SystemWorkspaceUi.Hero(t("AiSd0TdECDS8wJ2PBmA1U"),t("AiSd0TdECWLIJxAXuh5Ny"),t("AiSd0TdECE0IckYEx6GG1"),Command(t("AiSd0TdECXaSu09LOwhr6"),LoadAsync)),stats,660);Load+=async(_,_)=>await RunAsync(LoadAsync);
 }
 /// <summary>
 /// The two requests run one after the other. The IsDisposed check stops a page that closed during
 /// the awaits from touching its controls. The counters are filled in this order: first-grid total,
 /// first-grid enabled, second-grid total, second-grid enabled. For example, 5 entries with 3
 /// enabled show as 5 and 3.
 /// </summary>
 async Task LoadAsync(){var sources=await Api.GetSystemWorkspaceAsync<List<SystemWorkspace.WorkspaceCatalogEntry>>(WorkspaceJsonKeys.Wcg);var tools=await Api.GetSystemWorkspaceAsync<List<SystemWorkspace.WorkspaceCatalogEntry>>(WorkspaceJsonKeys.Wcgg);if(IsDisposed)return;_sources.DataSource=sources;_tools.DataSource=tools;_stats[0].Text=sources.Count.ToString();_stats[1].Text=sources.Count(x=>x.Enabled).ToString();_stats[2].Text=tools.Count.ToString();_stats[3].Text=tools.Count(x=>x.Enabled).ToString();}
 /// <summary>
 /// The remove key is WcIa, then the section, then ItemSeparator, then the row Id. LoadAsync is
 /// passed as the callback that refreshes the grids after a removal.
 /// </summary>
 void Fill(DataGridView grid,string section){RowAction<SystemWorkspace.WorkspaceCatalogEntry>(grid,t("AiSd0TdECYxoC60REGdx"),row=>Edit(section,row));RowAction<SystemWorkspace.WorkspaceCatalogEntry>(grid,t("AiSd0TdECOIcqRA6lxAnf"),async row=>await RemoveAsync(WorkspaceJsonKeys.WcIa+section+WorkspaceJsonKeys.ItemSeparator+row.Id,row.Name,LoadAsync),true);}
 /// <summary>
 /// The Tp section gets longer name and address limits (160 and 500 against 120 and 255), a wider
 /// dialog, and the category fields. Other sections get the icon field instead. A new entry is
 /// saved with Id 0 and is enabled by default. Sort is clamped into 0–9999, so a stored 12000 shows
 /// as 9999. The grids reload only when the dialog returns OK.
 /// </summary>
 async Task Edit(string section,SystemWorkspace.WorkspaceCatalogEntry? row){var isSource=section==WorkspaceJsonKeys.Tp;using var dialog=new OrderActionDialog((row==null?t("AiSd0TdEC7OC7oFKgHk88"):t("AiSd0TdEC9dexhqvnsK8b"))+(isSource?t("AiSd0TdEC9dexhqvnsK8b"):t("AiSd0TdECO8vIIYAl66DK")),t("AiSd0TdECZ5I4rICXhdLy"),isSource?720:640);TextBox name=Input(row?.Name,isSource?160:120,false),address=Input(row?.Address,isSource?500:255,false);TextBox category=Input(row?.Category,80),subcategory=Input(row?.Subcategory,80);var notes=Input(row?.Notes,255);var icon=Input(row?.Icon,500);var sort=new NumericUpDown{Maximum=9999,Value=Math.Clamp(row?.Sort??0,0,9999)};var enabled=new CheckBox{Text=isSource?t("AiSd0TdECaAJOjDruCukf"):t("AiSd0TdEC6ehU4rt8w79w"),Checked=row?.Enabled??true,AutoSize=true};if(!isSource)dialog.Field(t("AiSd0TdECO8vIIYAl66DK"),icon,false);dialog.Field(isSource?t("AiSd0TdEC7OC7oFKgHk88"):t("AiSd0TdECYxoC60REGdx"),name,true);dialog.Field(isSource?t("AiSd0TdECbPr1YgctoSpY"):t("AiSd0TdECPDdIvfUiHmO8"),address,true);if(isSource){dialog.Field(t("AiSd0TdECAFxosCNjosy3"),category,false);dialog.Field(t("AiSd0TdECPNCHkLQ1encq"),subcategory,false);}dialog.Field(isSource?t("AiSd0TdEC5D51oDR5arxF"):t("AiSd0TdEC9nUnQMytXKM0"),notes,false);dialog.Field(t("AiSd0TdECQqGw7O6vNza1"),sort,false);dialog.Field(isSource?t("AiSd0TdEC9Y8Offq9DCFp"):t("AiSd0TdEC6ehU4rt8w79w"),enabled,false);dialog.Submit=async()=>{await Api.SaveSystemWorkspaceAsync(WorkspaceJsonKeys.WcIa+section,new SystemWorkspace.WorkspaceCatalogEntry(row?.Id??0,name.Text,address.Text,category.Text,subcategory.Text,notes.Text,icon.Text,(int)sort.Value,enabled.Checked,"","")); return true;};if(dialog.ShowDialog(this)==DialogResult.OK)await LoadAsync();}
}
