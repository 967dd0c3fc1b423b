/*
 * A settings page that loads one settings group from ClientApi, shows an input per setting field,
 * and sends back only the values that changed. The constructor picks the group and layout from
 * `software`: either one scrolling column of sections, or a tab per API section plus a separate
 * default-model section. Section registers every input in _controls by field key. ReloadAsync
 * fills _loaded and the inputs, then the stat labels, and SaveAsync builds a request from the
 * inputs, saves, reloads and may raise BrandingSaved. _ready is true only after a successful load
 * and not while a load or save is running, so SaveAsync acts only on a fully populated form.
 */
using SystemWorkspace;

namespace IntegratedManagement.Client;

internal sealed class SystemConfigPage:UserControl
{
    public event Action<string,string>? BrandingSaved;
    /// <summary>
    /// Four options. The first is the fallback whenever the stored value matches no key, and only
    /// the first three are counted by RefreshStats.
    /// </summary>
    static readonly ModelOption[] Models={new(baa.dvb.cA(),baa.dvb.Cz()),new(baa.dvb.cB(),baa.dvb.ca()),new(baa.dvb.cC(),baa.dvb.cb()),new(baa.dvb.aKp(),baa.dvb.cc())};
    /// <summary>
    /// Filled once by Section. Dictionary.Add throws if one field key appears in two sections, so
    /// keys must be unique across the whole page.
    /// </summary>
    readonly Dictionary<string,(SettingField Field,Control Input)> _controls=new(StringComparer.Ordinal);
    readonly System.Windows.Forms.Button _save;
    readonly string _group;
    readonly Label[] _stats=[new(),new(),new(),new()];
    readonly Panel _host=new();
    readonly ClientApi _api;
    /// <summary>
    /// Snapshot from the last successful load, used by SaveAsync for change detection and by
    /// RefreshStats.
    /// </summary>
    readonly Dictionary<string,SettingValue> _loaded=new(StringComparer.Ordinal);
    bool _ready;
    public SystemConfigPage(ClientApi api,bool software)
    {
        _api=api;_group=software?baa.dvb.Cv():baa.dvb.CV();
        _save=RolePermissionUi.Apply(SystemWorkspaceUi.Command(software?baa.dvb.aKE():baa.dvb.aKd(),SaveAsync,true,122),api.CanManage(software?baa.dvb.aKe():baa.dvb.HH()));
        Button reloadButton=SystemWorkspaceUi.Command(baa.dvb.aKF(),ReloadAsync,false,105);
        var hero=SystemWorkspaceUi.Hero(software?baa.dvb.aKG():baa.dvb.aKf(),software?baa.dvb.aKH():baa.dvb.aKg(),software?baa.dvb.aKI():baa.dvb.aKh(),[reloadButton,_save]);
        var stats=software
            ?SystemWorkspaceUi.Stats((baa.dvb.cv(),baa.dvb.aKm(),_stats[0]),(baa.dvb.cw(),baa.dvb.aKN(),_stats[1]),(baa.dvb.cx(),baa.dvb.aKn(),_stats[2]))
            :SystemWorkspaceUi.Stats((baa.dvb.aKi(),baa.dvb.aKJ(),_stats[0]),(baa.dvb.aKj(),baa.dvb.aKK(),_stats[1]),(baa.dvb.aKk(),baa.dvb.aKL(),_stats[2]),(baa.dvb.aKl(),baa.dvb.aKM(),_stats[3]));
        if(software)
        {
            var scrollable=new Panel{Dock=DockStyle.Fill,AutoScroll=true};
            // Sections are added in reverse because Dock=Top docks the last added control first,
            // which puts it at the top. Reversing keeps the sections in their declared order.
            foreach(var section in WorkspaceSettingFields.Software.Reverse())scrollable.Controls.Add(Section(section,true));
            _host.Controls.Add(scrollable);
        }
        else
        {
            var pages=new TabControl{Dock=DockStyle.Fill,Padding=new(14,8)};
            foreach(var section in WorkspaceSettingFields.Api)
            {
                var page=new TabPage(section.Title){BackColor=Color.White,AutoScroll=true,Padding=new(9)};
                page.Controls.Add(Section(section,false));
                pages.TabPages.Add(page);
            }
            var exclusive=Section(new(baa.dvb.aKj(),[WorkspaceSettingFields.DefaultModel]),false);
            // For the same docking reason, the exclusive section is added after the Fill tab
            // control so that it docks at the top. The tabs then fill the remaining space.
            _host.Controls.Add(pages);
            _host.Controls.Add(exclusive);
        }
        var body=SystemWorkspaceUi.Section(software?baa.dvb.aKH():baa.dvb.aKO(),_host);
        SystemWorkspaceUi.Mount(this,body,hero,stats);
        Load+=async(_,_)=>await ReloadAsync();
    }
    Control Section(SettingSection section,bool inline)
    {
        var grid=new TableLayoutPanel
        {
            Dock=DockStyle.Top,AutoSize=true,AutoSizeMode=AutoSizeMode.GrowAndShrink,ColumnCount=2,Padding=new(10,8,24,8),BackColor=Color.White
        };
        grid.ColumnStyles.Add(new(SizeType.Absolute,151));grid.ColumnStyles.Add(new(SizeType.Percent,100));
        if(inline)
        {
            var title=ReferenceUi.Text(section.Title,13,bold:true);title.Margin=new(0,7,0,11);
            // RowCount++ yields the current count as the new row index before growing the grid.
            grid.Controls.Add(title,0,grid.RowCount++);grid.SetColumnSpan(title,2);
        }
        foreach(var field in section.Fields)
        {
            Control input;
            if(field.Toggle)input=new CheckBox{Text=baa.dvb.Da(),Height=31};
            else if(field.Key==WorkspaceSettingFields.DefaultModel.Key)
            {
                var combo=new ComboBox{DropDownStyle=ComboBoxStyle.DropDownList,FlatStyle=FlatStyle.Flat};
                // Index 0 keeps the combo from being empty before the first load.
                combo.Items.AddRange(Models);combo.SelectedIndex=0;input=combo;
            }
            else
            {
                var text=new TextBox
                {
                    AutoSize=false,Height=field.Multiline?81:30,Multiline=field.Multiline,
                    ScrollBars=field.Multiline?ScrollBars.Vertical:ScrollBars.None,ReadOnly=field.ReadOnly,
                    BorderStyle=BorderStyle.None,UseSystemPasswordChar=field.Secret,
                    MaxLength=field.Multiline?3000:1500,ForeColor=Color.FromArgb(75,85,99)
                };
                input=text;
            }
            input.AccessibleName=field.Label;
            int row=grid.RowCount++;
            var label=ReferenceUi.Text(field.Label,9,bold:false);label.Margin=new(0,8,0,8);
            var inputFrame=new Panel
            {
                Dock=DockStyle.Top,Height=field.Multiline?87:34,Margin=new(0,0,0,9),Padding=new(8,5,8,4)
            };
            input.Dock=DockStyle.Fill;
            // Text boxes have no border of their own, so the frame paints one. Check boxes get no
            // frame.
            if(!field.Toggle)inputFrame.Paint+=(_,e)=>
            {
                using var pen=new Pen(Color.FromArgb(216,223,234));
                e.Graphics.DrawRectangle(pen,0,0,inputFrame.Width-1,inputFrame.Height-1);
            };
            inputFrame.Controls.Add(input);
            grid.Controls.Add(label,0,row);grid.Controls.Add(inputFrame,1,row);
            _controls.Add(field.Key,(field,input));
        }
        return grid;
    }
    async Task ReloadAsync()
    {
        // Inputs and saving stay disabled until the load finishes. On failure they stay disabled
        // until a later reload succeeds.
        _ready=_save.Enabled=_host.Enabled=false;
        try
        {
            var values=await _api.GetWorkspaceSettingsAsync(_group);
            // The page may be closed while the request is awaited.
            if(IsDisposed)return;
            _loaded.Clear();foreach(var item in values)_loaded[item.Key]=item;
            foreach(var pair in _controls)
            {
                // item is null for keys the server did not return.
                _loaded.TryGetValue(pair.Key,out var item);
                switch(pair.Value.Input)
                {
                    case TextBox text:
                    {
                        // A secret's stored value is shown as returned. When it is configured, the
                        // placeholder text differs from the unconfigured case.
                        text.Text=item?.Value??baa.dvb.fH();
                        text.PlaceholderText=pair.Value.Field.Secret&&item?.Configured==true?baa.dvb.BCS():baa.dvb.fH();
                        break;
                    }
                    // A missing value is checked only for the key cZ. Otherwise the box is checked
                    // when the value equals either of the two accepted strings.
                    case CheckBox check:check.Checked=item is null?pair.Key==baa.dvb.cZ():item.Value==baa.dvb.wD()||item.Value==baa.dvb.aHR();break;
                    case ComboBox combo:combo.SelectedItem=Models.FirstOrDefault(option=>option.Key==item?.Value)??Models[0];break;
                }
            }
            RefreshStats();_ready=_save.Enabled=_host.Enabled=true;
        }
        catch(Exception exception)
        {
            if(!IsDisposed)MainForm.Message(baa.dvb.BCs(),exception.Message);
        }
    }
    void RefreshStats()
    {
        if(_group==baa.dvb.Cv())
        {
            foreach(var (key,index) in new[]{(baa.dvb.cV(),0),(baa.dvb.cW(),1),(baa.dvb.cX(),2)})
                _stats[index].Text=_loaded.TryGetValue(key,out var value)&&!string.IsNullOrWhiteSpace(value.Value)?value.Value:baa.dvb.Hi();
            return;
        }
        // Counts models among the first three whose key, joined with every one of the three
        // suffixes, is configured, then adds one if cD is configured. Example: two complete models
        // and cD configured gives 3.
        _stats[0].Text=(Models.Take(3).Count(model=>new[]{baa.dvb.Cw(),baa.dvb.Cx(),baa.dvb.Cy()}.All(suffix=>Exists(model.Key+suffix)))
            +(Exists(baa.dvb.cD())?1:0)).ToString();
        // Shows the combo's Text, which is the selected option's Label via ModelOption.ToString.
        _stats[1].Text=_controls[WorkspaceSettingFields.DefaultModel.Key].Input.Text;
        _stats[2].Text=Exists(baa.dvb.cE())?baa.dvb.aKP():baa.dvb.aKo();
        // Counts the configured fields of the last API section.
        _stats[3].Text=WorkspaceSettingFields.Api[^1].Fields.Count(field=>Exists(field.Key)).ToString();
    }
    async Task SaveAsync()
    {
        // Blocks a second save while one is running or before any load has succeeded.
        if(!_ready)return;
        _ready=false;_save.Enabled=false;
        try
        {
            var request=new Dictionary<string,string>(StringComparer.Ordinal);
            foreach(var (key,(field,input)) in _controls)
            {
                if(field.ReadOnly)continue;
                var value=input switch
                {
                    CheckBox check=>check.Checked?baa.dvb.wD():baa.dvb.ub(),
                    ComboBox combo=>(combo.SelectedItem as ModelOption)?.Key??baa.dvb.cA(),
                    _=>input.Text.Trim()
                };
                // Secrets are sent whenever they are non-empty, because their stored value is not
                // compared. Other fields are sent only when they differ from the loaded value.
                // Example: loaded "a" and typed " a " trims to "a", so nothing is sent.
                if(field.Secret?value.Length>0:value!=(_loaded.GetValueOrDefault(key)?.Value??baa.dvb.fH()))request[key]=value;
            }
            // With no changes the save call is skipped, but the page still reloads.
            if(request.Count>0)await _api.SaveWorkspaceSettingsAsync(_group,request);
            await ReloadAsync();
            // Raised only for the Cv group and only if the reload succeeded, so the values passed
            // come from fresh data.
            if(_group==baa.dvb.Cv()&&_ready)BrandingSaved?.Invoke(_loaded.GetValueOrDefault(baa.dvb.cV())?.Value??baa.dvb.fH(),_loaded.GetValueOrDefault(baa.dvb.cW())?.Value??baa.dvb.fH());
        }
        catch(Exception exception)
        {
            // ReloadAsync handles its own errors, so this catches a failed save. Saving is enabled
            // again so the user can retry.
            if(!IsDisposed){MainForm.Message(baa.dvb.BCT(),exception.Message);_save.Enabled=_ready=true;}
        }
    }
    /// <summary>
    /// ToString returns Label, so the combo displays the label while SaveAsync sends Key.
    /// </summary>
    sealed record ModelOption(string Key,string Label){public override string ToString()=>Label;}
    /// <summary>
    /// Checks the server's Configured flag, not whether a value is present.
    /// </summary>
    bool Exists(string key) => _loaded.GetValueOrDefault(key)?.Configured == true;
}
