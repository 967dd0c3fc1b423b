/*
 * Replaces the stock button rendering with a rounded fill, an optional border and single-line
 * text, using dimmed fixed colours while disabled.
 */
using System.Drawing.Drawing2D;

namespace IntegratedManagement.Client;

internal sealed class ReferenceButton : Button
{
    /// <summary>
    /// UserPaint with AllPaintingInWmPaint makes OnPaint draw everything, and double buffering
    /// keeps the repaint from flickering.
    /// </summary>
    public ReferenceButton()=>SetStyle(ControlStyles.UserPaint|ControlStyles.AllPaintingInWmPaint|ControlStyles.OptimizedDoubleBuffer,true);
    protected override void OnPaint(PaintEventArgs e)
    {
        var graphics=e.Graphics;graphics.SmoothingMode=SmoothingMode.AntiAlias;
        // Walks past ancestors with a translucent background, since clearing with a partly
        // transparent colour would not match what shows around the corners; with no opaque
        // ancestor it falls back to white.
        Control? parent=Parent;while(parent!=null&&parent.BackColor.A<255)parent=parent.Parent;
        graphics.Clear(parent?.BackColor??Color.White);
        // One pixel is taken off the width and height so the border stroke stays inside the client
        // area.
        var rect=new Rectangle(0,0,Width-1,Height-1);using var path=CustomerRoundedPanel.RoundedPath(rect,7);
        using var brush=new SolidBrush(Enabled?BackColor:Color.FromArgb(245,247,250));
        graphics.FillPath(brush,path);
        if(FlatAppearance.BorderSize>0)using(var pen=new Pen(FlatAppearance.BorderColor))graphics.DrawPath(pen,path);
        // The left-aligned and right-aligned TextAlign values map to left and right, and
        // everything else is centred horizontally.
        TextRenderer.DrawText(graphics,Text,Font,rect,Enabled?ForeColor:Color.FromArgb(173,180,192),(TextAlign is ContentAlignment.TopLeft or ContentAlignment.BottomLeft or ContentAlignment.MiddleLeft?TextFormatFlags.Left:TextAlign is ContentAlignment.TopRight or ContentAlignment.BottomRight or ContentAlignment.MiddleRight?TextFormatFlags.Right:TextFormatFlags.HorizontalCenter)|TextFormatFlags.VerticalCenter|TextFormatFlags.SingleLine);
    }
}
