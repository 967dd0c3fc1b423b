/*
 * Shows the current month on a button, and clicking it opens a popup grid of twelve months with
 * year arrows. Browsing years only changes a local year inside the popup. Clicking a month sets
 * Value, which moves it to the 1st of that month, updates the button caption and raises
 * ValueChanged.
 */
namespace IntegratedManagement.Client;

internal sealed class ReferenceMonthPicker : UserControl
{
    public event EventHandler? ValueChanged;
    public DateTime Value
    {
        get=>_value;
        // Every assignment raises ValueChanged, even when the month has not changed.
        set
        {
            _value=new DateTime(value.Year,value.Month,1);
            _button.Text=_value.ToString("yyyy年M月");
            ValueChanged?.Invoke(this,EventArgs.Empty);
        }
    }
    private readonly Button _button=ReferenceUi.Button("",false,130);
    private DateTime _value=DateTime.Today;
    public ReferenceMonthPicker()
    {
        // Assigning Value here sets the initial caption, and no handler is attached yet.
        Height=34;Width=130;_button.Dock=DockStyle.Fill;Controls.Add(_button);Value=DateTime.Today;
        _button.Click+=(_,_)=>Open();
    }
    private void Open()
    {
        var popup=new ToolStripDropDown{Padding=Padding.Empty,AutoClose=true};
        var panel=new Panel{Size=new Size(284,250),BackColor=Color.White};
        // year is captured by the closures below, so the arrows change it without touching Value.
        int year=Value.Year;var label=ReferenceUi.Text($"{year}年",11,true);label.AutoSize=false;label.TextAlign=ContentAlignment.MiddleCenter;label.SetBounds(66,12,150,30);
        var previous=ReferenceUi.Button("◀",false,38);previous.Location=new Point(12,10);
        var next=ReferenceUi.Button("▶",false,38);next.Location=new Point(234,10);
        panel.Controls.AddRange(new Control[]{label,previous,next});
        var months=new List<Button>();
        for(int m=1;m<=12;m++)
        {
            // The grid has three columns; for example, m=5 goes in column 1, row 1, at (104,102).
            int month=m;var item=ReferenceUi.Button($"{m}月",m==Value.Month,76);item.Location=new Point(16+((m-1)%3)*88,58+((m-1)/3)*44);
            // The loop variable is copied into month so each button captures its own month.
            item.Click+=(_,_)=>{Value=new DateTime(year,month,1);popup.Close();};months.Add(item);panel.Controls.Add(item);
        }
        // A month button is highlighted only when the year being shown is the selected year.
        void Refresh(){label.Text=$"{year}年";foreach(var (btn,idx) in months.Select((x,i)=>(x,i))){bool selected=year==Value.Year&&idx+1==Value.Month;btn.BackColor=selected?ReferenceUi.Blue:Color.White;btn.ForeColor=selected?Color.White:ReferenceUi.Muted;}}
        // Year browsing is clamped to the range 1900–2099.
        previous.Click+=(_,_)=>{year=Math.Max(1900,year-1);Refresh();};
        next.Click+=(_,_)=>{year=Math.Min(2099,year+1);Refresh();};
        var host=new ToolStripControlHost(panel){Margin=Padding.Empty,Padding=Padding.Empty,AutoSize=false,Size=panel.Size};
        popup.Items.Add(host);
        // Disposal is posted with BeginInvoke so the popup is not disposed inside its own Closed
        // handler.
        popup.Closed+=(_,_)=>{ if(!IsDisposed&&IsHandleCreated) BeginInvoke(popup.Dispose); };
        popup.Show(this,new Point(0,Height));
    }
}
