/*
 * A WinForms control that draws source fields in a left column and layout fields in a right column
 * as boxes on a pannable, zoomable canvas, and lets the user link a left box to a right box with a
 * curve. Links are made by dragging or clicking from an anchor dot to a box on the other side.
 * They are removed by right-clicking or double-clicking the curve, and boxes can be dragged to new
 * places. World coordinates become client pixels through _zoom and _pan (see Screen and Visual):
 * OnPaint applies the same transform to the Graphics, and every hit test converts the mouse point
 * with Screen first. SetNodes fills the columns and lays out the boxes; after that, the mouse
 * handlers change _links and raise Connected and Disconnected. The top 40 pixels belong to the
 * toolbar strip, which mouse handling ignores.
 */
using System.Drawing.Drawing2D;
using System.ComponentModel;
namespace IntegratedManagement.Client;
internal sealed class ReportMappingCanvas : Control
{
    private IReadOnlyList<ReportMappingNode> _left = [], _right = [];
    private readonly List<ReportMappingLink> _links = [];
    /// <summary>
    /// World-space box for each node, keyed by the bare node key; both dictionaries are rebuilt on
    /// every SetNodes call.
    /// </summary>
    private readonly Dictionary<string, Rectangle> _leftBounds = [], _rightBounds = [];
    /// <summary>
    /// Positions of boxes the user has moved, keyed with an "L:" or "R:" prefix so a key used on
    /// both sides stays apart; this survives SetNodes, so moved boxes keep their place after a
    /// reload.
    /// </summary>
    private readonly Dictionary<string, Point> _positions = [];
    /// <summary>
    /// _dragSource and _dragTarget hold a pending connection started from a left or right anchor;
    /// _movingNode is the box being dragged.
    /// </summary>
    private string? _dragSource, _dragTarget, _movingNode;
    private bool _movingLeft;
    /// <summary>
    /// When true, a target accepts one link and a new link replaces the old one on that target;
    /// when false, a source keeps one link instead.
    /// </summary>
    private bool _singleInput = true;
    private bool _panning;
    /// <summary>
    /// Set once SetZoom, ResetVisibleView or FitToView has placed the view, so the Visible and
    /// Resize handlers stop refitting after that.
    /// </summary>
    private bool _viewInitialized;
    private bool _dragMoved;
    /// <summary>
    /// Marks a left press that completed a pending connection, so the matching mouse-up does not
    /// try to connect again.
    /// </summary>
    private bool _connectedOnDown;
    /// <summary>
    /// _pan starts at y 44, just below the 40-pixel toolbar; _mouse is the pointer in world space,
    /// used for the dashed rubber band.
    /// </summary>
    private PointF _pan = new(0, 44), _mouse, _startPan, _grabOffset;
    private Point _startClient;
    private float _zoom = 1f;
    private readonly Label _percentage = new() { AutoSize = false, Width = 52, Height = 28, TextAlign = ContentAlignment.MiddleCenter };
    private readonly Panel _tools = new() { Dock = DockStyle.Top, Height = 40, BackColor = Color.FromArgb(242, 246, 253) };
    public event Action<ReportMappingLink>? Connected, Disconnected;
    public string LeftTitle { get; set; } = Client.SourceFields;
    public string RightTitle { get; set; } = Client.LayoutFields;
    public string EmptyMessage { get; set; } = Client.ThereAreNoDragAndDropFieldsToMap;
    /// <summary>
    /// ToArray hands out a copy, so callers cannot change the internal list.
    /// </summary>
    public IReadOnlyList<ReportMappingLink> Links => _links.ToArray();
    public float Zoom => _zoom;
    public ReportMappingCanvas()
    {
        DoubleBuffered = true;
        BackColor = Color.FromArgb(249, 251, 255);
        Dock = DockStyle.Fill;
        Font = ReferenceUi.Font(9f);
        TabStop = true;
        SetStyle(ControlStyles.Selectable, true);
        Button Tool(string text, int width, Action action)
        {
            var result = ReferenceUi.Button(text, false, width);
            result.Height = 28;
            result.Margin = new Padding(0, 0, 6, 0);
            result.Click += (_, _) => action();
            return result;
        }
        var group = new FlowLayoutPanel { Dock = DockStyle.Right, Width = 360, WrapContents = false, Padding = new Padding(0, 5, 0, 0) };
        // Each zoom button step multiplies or divides by 1.15 around the canvas centre, so 100%
        // goes to 115% and then about 132%.
        group.Controls.AddRange([Tool("-", 30, () => SetZoom(_zoom / 1.15f, Center())), _percentage, Tool("+", 30, () => SetZoom(_zoom * 1.15f, Center())), Tool(Client.Fit, 88, FitToView), Tool(Client.OneHundred, 66, () => SetZoom(1, Center()))]);
        _tools.Controls.Add(new Label { Text = Client.MousewheelZoomsDragEmptySpacePansClickOneColumnThenDragAnotherOrClickDoneTwice, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, ForeColor = ReferenceUi.Muted, Padding = new Padding(10, 0, 0, 0) });
        _tools.Controls.Add(group); Controls.Add(_tools);
        UpdatePercentage();
        // The first time the control is shown or resized with usable space and nodes loaded, the
        // view fits itself to the content.
        VisibleChanged += (_, _) => { if (Visible && !_viewInitialized && ClientSize.Width > 100 && _left.Count + _right.Count > 0) FitToView(); };
        Resize += (_, _) => { if (Visible && !_viewInitialized && _left.Count + _right.Count > 0 && ClientSize.Height > 100) FitToView(); };
    }
    /// <summary>
    /// Centre of the area below the toolbar; an 800x600 client gives (400, 320).
    /// </summary>
    private Point Center() => new(ClientSize.Width / 2, 40 + ((ClientSize.Height - 40) / 2));
    /// <summary>
    /// Converts client pixels to world units by subtracting the pan and dividing by the zoom; with
    /// pan (15,56) and zoom 0.5, client (115,156) becomes world (200,200). Visual does the reverse.
    /// </summary>
    internal PointF Screen(Point p) => new((p.X - _pan.X) / _zoom, (p.Y - _pan.Y) / _zoom);
    internal Point Visual(PointF p) => Point.Round(new PointF((p.X * _zoom) + _pan.X, (p.Y * _zoom) + _pan.Y));
    /// <summary>
    /// Keeps the world point under the anchor fixed: it reads that point before changing the zoom,
    /// then solves the pan so the anchor maps back to it. With anchor (400,320), pan (0,44) and
    /// zoom 1, the world point is (400,276); zooming to 2 gives pan (-400,-232).
    /// </summary>
    internal void SetZoom(float value, Point anchor)
    {
        var world = Screen(anchor);
        _zoom = Math.Clamp(value, .25f, 2.5f);
        _pan = new PointF(anchor.X - (world.X * _zoom), anchor.Y - (world.Y * _zoom));
        _viewInitialized = true;
        UpdatePercentage(); Invalidate();
    }
    private void UpdatePercentage() => _percentage.Text = $"{(_zoom * 100):0}%";
    /// <summary>
    /// The zoom follows the width and is clamped to 0.6–1: a 1050-pixel client gives 1, a 650-pixel
    /// client gives 0.6.
    /// </summary>
    private void ResetVisibleView()
    {
        _zoom = Math.Clamp((ClientSize.Width - 50f) / 1000f, .6f, 1f);
        _pan = new PointF(15, 56);
        _viewInitialized = true; UpdatePercentage(); Invalidate();
    }
    public void FitToView()
    {
        var boxes = _leftBounds.Values.Concat(_rightBounds.Values).ToArray();
        // With no boxes or a tiny client this returns early and leaves _viewInitialized false, so
        // the Visible and Resize handlers can try again later.
        if (boxes.Length == 0 || ClientSize.Width < 100 || ClientSize.Height < 100) return;
        var content = boxes.Aggregate(Rectangle.Union);
        // Inflate pads every side, adding 50 to the width and 96 to the height; default columns
        // spanning x 20–990 grow to a width of 1020.
        content.Inflate(25, 48);
        // Picks the smaller of the horizontal and vertical fit ratios so everything shows, capped
        // at 110%.
        _zoom = Math.Clamp(Math.Min((ClientSize.Width - 30f) / Math.Max(1, content.Width), (ClientSize.Height - 55f) / Math.Max(1, content.Height)), .25f, 1.1f);
        // Centres the padded content horizontally and within the area below the 40-pixel toolbar.
        _pan = new PointF((ClientSize.Width - content.Width * _zoom) / 2 - content.Left * _zoom, 40 + ((ClientSize.Height - 40 - content.Height * _zoom) / 2) - content.Top * _zoom);
        _viewInitialized = true; UpdatePercentage(); Invalidate();
    }
    public void SetNodes(IReadOnlyList<ReportMappingNode> left, IReadOnlyList<ReportMappingNode> right, IEnumerable<ReportMappingLink> links, bool singleInput = true)
    {
        // Keeps only links whose source is a left key and whose target is a right key, and drops
        // duplicates by the link type's equality; no Connected or Disconnected events are raised
        // here.
        _left = left; _right = right; _singleInput = singleInput; _links.Clear(); _links.AddRange(links.Where(l => left.Any(n => n.Key == l.Source) && right.Any(n => n.Key == l.Target)).Distinct());
        _leftBounds.Clear(); _rightBounds.Clear(); Layout(left, _leftBounds, true); Layout(right, _rightBounds, false); _dragSource = _dragTarget = null;
        // On the first load while visible, the view is set from the width rather than fitted.
        if (!_viewInitialized && Visible && ClientSize.Width > 100 && ClientSize.Height > 100) ResetVisibleView();
        Invalidate();
    }
    /// <summary>
    /// By default, boxes of 290x48 sit at x 20 (left) or x 700 (right), in rows 62 apart from y 58,
    /// so left index 2 lands at (20,182); a remembered position wins over the default.
    /// </summary>
    private void Layout(IReadOnlyList<ReportMappingNode> nodes, Dictionary<string, Rectangle> boxes, bool source)
    {
        for (var index = 0; index < nodes.Count; index++)
        {
            var key = (source ? "L:" : "R:") + nodes[index].Key;
            var point = _positions.GetValueOrDefault(key, new Point(source ? 20 : 700, 58 + (index * 62)));
            boxes[nodes[index].Key] = new Rectangle(point, new Size(290, 48));
        }
    }
    /// <summary>
    /// Midpoint of the right edge for an outgoing end, or of the left edge for an incoming end.
    /// </summary>
    private static PointF Anchor(Rectangle r, bool outgoing) => new(outgoing ? r.Right : r.Left, r.Top + r.Height / 2f);
    private static GraphicsPath Curve(PointF a, PointF b)
    {
        // The control points stick out horizontally by at least 90, or by half the horizontal gap,
        // which gives an S-curve; from x 310 to x 700 the offset is 195.
        var offset = Math.Max(90, Math.Abs(b.X - a.X) * .5f); var path = new GraphicsPath(); path.AddBezier(a, new PointF(a.X + offset, a.Y), new PointF(b.X - offset, b.Y), b); return path;
    }
    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var g = e.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias;
        using (var dot = new SolidBrush(Color.FromArgb(221, 230, 244)))
        {
            // The dot grid is drawn in client pixels before the transform, and its phase comes
            // from the pan modulo the scaled step, so it scrolls with the content.
            float step = 24f * _zoom; float x0 = _pan.X % step; for (var x = x0; x < ClientSize.Width; x += step)
            {
                float y0 = 40 + ((_pan.Y - 40) % step); for (var y = y0; y < ClientSize.Height; y += step) g.FillEllipse(dot, x, y, 1.5f, 1.5f);
            }
        }
        // Everything after this is clipped below the toolbar and drawn in world units.
        g.SetClip(new Rectangle(0, 40, ClientSize.Width, Math.Max(0, ClientSize.Height - 40)));
        g.TranslateTransform(_pan.X, _pan.Y); g.ScaleTransform(_zoom, _zoom);
        using var small = ReferenceUi.Font(10, true);
        using var ink = new SolidBrush(ReferenceUi.Ink);
        // Each column title sits 35 units above the topmost box in that column, or above the
        // default first row when the column is empty.
        var leftHeader = _leftBounds.Count == 0 ? 58 : _leftBounds.Values.Min(b => b.Top);
        var rightHeader = _rightBounds.Count == 0 ? 58 : _rightBounds.Values.Min(b => b.Top);
        g.DrawString(LeftTitle, small, ink, 20, leftHeader - 35);
        g.DrawString(RightTitle, small, ink, 700, rightHeader - 35);
        foreach (var link in _links)
        {
            if (!_leftBounds.TryGetValue(link.Source, out var left) || !_rightBounds.TryGetValue(link.Target, out var right)) continue;
            // A link is blue when both ends are enabled and orange otherwise.
            using var pen = new Pen((_left.First(n => n.Key == link.Source).Enabled && _right.First(n => n.Key == link.Target).Enabled) ? Color.FromArgb(72, 127, 236) : Color.FromArgb(224, 157, 68), 2.6f);
            using var path = Curve(Anchor(left, true), Anchor(right, false));
            g.DrawPath(pen, path);
        }
        foreach (var node in _left) Draw(g, node, _leftBounds[node.Key], true);
        foreach (var node in _right) Draw(g, node, _rightBounds[node.Key], false);
        // Dashed rubber band from the pending anchor to the pointer while a connection is open.
        if (_dragSource is not null && _leftBounds.TryGetValue(_dragSource, out var sourceBox))
        {
            using var pen = new Pen(ReferenceUi.Blue, 2.6f) { DashStyle = DashStyle.Dash };
            using var path = Curve(Anchor(sourceBox, true), _mouse);
            g.DrawPath(pen, path);
        }
        if (_dragTarget is not null && _rightBounds.TryGetValue(_dragTarget, out var targetBox))
        {
            using var pen = new Pen(ReferenceUi.Blue, 2.6f) { DashStyle = DashStyle.Dash };
            using var path = Curve(_mouse, Anchor(targetBox, false));
            g.DrawPath(pen, path);
        }
        if (_left.Count == 0 && _right.Count == 0) { using var muted = new SolidBrush(ReferenceUi.Muted); g.DrawString(EmptyMessage, Font, muted, 20, 80); }
    }
    private void Draw(Graphics g, ReportMappingNode node, Rectangle r, bool source)
    {
        // Disabled or read-only nodes are grey, connected nodes strong blue, the rest lighter
        // blue; the border takes that colour only when the node is connected.
        bool connected = _links.Any(l => source ? l.Source == node.Key : l.Target == node.Key); var color = node.Enabled && !node.ReadOnly ? (connected ? ReferenceUi.Blue : Color.FromArgb(105, 151, 225)) : Color.FromArgb(182, 184, 189);
        using var background = new SolidBrush(node.Enabled && !node.ReadOnly ? Color.White : Color.FromArgb(242, 243, 245)); using var pen = new Pen(connected ? color : Color.FromArgb(218, 227, 242));
        using var path = CustomerRoundedPanel.RoundedPath(r, 8); g.FillPath(background, path); g.DrawPath(pen, path);
        using var label = new SolidBrush(node.Enabled ? ReferenceUi.Ink : Color.Gray); using var muted = new SolidBrush(ReferenceUi.Muted); using var tiny = ReferenceUi.Font(8); using var ellipsis = new StringFormat { Trimming = StringTrimming.EllipsisCharacter, FormatFlags = StringFormatFlags.NoWrap };
        g.DrawString(node.Label, Font, label, new RectangleF(r.X + 12, r.Y + 6, r.Width - 24, 21), ellipsis);
        // A note, when present, replaces the type name on the second line.
        g.DrawString(node.Note ?? Type(node.Type), tiny, muted, new RectangleF(r.X + 12, r.Y + 28, r.Width - 24, 17), ellipsis);
        var a = Anchor(r, source); using var dot = new SolidBrush(color); g.FillEllipse(dot, a.X - 6, a.Y - 6, 12, 12);
    }
    /// <summary>
    /// Maps a type constant to its display name; any unknown type shows as Client.Text.
    /// </summary>
    private static string Type(string type) => type == Client.NetText ? Client.Net : type == Client.ExpressionText ? Client.Expression : type == Client.StoredFunctionText ? Client.StoredFunction : type == Client.NumberText ? Client.Number : Client.Text;
    /// <summary>
    /// Each 120-unit wheel notch scales the zoom by 1.12 around the pointer; a delta of -240
    /// divides it by about 1.254.
    /// </summary>
    protected override void OnMouseWheel(MouseEventArgs e) { SetZoom(_zoom * (float)Math.Pow(1.12, e.Delta / 120d), e.Location); base.OnMouseWheel(e); }
    protected override void OnMouseDown(MouseEventArgs e)
    {
        // Presses on the toolbar strip are ignored; focus is taken so Escape and F reach
        // OnKeyDown.
        base.OnMouseDown(e); if (e.Y < 40) return; Focus(); var p = Screen(e.Location);
        // A right-click deletes the link under the pointer, or else cancels any pending
        // connection.
        if (e.Button == MouseButtons.Right) { if (!Delete(p)) EndConnection(); return; }
        if (e.Button == MouseButtons.Middle) { StartPan(e.Location); return; }
        if (e.Button != MouseButtons.Left) return;
        _connectedOnDown = false;
        // If a connection is pending, this click tries to finish it; a miss drops it and the click
        // is handled as a fresh one.
        if (_dragSource is not null) { if (Connect(p)) { _connectedOnDown = true; return; } else EndConnection(); }
        if (_dragTarget is not null) { if (ConnectTarget(p)) { _connectedOnDown = true; return; } else EndConnection(); }
        foreach (var node in _left.Where(n => n.Enabled && !n.ReadOnly))
        {
            var a = Anchor(_leftBounds[node.Key], true);
            // The 15/_zoom tolerance keeps the anchor hit area at about 15 screen pixels at any
            // zoom; only enabled, writable nodes can start a link.
            if (Math.Abs(p.X - a.X) <= 15 / _zoom && Math.Abs(p.Y - a.Y) <= 15 / _zoom) { _dragSource = node.Key; _dragMoved = false; _startClient = e.Location; _mouse = p; Capture = true; Cursor = Cursors.Cross; Invalidate(); return; }
        }
        foreach (var node in _right.Where(n => n.Enabled && !n.ReadOnly))
        {
            var a = Anchor(_rightBounds[node.Key], false);
            if (Math.Abs(p.X - a.X) <= 15 / _zoom && Math.Abs(p.Y - a.Y) <= 15 / _zoom) { _dragTarget = node.Key; _dragMoved = false; _startClient = e.Location; _mouse = p; Capture = true; Cursor = Cursors.Cross; Invalidate(); return; }
        }
        foreach (var sets in new[] { (Nodes: _left, Boxes: _leftBounds, Left: true), (Nodes: _right, Boxes: _rightBounds, Left: false) })
        {
            // LastOrDefault picks the box painted last, which is the one on top. Disabled nodes
            // can still be moved.
            var node = sets.Nodes.LastOrDefault(n => sets.Boxes[n.Key].Contains(Point.Round(p)));
            if (node is not null) {
                // The grab offset stops the box from jumping so that its corner sits at the
                // pointer.
                _movingNode = node.Key; _movingLeft = sets.Left; _grabOffset = new PointF(p.X - sets.Boxes[node.Key].X, p.Y - sets.Boxes[node.Key].Y); Capture = true; Cursor = Cursors.SizeAll; return;
            }
        }
        StartPan(e.Location);
    }
    private void StartPan(Point p) { _panning = true; _startClient = p; _startPan = _pan; Capture = true; Cursor = Cursors.Hand; }
    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e); var p = Screen(e.Location);
        // Panning works in client pixels from the press point, so it does not depend on the zoom.
        if (_panning) { _pan = new PointF(_startPan.X + e.X - _startClient.X, _startPan.Y + e.Y - _startClient.Y); Invalidate(); return; }
        if (_movingNode is not null)
        {
            var boxes = _movingLeft ? _leftBounds : _rightBounds;
            var location = Point.Round(new PointF(p.X - _grabOffset.X, p.Y - _grabOffset.Y));
            var r = boxes[_movingNode];
            r.Location = location;
            boxes[_movingNode] = r;
            // The new spot is remembered so a later SetNodes keeps it.
            _positions[(_movingLeft ? "L:" : "R:") + _movingNode] = location; Invalidate();
            return;
        }
        if (_dragSource is not null || _dragTarget is not null)
        {
            // A move of more than 5 pixels (Manhattan distance) with the left button held turns
            // the gesture into a drag, which is how drag-and-drop is told apart from
            // click-then-click.
            if (e.Button == MouseButtons.Left && Math.Abs(e.X - _startClient.X) + Math.Abs(e.Y - _startClient.Y) > 5) _dragMoved = true;
            _mouse = p; Invalidate();
        }
    }
    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e); Capture = false; Cursor = Cursors.Default; _panning = false; _movingNode = null;
        if (_connectedOnDown) { _connectedOnDown = false; Invalidate(); return; }
        // On release the code tries to connect at the pointer; after a real drag a miss cancels,
        // but after a plain click the connection stays pending for a second click.
        if (e.Button == MouseButtons.Left && (_dragSource is not null || _dragTarget is not null)) { var p = Screen(e.Location); if (!(_dragSource is not null ? Connect(p) : ConnectTarget(p)) && _dragMoved) EndConnection(); }
        Invalidate();
    }
    private bool Connect(PointF p)
    {
        if (_dragSource is null) return false;
        // The box is inflated by 30 horizontally and 12 vertically so a drop near it counts; the
        // first match in list order wins.
        var target = _right.FirstOrDefault(n => n.Enabled && !n.ReadOnly && Rectangle.Inflate(_rightBounds[n.Key], 30, 12).Contains(Point.Round(p)));
        return target is not null && Connect(_left.Single(n => n.Key == _dragSource), target);
    }
    private bool ConnectTarget(PointF p)
    {
        if (_dragTarget is null) return false;
        var source = _left.FirstOrDefault(n => n.Enabled && !n.ReadOnly && Rectangle.Inflate(_leftBounds[n.Key], 30, 12).Contains(Point.Round(p)));
        return source is not null && Connect(source, _right.Single(n => n.Key == _dragTarget));
    }
    private bool Connect(ReportMappingNode source, ReportMappingNode target)
    {
        // Targets of the net, expression or stored-function type accept only a source of the same
        // type; a mismatch shows a message, cancels, and still returns true so the caller treats
        // the click as handled.
        if ((target.Type == Client.NetText || target.Type == Client.ExpressionText || target.Type == Client.StoredFunctionText) && source.Type != target.Type) { MessageBox.Show(this, Client.AnExpressionFieldCanOnlyConnectToAnExpressionGroupField, Client.IntegratedManagement); EndConnection(); return true; }
        // An existing identical link only clears the pending state.
        var link = new ReportMappingLink(source.Key, target.Key); _dragSource = _dragTarget = null; if (_links.Contains(link)) { Invalidate(); return true; }
        // Links removed under the single-input rule raise Disconnected before Connected fires for
        // the new link.
        foreach (var old in _links.ToArray().Where(l => _singleInput ? l.Target == target.Key : l.Source == source.Key)) { _links.Remove(old); Disconnected?.Invoke(old); }
        _links.Add(link); Connected?.Invoke(link); Invalidate(); return true;
    }
    /// <summary>
    /// A double-click below the toolbar deletes the link under the pointer.
    /// </summary>
    protected override void OnMouseDoubleClick(MouseEventArgs e) { base.OnMouseDoubleClick(e); if (e.Y >= 40) Delete(Screen(e.Location)); }
    private void EndConnection()
    {
        // Resets every gesture state, whichever one is active.
        _dragSource = _dragTarget = _movingNode = null; _panning = false; _dragMoved = false;
        Capture = false; Cursor = Cursors.Default; Invalidate();
    }
    private bool Delete(PointF p)
    {
        foreach (var link in _links.ToArray())
        {
            using var path = Curve(Anchor(_leftBounds[link.Source], true), Anchor(_rightBounds[link.Target], false));
            // A pen 12/_zoom wide makes the curve's hit band about 12 screen pixels at any zoom;
            // only the first hit link in list order is removed.
            using var pen = new Pen(Color.Black, 12 / _zoom);
            if (!path.IsOutlineVisible(p, pen)) continue;
            _links.Remove(link); EndConnection(); Disconnected?.Invoke(link); Invalidate(); return true;
        }
        return false;
    }
    protected override void OnKeyDown(KeyEventArgs e)
    {
        // Escape cancels the current gesture, and F fits the view.
        if (e.KeyCode == Keys.Escape) { EndConnection(); e.Handled = true; }
        if (e.KeyCode == Keys.F) { FitToView(); e.Handled = true; }
        base.OnKeyDown(e);
    }
}
