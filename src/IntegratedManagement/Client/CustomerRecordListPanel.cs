/*
 * Builds WinForms pieces for a customer screen: a list panel that adds search, a record count and
 * paging to a supplied DataGridView, a rounded card panel with an optional wave at the bottom, a
 * gradient card with a skyline, and a ring chart of customer status counts. In the list panel,
 * search edits, page-size changes, previous/next clicks and grid data binding all lead to one
 * local Refresh routine. Refresh filters the rows, clamps the page, updates the labels and
 * buttons, and then shows only the current page slice by setting row visibility. Both card panels
 * take their rounded outline from CustomerRoundedPanel.RoundedPath, which is used for the border
 * and for the control Region. The summary control draws an empty grey ring and a zero until
 * SetStatistics supplies counts.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace IntegratedManagement.Client;

internal sealed class CustomerRecordListPanel:UserControl
{
private readonly DataGridView _grid;
private readonly TextBox _search=new();
private readonly Label _count=new();
private readonly Label _pageInfo=new();
private readonly ComboBox _pageSize=new();
private readonly Button _previous=new();
private readonly Button _next=new();
/// <summary>
/// One-based page number. Clicks can push it out of range, and Refresh clamps it back into
/// 1..pages.
/// </summary>
private int _page=1;
public CustomerRecordListPanel(string title,DataGridView grid,string searchHint)
{
_grid=grid;Dock=DockStyle.Fill;BackColor=Color.FromArgb(242,246,252);Padding=new Padding(0);
var outer=new Panel{Dock=DockStyle.Fill,BackColor=Color.White,Padding=new Padding(22,16,22,14)};
var card=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=3,BackColor=Color.White,Margin=new Padding(0)};
card.RowStyles.Add(new RowStyle(SizeType.Absolute,66));
card.RowStyles.Add(new RowStyle(SizeType.Percent,100));
card.RowStyles.Add(new RowStyle(SizeType.Absolute,66));

var total=new Label{Text=UiText.TotalRecords,AutoSize=true,Location=new Point(0,24),Font=new Font(AppTheme.FontFamily,9.5F),ForeColor=Color.FromArgb(50,75,116)};
var toolbar=new Panel{Dock=DockStyle.Fill,BackColor=Color.White};
var accentBar=new Panel{BackColor=Color.FromArgb(37,99,235),Bounds=new Rectangle(0,17,5,27)};
var heading=new Label{Text=title,AutoSize=true,Location=new Point(16,16),Font=new Font(AppTheme.FontFamily,14F,FontStyle.Bold),ForeColor=Color.FromArgb(24,49,86)};
_count.Text=UiText.TotalRecords;_count.AutoSize=true;_count.Location=new Point(heading.PreferredWidth+28,20);_count.Font=new Font(AppTheme.FontFamily,9.5F,FontStyle.Bold);_count.ForeColor=Color.FromArgb(46,91,153);_count.BackColor=Color.FromArgb(237,245,255);_count.Padding=new Padding(8,5,8,5);
_search.PlaceholderText=searchHint;_search.Font=new Font(AppTheme.FontFamily,9.5F);_search.ForeColor=Color.FromArgb(71,85,105);_search.BackColor=Color.White;_search.BorderStyle=BorderStyle.FixedSingle;
_search.Anchor=AnchorStyles.Top|AnchorStyles.Right;_search.SetBounds(0,13,360,38);
// A new filter changes the row count, so the view returns to the first page before it is rebuilt.
_search.TextChanged+=(_,_)=>{_page=1;Refresh();};
toolbar.Resize+=(_,_)=>
{
// Keep the whole search box inside the visible right edge.  Long page
// titles otherwise push the search input out of view on narrower windows.
_search.Left=Math.Max(heading.Right+_count.Width+34,toolbar.ClientSize.Width-_search.Width);
// The box width is a third of the toolbar, kept between 260 and 440, and it is then pinned to the
// right edge; for example, a 900 px toolbar gives a width of 300 and a Left of 600.
_search.Width=Math.Min(440,Math.Max(260,toolbar.ClientSize.Width/3));
_search.Left=toolbar.ClientSize.Width-_search.Width;
};
toolbar.Controls.AddRange(new Control[]{accentBar,heading,_count,_search});

// Rebinding the grid replaces its rows, so the filter and paging are applied again once binding
// finishes.
var gridFrame=new Panel{Dock=DockStyle.Fill,BackColor=Color.White,Padding=new Padding(0,0,0,1)};_grid.Dock=DockStyle.Fill;_grid.DataBindingComplete+=(_,_)=>Refresh();gridFrame.Controls.Add(_grid);

var footer=new Panel{Dock=DockStyle.Fill,BackColor=Color.White};
var line=new Panel{Dock=DockStyle.Top,Height=1,BackColor=Color.FromArgb(230,237,248)};
var totalFooter=new Label{Text=UiText.TotalRecords,AutoSize=true,Location=new Point(68,24),Font=total.Font,ForeColor=total.ForeColor};
// The items are boxed ints, which lets Refresh read the page size with an int pattern match; if
// that match fails, the size falls back to 10.
_pageSize.DropDownStyle=ComboBoxStyle.DropDownList;_pageSize.Items.AddRange(new object[]{10,20,50});_pageSize.SelectedItem=10;_pageSize.SetBounds(132,17,68,32);_pageSize.Font=new Font(AppTheme.FontFamily,9.5F);_pageSize.SelectedIndexChanged+=(_,_)=>{_page=1;Refresh();};
_previous.Text=UiText.Previous;_previous.SetBounds(0,16,42,36);_previous.Anchor=AnchorStyles.Top|AnchorStyles.Right;_next.Text=UiText.Next;_next.SetBounds(0,16,42,36);_next.Anchor=AnchorStyles.Top|AnchorStyles.Right;
static void Navigation(Button button){button.FlatStyle=FlatStyle.Flat;button.FlatAppearance.BorderSize=0;button.BackColor=Color.FromArgb(237,245,255);button.ForeColor=Color.FromArgb(56,91,145);button.Font=new Font(AppTheme.FontFamily,16F,FontStyle.Bold);button.Cursor=Cursors.Hand;}
Navigation(_previous);Navigation(_next);
// The buttons are disabled at the first and last pages, and Refresh clamps _page anyway.
_previous.Click+=(_,_)=>{_page--;Refresh();};_next.Click+=(_,_)=>{_page++;Refresh();};
_pageInfo.AutoSize=false;_pageInfo.TextAlign=ContentAlignment.MiddleCenter;_pageInfo.Size=new Size(44,36);_pageInfo.Anchor=AnchorStyles.Top|AnchorStyles.Right;_pageInfo.BackColor=Color.FromArgb(37,99,235);_pageInfo.ForeColor=Color.White;_pageInfo.Font=new Font(AppTheme.FontFamily,9.5F,FontStyle.Bold);
// Lays the pager out from the right edge with 10 px gaps; at a width of 800 this puts Next at 758,
// the page label at 704 and Previous at 652.
footer.Resize+=(_,_)=>{
_next.Left=footer.ClientSize.Width-_next.Width;
_pageInfo.Left=_next.Left-_pageInfo.Width-10;
_previous.Left=_pageInfo.Left-_previous.Width-10;
};
footer.Controls.AddRange(new Control[]{line,total,totalFooter,_pageSize,_previous,_pageInfo,_next});

card.Controls.Add(toolbar,0,0);
card.Controls.Add(gridFrame,0,1);
card.Controls.Add(footer,0,2);
outer.Controls.Add(card);
Controls.Add(outer);

// This local function hides Control.Refresh inside the constructor, so every handler above calls
// this routine and not the base repaint.
void Refresh()
{
if(IsDisposed)return;
string query=_search.Text.Trim();
// A row matches when any cell's formatted text contains the trimmed query, ignoring case under the
// current culture. An empty query keeps every row.
var rows=_grid.Rows.Cast<DataGridViewRow>().Where(row=>string.IsNullOrEmpty(query)||row.Cells.Cast<DataGridViewCell>().Any(cell=>Convert.ToString(cell.FormattedValue)?.Contains(query,StringComparison.CurrentCultureIgnoreCase)==true)).ToList();
int size=_pageSize.SelectedItem is int selected?selected:10;
// Gives at least one page even with no matches; for example, 23 rows at size 10 give 3 pages.
int pages=Math.Max(1,(int)Math.Ceiling(rows.Count/(double)size));
_page=Math.Clamp(_page,1,pages);
_count.Text=$"{UiText.SearchResults} {rows.Count:#,0} 条{UiText.TotalRecords}";
total.Text=$"{UiText.SearchResults} {rows.Count:#,0} 条{UiText.TotalRecords}";
_pageInfo.Text=_page.ToString();
_previous.Enabled=_page>1;_next.Enabled=_page<pages;
_previous.BackColor=_previous.Enabled?Color.FromArgb(237,245,255):Color.FromArgb(247,249,252);
_next.BackColor=_next.Enabled?Color.FromArgb(237,245,255):Color.FromArgb(247,249,252);
// Clearing the current cell keeps it from remaining on a row of a hidden page.
try { _grid.CurrentCell=null; } catch { }
// Page 3 at size 10 skips 20 matches, so matches 20 through 29 stay visible.
int skip=(_page-1)*size;
// The set gives constant-time lookups for the hiding pass over all grid rows.
var matched=new HashSet<DataGridViewRow>(rows);
// Rows that do not match are hidden. The new-entry row is left untouched.
foreach(DataGridViewRow other in _grid.Rows)if(!other.IsNewRow&&!matched.Contains(other))other.Visible=false;
// Matched rows outside the page slice are hidden as well, and every matched row gets a fixed
// height of 64.
for(int i=0;i<rows.Count;i++){rows[i].Visible=i>=skip&&i<skip+size;rows[i].Height=64;}
}
}
}

/// <summary>
/// A white panel with a rounded 1 px border. It is clipped to the same rounded shape on resize and
/// can fill a pale wave along its bottom.
/// </summary>
internal class CustomerDetailCardPanel:Panel
{
public int CornerRadius{get;set;}=16;
public Color BorderColor{get;set;}=Color.FromArgb(225,236,250);
public bool WaveBottom{get;set;}
/// <summary>
/// User painting with double buffering; ResizeRedraw repaints the whole outline after each size
/// change.
/// </summary>
public CustomerDetailCardPanel(){BackColor=Color.White;SetStyle(ControlStyles.AllPaintingInWmPaint|ControlStyles.OptimizedDoubleBuffer|ControlStyles.ResizeRedraw|ControlStyles.UserPaint,true);}
protected override void OnPaint(PaintEventArgs e)
{
base.OnPaint(e);
e.Graphics.SmoothingMode=SmoothingMode.AntiAlias;
// The wave is drawn only when enabled and the panel is taller than 60 px.
if(WaveBottom&&Height>60)
{
// Keep the decoration clipped by the rounded card corners.  Using the
// inner pale blue tone avoids breaking the surrounding white/paper theme.
int top=Height-38;
using var fill=new SolidBrush(Color.FromArgb(235,244,255));
using var wave=new GraphicsPath();
wave.StartFigure();
wave.AddBezier(0,top,Width*.18F,top-24,Width*.25F,Height+8,Width*.50F,Height-17);
wave.AddBezier(Width*.50F,Height-17,Width*.72F,Height-5,Width*.82F,top-18,Width,top-8);
wave.AddLine(Width,top-8,Width,Height);
wave.AddLine(Width,Height,0,Height);
wave.CloseFigure();
e.Graphics.FillPath(fill,wave);
}
// The rectangle is one pixel smaller so that the 1 px pen stays inside the client area, and
// Math.Max keeps a zero-sized panel from giving negative bounds.
using var pen=new Pen(BorderColor,1F);using var path=CustomerRoundedPanel.RoundedPath(new Rectangle(0,0,Math.Max(0,Width-1),Math.Max(0,Height-1)),CornerRadius);e.Graphics.DrawPath(pen,path);
}
protected override void OnResize(EventArgs eventargs)
{
base.OnResize(eventargs);
// Panels narrower or shorter than 2 px keep their current Region.
if(Width<2||Height<2)return;
using var path=CustomerRoundedPanel.RoundedPath(new Rectangle(0,0,Width,Height),CornerRadius);
// The Region clips both painting and mouse hit-testing to the rounded shape.
Region=new Region(path);
}
}

internal sealed class CustomerDetailGradientPanel:CustomerDetailCardPanel
{
public CustomerDetailGradientPanel()
{
        BackColor = Color.FromArgb(230, 242, 255);
BorderColor=Color.FromArgb(212,230,253);
}
/// <summary>
/// base.OnPaint is not called here, so no wave is drawn. The inherited OnResize still applies the
/// rounded Region.
/// </summary>
protected override void OnPaint(PaintEventArgs e)
{
e.Graphics.SmoothingMode=SmoothingMode.AntiAlias;
// An angle of 0 makes the gradient run from left to right, from the paler blue to the deeper blue.
using(var wash=new LinearGradientBrush(ClientRectangle,Color.FromArgb(237,247,255),Color.FromArgb(191,222,255),0F))e.Graphics.FillRectangle(wash,ClientRectangle);
// A semi-transparent white ellipse, taller than the panel and offset upward, lightens the middle
// of the card.
using(var highlight=new SolidBrush(Color.FromArgb(105,255,255,255)))e.Graphics.FillEllipse(highlight,Width*.32F,-Height*.75F,Width*.45F,Height*2.1F);
DrawSkyline(e.Graphics);
using var pen=new Pen(BorderColor,1F);using var path=CustomerRoundedPanel.RoundedPath(new Rectangle(0,0,Math.Max(0,Width-1),Math.Max(0,Height-1)),CornerRadius);e.Graphics.DrawPath(pen,path);
}
// Abstract cityscape details.  The buildings stay behind the form content
// and retain a neutral light-blue palette.
private void DrawSkyline(Graphics graphics)
{
using var building=new SolidBrush(Color.FromArgb(65,89,158,225));
// Buildings start at 63 % of the width but never left of x 650, with their bases 10 px above the
// bottom edge.
float left=Math.Max(Width*.63F,650F);int bottom=Height-10;
var skyline=new(int Width,int Height)[] {(24,40),(35,72),(22,54),(46,97),(30,65),(26,43),(40,82),(23,52)};
foreach(var item in skyline)
{
// Placement stops before a building would reach within 170 px of the right edge; at a width of
// 1000 the limit is 830, and five buildings fit, since the sixth would span 832 to 858.
if(left+item.Width>=Width-170)break;
graphics.FillRectangle(building,left,bottom-item.Height,item.Width,item.Height);
using var windows=new SolidBrush(Color.FromArgb(70,255,255,255));
// Each building gets rows of windows by height/15 and columns by width/12; the 24x40 building gets
// 2 by 2.
for(int row=0;row<item.Height/15;row++)for(int col=0;col<item.Width/12;col++)graphics.FillRectangle(windows,left+5+col*11,bottom-item.Height+8+row*14,4,6);
left+=item.Width+5;
}
}
}

internal sealed class CustomerStatusSummaryControl:Control
{
private long _total;
/// <summary>
/// Stays empty until SetStatistics runs, and OnPaint then draws the empty ring.
/// </summary>
private (string Label,long Count,Color Color)[] _items=Array.Empty<(string,long,Color)>();
public CustomerStatusSummaryControl(){SetStyle(ControlStyles.AllPaintingInWmPaint|ControlStyles.OptimizedDoubleBuffer|ControlStyles.ResizeRedraw|ControlStyles.UserPaint,true);BackColor=Color.White;ForeColor=Color.FromArgb(71,85,105);Font=new Font(AppTheme.FontFamily,8.5F);}
public void SetStatistics(CustomerStatisticsResult statistics)
{
// Null statistics give zeros, and negative counts are clamped to zero. With a total of 100 and
// counts of 50, 20 and 10, the remaining "other" slice is 20.
_total=statistics?.TotalCustomers??0;long active=Math.Max(0,statistics?.ActiveCustomers??0),inactive=Math.Max(0,statistics?.InactiveCustomers??0),deal=Math.Max(0,statistics?.DealCustomers??0);
// "other" keeps the percentage total reconciled with the overall customer count.
long other=Math.Max(0,_total-active-inactive-deal);_items=new[]{(UiText.ActiveCustomers,active,Color.FromArgb(59,130,246)),(UiText.InactiveCustomers,inactive,Color.FromArgb(217,165,130)),(UiText.NewDealCustomers,deal,Color.FromArgb(124,199,190)),(UiText.OtherCustomers,other,Color.FromArgb(207,213,222))};Invalidate();
}
protected override void OnPaint(PaintEventArgs e)
{
base.OnPaint(e);var graphics=e.Graphics;graphics.SmoothingMode=SmoothingMode.AntiAlias;
// The ring diameter is Height minus 18, held between 62 and 76 and centered vertically. The arc
// box is inset by 4.5, half the pen width, so that the 9 px stroke stays inside the ring.
int size=Math.Min(76,Math.Max(62,Height-18));var ring=new Rectangle(3,Math.Max(2,(Height-size)/2),size,size);var box=RectangleF.Inflate(ring,-4.5F,-4.5F);
// The arcs are scaled to the sum of the slices. This can differ from _total when the status counts
// exceed it, because "other" is never negative.
long total=_items.Sum(item=>item.Count);
// Arcs start at the top and run clockwise; counts of 50/20/10/20 give sweeps of 180, 72, 36 and 72
// degrees.
if(total>0){float start=-90F;foreach(var item in _items){if(item.Count<=0)continue;float sweep=360F*item.Count/total;using var pen=new Pen(item.Color,9F);graphics.DrawArc(pen,box,start,sweep);start+=sweep;}}
else{using var pen=new Pen(Color.FromArgb(231,237,247),9F);graphics.DrawArc(pen,box,-90F,359F);}
// The center shows the reported total, not the sum of the slices.
var number=new Rectangle(ring.Left+8,ring.Top+size/3,size-16,size/3);TextRenderer.DrawText(graphics,_total.ToString(UiText.InvariantIntegerFormat),Font,number,Color.FromArgb(36,52,78),TextFormatFlags.HorizontalCenter|TextFormatFlags.VerticalCenter|TextFormatFlags.EndEllipsis|TextFormatFlags.NoPadding);
int legendLeft=ring.Right+10;
// Legend rows sit 30 px apart, starting at y 8, to the right of the ring.
for(int index=0;index<_items.Length;index++) Legend(graphics,legendLeft,8+index*30,_items[index].Color,_items[index].Label,_items[index].Count);
}
private void Legend(Graphics graphics,int left,int top,Color color,string label,long count)
{
using var brush=new SolidBrush(color);graphics.FillEllipse(brush,left,top+4,9,9);
TextRenderer.DrawText(graphics,label,Font,new Rectangle(left+14,top,40,18),Color.FromArgb(100,116,139),TextFormatFlags.Left|TextFormatFlags.EndEllipsis|TextFormatFlags.NoPadding);
// Percentages are taken of the reported total, and a zero total shows 0 for every row.
double percent=_total>0?100D*count/_total:0;
string countText=count.ToString(UiText.InvariantIntegerFormat),share=$"({UiText.Percent(percent)})";
// The count and share are right-aligned in a box at least 38 px wide, with an ellipsis when the
// text overflows.
TextRenderer.DrawText(graphics,$"{countText} {share}",Font,new Rectangle(left+58,top,Math.Max(38,Width-left-60),18),Color.FromArgb(71,85,105),TextFormatFlags.Right|TextFormatFlags.EndEllipsis|TextFormatFlags.NoPadding);
}
}
