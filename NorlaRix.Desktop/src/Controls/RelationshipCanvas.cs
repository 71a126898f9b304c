#nullable enable

using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.Immutable;
using Avalonia.Threading;
using Projektanker.Icons.Avalonia;
using NorlaRix.Core.Models;
using NorlaRix.Core.Relationships;
using Avalonia.Layout;
using System;
using System.Collections.Generic;
using System.IO;
using System.Globalization;
using System.Linq;
using Avalonia.Rendering;
using NorlaRix.Core.CallGraph;

#pragma warning disable CA1416

namespace NorlaRix.Desktop.Controls;

/// <summary>
/// Draws a RelationshipGraph as a pannable, zoomable, draggable map of boxes and
/// labelled arrows.
/// Drag a box to rearrange; drag the background to pan; scroll to zoom;
/// double-click a box to open it (raises NodeActivated); double-click the
/// background to show or hide every name.
/// </summary>
public sealed class RelationshipCanvas : Control
{
    private const double NodeW = 208, NodeH = 86;
    /// <summary>Hover/pin highlight styling (Desktop-only; kept inside this file).</summary>
    private static readonly Color SelectionRing = Color.Parse("#6366F1"); // indigo
    private static readonly Color OutgoingColor = Color.Parse("#EA580C"); // orange, follows its arrows out
    private static readonly Color IncomingColor = Color.Parse("#2563EB"); // blue, followed back in
    private const double HighlightDim = 0.2;   // opacity of what is not related

    /// <summary>
    /// Below this map zoom a highlighted node's names are drawn as chips,
    /// since the boxes are too small to read them.
    /// </summary>
    private const double NameBadgeMaxScale = 0.62;
    /// <summary>
    /// Most names drawn at once in the whole picture; past it the leftovers
    /// are counted in the cover note.
    /// </summary>
    private const int NameBadgeCap = 600;
    /// <summary>Opacity of a name badge's fill, a tint of its name's colour.</summary>
    private const double NameBadgeFill = 0.72;
    /// <summary>Hand pointer while hovering a box, a label or the canvas.</summary>
    private static readonly Cursor HandCursor = new(StandardCursorType.Hand);
    /// <summary>Move pointer while dragging a box or panning.</summary>
    private static readonly Cursor MoveCursor = new(StandardCursorType.SizeAll);
    /// <summary>Back to an arrow when the pointer comes off a target.</summary>
    private static readonly Cursor ArrowCursor = new(StandardCursorType.Arrow);

    private HashSet<string> _repeatedNames = new(StringComparer.Ordinal);
    private static readonly ImmutableSolidColorBrush CanvasBg = new(Color.Parse("#FAFBFC")),
        NodeFill = new(Color.Parse("#FFFFFF")),
        GridDot = new(Color.Parse("#DCE0E6")),
        TextPrimary = new(Color.Parse("#1F2933")),
        TextMuted = new(Color.Parse("#7B8694")),
        DetailText = new(Color.Parse("#3E5C76")),
        EdgeStroke = new(Color.Parse("#9AA5B1")),
        EdgeLabelText = new(Color.Parse("#52606D")),
        LabelBg = new(Color.Parse("#FFFFFF"));
    // A faint ring keeps the label chip from vanishing into the traffic.
    private static readonly Pen LabelPen = new(new ImmutableSolidColorBrush(Color.Parse("#E1E5EA")), 1),
        SeparatorPen = new(new ImmutableSolidColorBrush(Color.Parse("#CBD2DA")), 1);
    private static readonly ImmutableSolidColorBrush LabelBgActive = new(Color.Parse("#FFFBEB"));
    private static readonly Pen LabelPenActive = new(new ImmutableSolidColorBrush(Color.Parse("#D6B656")), 1.4),
        LabelLeaderPen = new(new ImmutableSolidColorBrush(Color.Parse("#C9CED6")), 1) { DashStyle = new DashStyle(new double[] { 2, 2 }, 0) };
    private static readonly Pen CallPen = new(EdgePalette.Solid(RelationKind.Calls), 1.5),
        InheritPen = new(EdgePalette.Solid(RelationKind.InheritsFrom), 1.7),
        ContainPen = new(EdgePalette.Solid(RelationKind.Contains), 1.4) { DashStyle = new DashStyle(new double[] { 4, 3 }, 0) },
        UsesPen = new(EdgePalette.Solid(RelationKind.UsesType), 1.4) { DashStyle = new DashStyle(new double[] { 1.5, 3 }, 0) },
        InfraPen = new(EdgePalette.Solid(RelationKind.Touches), 1.9);
    private static readonly DashStyle RemovedDash = new(new double[] { 4, 3 }, 0);
    private static readonly ImmutableSolidColorBrush BadgeText = new(Colors.White),
        NameCapNoteBg = new(Color.Parse("#B0334155"));    // cover note fill

    /// <summary>The graph to draw; resets the view when it changes.</summary>
    public static readonly StyledProperty<RelationshipGraph?> GraphProperty =
        AvaloniaProperty.Register<RelationshipCanvas, RelationshipGraph?>(nameof(Graph));

    /// <summary>How boxes are placed: grid, constellation or free force layout.</summary>
    public static readonly StyledProperty<RelationshipLayout> LayoutModeProperty =
        AvaloniaProperty.Register<RelationshipCanvas, RelationshipLayout>(nameof(LayoutMode), RelationshipLayout.Grid);

    /// <summary>
    /// How far above its own bottom edge the legend should sit, so it clears
    /// a control placed below it. 0 on a view with nothing to avoid.
    /// </summary>
    public static readonly StyledProperty<double> LegendBottomOffsetProperty =
        AvaloniaProperty.Register<RelationshipCanvas, double>(nameof(LegendBottomOffset));

    /// <summary>Swaps the edge key for a diff view - there, a connection presented is better named than "calls".</summary>
    public static readonly StyledProperty<bool> DiffLegendProperty =
        AvaloniaProperty.Register<RelationshipCanvas, bool>(nameof(DiffLegend));

    /// <summary>
    /// Hides the canvas's own legends, for a map that is only an
    /// illustration, and pins the focus node from the start.
    /// </summary>
    public static readonly StyledProperty<bool> CompactProperty =
        AvaloniaProperty.Register<RelationshipCanvas, bool>(nameof(Compact));

    static RelationshipCanvas()
    {
        GraphProperty.Changed.AddClassHandler<RelationshipCanvas>((c, _) => c.OnGraphChanged());
        LayoutModeProperty.Changed.AddClassHandler<RelationshipCanvas>((c, _) => c.OnGraphChanged());
        AffectsRender<RelationshipCanvas>(GraphProperty, LegendBottomOffsetProperty, DiffLegendProperty);
    }

    /// <summary>The diagram to draw.</summary>
    public RelationshipGraph? Graph
    {
        get => GetValue(GraphProperty);
        set => SetValue(GraphProperty, value);
    }

    /// <summary>The chosen picture: grid, constellations or free layout.</summary>
    public RelationshipLayout LayoutMode
    {
        get => GetValue(LayoutModeProperty);
        set => SetValue(LayoutModeProperty, value);
    }

    /// <inheritdoc cref="LegendBottomOffsetProperty"/>
    public double LegendBottomOffset
    {
        get => GetValue(LegendBottomOffsetProperty);
        set => SetValue(LegendBottomOffsetProperty, value);
    }

    /// <inheritdoc cref="DiffLegendProperty"/>
    public bool DiffLegend
    {
        get => GetValue(DiffLegendProperty);
        set => SetValue(DiffLegendProperty, value);
    }

    /// <inheritdoc cref="CompactProperty"/>
    public bool Compact
    {
        get => GetValue(CompactProperty);
        set => SetValue(CompactProperty, value);
    }

    /// <summary>Raised with a node's id on double-click, so the host can jump to the code.</summary>
    public event EventHandler<string>? NodeActivated;

    /// <summary>Raised when the pointer dwells on a box, so the host can show what it is for.</summary>
    public event EventHandler<NodeHoverEventArgs>? NodeHovered;

    /// <summary>Raised when the pointer dwells on an edge's label, so a condition written there can be read.</summary>
    public event EventHandler<NodeHoverEventArgs>? LabelHovered;

    /// <summary>Raised when the pointer leaves, so a waiting tooltip is withdrawn.</summary>
    public event EventHandler? NodeHoverEnded;

    /// <summary>The node under the screen point, for a host that pins a hover card while the map scrolls under the cursor.</summary>
    public string? NodeAt(Point screen) => HitTest(screen);

    /// <summary>
    /// The condition text written on an edge's label under the screen point,
    /// for a host that needs to know whether it is reading one rather than a
    /// box.
    /// </summary>
    public string? LabelTextAt(Point screen)
    {
        var i = LabelHitTest(screen);
        var g = Graph;
        // The index can outlive a graph change until the next render rebuilds the hits, so it is
        // checked against the current edge count.
        if (i < 0 || g is null || i >= g.Edges.Count) return null;

        var e = g.Edges[i];
        // A condition list takes precedence over the edge label, one condition per line.
        if (e.Conditions.Count > 0) return string.Join("\n", e.Conditions.Select(c => c.Label));
        return e.Label.Length > 0 ? e.Label : null;
    }

    /// <summary>
    /// Dwell timer for hover cards. It fires once, 2 s after the pointer settles on a new target.
    /// </summary>
    private readonly DispatcherTimer _hoverTimer;
    private string? _hoverKey;       // label text or node id under the pointer
    private bool _hoverIsLabel;
    private Point _hoverPoint;
    private readonly Dictionary<string, RenderTargetBitmap> _iconCache = new(StringComparer.Ordinal);
    private readonly Dictionary<string, Point> _pos = new(StringComparer.Ordinal);
    private double _scale = 1;
    private Vector _offset;
    private Point _last;
    private string? _dragNode;
    private bool _panning;
    private bool _needsFit;
    private readonly List<(int Index, Rect Rect)> _labelHits = [];
    private int _dragLabelIndex = -1;
    private Point _labelDragPos;
    private string? _pinnedNode;
    private string? _hoverNode;
    private bool _pressActive;
    private string? _pressNode;
    private Point _pressPos;
    private bool _showAllNames;

    /// <summary>True while every name is drawn, for a host that offers a control to hand it back.</summary>
    public bool ShowAllNames => _showAllNames;

    /// <summary>
    /// What was drawn and what was left out in the last name-badge pass:
    /// (drawn, cut).
    /// </summary>
    public (int Drawn, int Cut) LastNameBadges { get; private set; }

    /// <summary>Pins the highlight on a node, as a click on it would.</summary>
    public void PinNode(string id)
    {
        _pinnedNode = id;
        InvalidateVisual();
    }

    /// <summary>
    /// Shows every name, or puts the overlap back - right while the map is
    /// small and unreadable the moment it is not.
    /// </summary>
    public void ToggleAllNames()
    {
        _showAllNames = !_showAllNames;
        InvalidateVisual();
    }

    public RelationshipCanvas()
    {
        ClipToBounds = true;
        Focusable = true;
        // The Tick handler stops the timer before raising the event, so each target produces at
        // most one card event, however long the pointer stays.
        _hoverTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        _hoverTimer.Tick += (_, _) =>
        {
            _hoverTimer.Stop();                    // one-shot, however often the pointer creeps past the box threshold
            if (_hoverKey is not { } key) return;
            if (_hoverIsLabel) LabelHovered?.Invoke(this, new NodeHoverEventArgs(key, _hoverPoint));
            else NodeHovered?.Invoke(this, new NodeHoverEventArgs(key, _hoverPoint));
        };
    }

    /// <summary>
    /// Runs on every plain pointer move. It must stay cheap and must not restart the timer while
    /// the target is unchanged.
    /// </summary>
    private void UpdateHover(Point pos)
    {
        // A label under the pointer wins over the box beneath it.
        var label = LabelTextAt(pos);
        // Box hit testing runs only when no label is under the pointer, so _hoverNode is null
        // while a label is hovered.
        var node = label is null ? HitTest(pos) : null;

        // Only a change of target restarts the dwell timer.
        var key = label ?? node;
        if (key == _hoverKey) return;

        _hoverKey = key;
        _hoverIsLabel = label is not null;
        _hoverTimer.Stop();
        // NodeHoverEnded is raised on every change of target, including a move onto a new target,
        // so the host withdraws the old card before a new one can appear.
        NodeHoverEnded?.Invoke(this, EventArgs.Empty);
        // The highlight is redrawn only when the hovered box changes. Moving between labels does
        // not repaint.
        if (_hoverNode != node)
        {
            _hoverNode = node;
            InvalidateVisual();
        }
        if (key is not null)
        {
            _hoverPoint = pos;
            _hoverTimer.Start();
        }
    }

    /// <summary>
    /// Clears the pending card without touching _hoverNode, so the hover highlight survives a press
    /// until something else resets it.
    /// </summary>
    private void CancelHover()
    {
        _hoverTimer.Stop();
        if (_hoverKey is not null)
        {
            _hoverKey = null;
            NodeHoverEnded?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Leaving the control drops the hover highlight, but NodeHoverEnded is not raised here.
    /// </summary>
    protected override void OnPointerExited(PointerEventArgs e)
    {
        base.OnPointerExited(e);
        _hoverTimer.Stop();
        _hoverKey = null;
        if (_hoverNode is not null)
        {
            _hoverNode = null;
            InvalidateVisual();
        }
    }

    /// <summary>Re-center and refit the graph to the current view size.</summary>
    public void ResetView()
    {
        _needsFit = true;
        InvalidateVisual();
    }

    /// <summary>Recompute node positions from the current mode and data, then refit the view.</summary>
    public void ResetLayout()
    {
        Layout();
        _needsFit = true;
        InvalidateVisual();
    }

    /// <summary>Multiply the zoom by a factor, centred on the canvas (for on-screen +/- buttons).</summary>
    public void Zoom(double factor) =>
        ApplyZoom(factor, new Point(Bounds.Width / 2, Bounds.Height / 2));

    /// <summary>
    /// Rebuilds everything that depends on node ids or positions. The order matters: the
    /// repeated-name set and the layout must exist before the refit is requested for the next
    /// render.
    /// </summary>
    private void OnGraphChanged()
    {
        // A pin names a node, and a node does not survive a new graph - to leave
        // it up would point at whatever happens to share the id, or nothing.
        _pinnedNode = null;
        _hoverNode = null;
        // A compact view says where the user is, so the thing asked about
        // should be there from the first frame rather than after a hover.
        if (Compact && Graph?.Focus is { } f && f.Id is { Length: > 0 })
            _pinnedNode = f.Id;

        // Must run before the next render, because DrawLandmark reads _repeatedNames to decide
        // whether to show a detail line.
        RebuildRepeatedNames();
        Layout();
        _needsFit = true;
        InvalidateVisual();
    }

    // Names carried by more than one node; their landmarks show the detail line too.
    private void RebuildRepeatedNames() =>
        _repeatedNames = Graph?.Nodes.GroupBy(n => n.Name, StringComparer.Ordinal)
            .Where(g => g.Count() > 1).Select(g => g.Key).ToHashSet(StringComparer.Ordinal)
            ?? new HashSet<string>(StringComparer.Ordinal);

    // World <-> screen transforms.
    private Point W2S(Point w) => new(w.X * _scale + Bounds.Width / 2 + _offset.X,
                                        w.Y * _scale + Bounds.Height / 2 + _offset.Y);
    /// <summary>
    /// Inverse of W2S: undo the centre shift and the pan, then divide by the zoom. Any change to
    /// one transform must be mirrored in the other, or hit tests and zoom pivots drift away from
    /// what is drawn.
    /// </summary>
    private Point S2W(Point s) => new((s.X - Bounds.Width / 2 - _offset.X) / _scale,
                                        (s.Y - Bounds.Height / 2 - _offset.Y) / _scale);

    // Where the from->towards line leaves a node's rectangle.
    private static Point ClipToBox(Point from, Point center, double hw, double hh)
    {
        // Scales the centre-to-other vector until it first meets a side of the box. For example,
        // with hw=104, hh=43, dx=200 and dy=50: sx=0.52 and sy=0.86, so s=0.52 and the exit point
        // is centre+(104, 26), on the right side.
        var dx = from.X - center.X; var dy = from.Y - center.Y;
        // Two centres that coincide have no direction, so the centre itself is returned rather
        // than dividing by zero.
        if (Math.Abs(dx) < 0.001 && Math.Abs(dy) < 0.001) return center;
        // A zero component can never reach that side, so it takes MaxValue and the other axis
        // always wins the Min.
        var sx = dx == 0 ? double.MaxValue : hw / Math.Abs(dx);
        var sy = dy == 0 ? double.MaxValue : hh / Math.Abs(dy);
        var s = Math.Min(sx, sy);
        return new Point(center.X + dx * s, center.Y + dy * s);
    }

    private FormattedText Text(string s, double size, IBrush brush, double maxWidth, FontWeight weight)
        => new(s, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
            new Typeface(FontFamily.Default, FontStyle.Normal, weight), Math.Max(6, size), brush)
        { MaxTextWidth = Math.Max(10, maxWidth), MaxLineCount = 1, Trimming = TextTrimming.CharacterEllipsis };

    // The arrow colour-coding: call / inherit / contain / use / infrastructure.
    private static Pen EdgePen(RelationKind kind)
        => kind switch
        {
            RelationKind.Touches => InfraPen,
            RelationKind.InheritsFrom => InheritPen,
            RelationKind.Contains => ContainPen,
            RelationKind.UsesType => UsesPen,
            _ => CallPen,
        };

    /// <summary>Node fill/stroke hex for a kind, from the shared palette.</summary>
    private static (string Fill, string Stroke) KindHex(string kind) => NodePalette.Hex(kind);

    private static (IBrush Fill, IBrush Stroke) ColorFor(string kind)
    {
        var (fill, stroke) = KindHex(kind);
        return (Brush(fill), Brush(stroke));
    }

    private static Color KindColor(string kind) => Color.Parse(KindHex(kind).Stroke);
    private static ImmutableSolidColorBrush Brush(string hex) => new(Color.Parse(hex));

    // Change review: a node/edge present only in the head is added (green),
    // present only on the base a removal (red), relabeled or moved-in-place a
    // modification (orange). Everything present in both is left to its own
    // kind/layer colours.
    private static Color ChangeColor(ChangeStatus status) => status switch
    {
        ChangeStatus.Added => Color.Parse("#16A34A"),
        ChangeStatus.Removed => Color.Parse("#DC2626"),
        ChangeStatus.Modified => Color.Parse("#D97706"),
        _ => Color.Parse("#B3B3B3"),
    };

    private static Pen ChangePen(ChangeStatus status) =>
        new(new ImmutableSolidColorBrush(ChangeColor(status)), 2.2)
        {
            // Only a removal is dashed. Added and modified edges are solid.
            DashStyle = status == ChangeStatus.Removed ? RemovedDash : null,
        };

    private void DrawEdge(DrawingContext ctx, Point sc, Point tc, RelEdge e, int index, bool curved = false)
    {
        // Clip half-sizes follow the zoom. Every box is treated as the full rectangle here,
        // including landmarks.
        var hw = NodeW * _scale / 2; var hh = NodeH * _scale / 2;
        // A change mark draws in red/green/amber; a plain edge keeps its usual key colour.
        var pen = e.Change != ChangeStatus.None ? ChangePen(e.Change) : EdgePen(e.Kind);

        var a = ClipToBox(tc, sc, hw, hh);
        var b = ClipToBox(sc, tc, hw, hh);
        var dx = b.X - a.X; var dy = b.Y - a.Y;
        var len = Math.Sqrt(dx * dx + dy * dy);

        // A bend needs a defined normal, so chords under 1.5 px stay straight.
        if (curved && len >= 1.5)
        {
            // Free layout: bend the arrow so a pair in opposite directions takes two paths.
            var nx = -dy / len; var ny = dx / len;
            // The bend is capped at 48 px at scale 1, or 18% of the chord for short arrows. For
            // example, a 100 px chord bends 18 px.
            var curvature = Math.Min(48 * _scale, len * 0.18);
            var ctrl = new Point((a.X + b.X) / 2 + nx * curvature, (a.Y + b.Y) / 2 + ny * curvature);
            var geom = new StreamGeometry();
            using (var gc = geom.Open())
            {
                gc.BeginFigure(a, false);
                gc.QuadraticBezierTo(ctrl, b);
                gc.EndFigure(false);
            }
            ctx.DrawGeometry(null, pen, geom);
            // The arrowhead is aimed from the control point, so it follows the tangent at the end
            // of the curve.
            DrawArrow(ctx, ctrl, b, pen.Brush ?? EdgeStroke);
        }
        else
        {
            ctx.DrawLine(pen, a, b);
            DrawArrow(ctx, a, b, pen.Brush ?? EdgeStroke);
        }

        // Captions appear only above 0.45 zoom.
        if (e.Label.Length > 0 && _scale > 0.45)
        {
            // Captions appear when zoomed in; the whole-project picture carries none.
            if (Graph?.WholeProject == true) return;

            // The caption names the change as well.
            var text = e.Change switch
            {
                ChangeStatus.Added => "new " + e.Label,
                ChangeStatus.Removed => "removed " + e.Label,
                _ => e.Label,
            };

            var mid = new Point((a.X + b.X) / 2, (a.Y + b.Y) / 2);
            var dragged = _dragLabelIndex == index;
            var anchor = dragged ? _labelDragPos : mid;
            // A dragged caption may run to 460 px unscaled, so its full text can be read while it
            // is held.
            var ft = Text(text, 10.5 * _scale, EdgeLabelText, dragged ? 460 : 220 * _scale, FontWeight.Normal);
            var rect = new Rect(anchor.X - 4, anchor.Y - ft.Height / 2 - 2, ft.Width + 8, ft.Height + 4);
            // Hits stay at the midpoint even while dragging, so a press still finds the caption at
            // its resting place.
            var hitRect = new Rect(mid.X - 4, mid.Y - ft.Height / 2 - 2, ft.Width + 8, ft.Height + 4);
            _labelHits.Add((index, hitRect));
            // A dashed leader joins the dragged caption to the edge it belongs to.
            if (dragged) ctx.DrawLine(LabelLeaderPen, mid, anchor);
            ctx.DrawRectangle(dragged ? LabelBgActive : LabelBg, dragged ? LabelPenActive : LabelPen, new RoundedRect(rect, 4));
            ctx.DrawText(ft, new Point(anchor.X, anchor.Y - ft.Height / 2));
        }
    }

    /// <summary>
    /// Screen anchor per edge per endpoint, spread along the side the other
    /// endpoint is on - a straight chord out of the centre made every pair of
    /// boxes look like one arrow in each direction (#169).
    /// </summary>
    private (Point?[] Src, Point?[] Tgt) ComputeAnchors(RelationshipGraph g)
    {
        // Both arrays are indexed by edge index. An entry stays null for a self-edge or an edge
        // with an unplaced end, and Render then skips drawing that edge.
        var m = g.Edges.Count;
        var srcAnchor = new Point?[m];
        var tgtAnchor = new Point?[m];
        var hw = NodeW * _scale / 2;
        var hh = NodeH * _scale / 2;

        // Each visible edge's own chord decides which side of its endpoints
        // it leaves from; different neighbours for one node means different sides.
        var atNode = new Dictionary<string, List<(int Edge, bool Source)>>(StringComparer.Ordinal);
        // Every edge end is registered under its node, so each node can share its sides among all
        // the edges that touch it.
        for (var i = 0; i < m; i++)
        {
            var e = g.Edges[i];
            if (e.SourceId == e.TargetId) continue;       // a self-edge is its own loop
            if (!_pos.ContainsKey(e.SourceId) || !_pos.ContainsKey(e.TargetId)) continue;

            if (!atNode.TryGetValue(e.SourceId, out var src)) atNode[e.SourceId] = src = [];
            src.Add((i, true));
            if (!atNode.TryGetValue(e.TargetId, out var tgt)) atNode[e.TargetId] = tgt = [];
            tgt.Add((i, false));
        }

        var kindById = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var node in g.Nodes) kindById.TryAdd(node.Id, node.Kind);

        // The side is chosen from the direction of the other end: mostly horizontal goes to side 0
        // (right) or 1 (left), mostly vertical to 2 (below) or 3 (above). A tie of |dx|==|dy|
        // counts as horizontal.
        foreach (var (id, edges) in atNode)
        {
            var cWorld = _pos[id];
            var c = W2S(cWorld);
            // A user or auth landmark draws as a round symbol NodeH wide, so its
            // arrows clip to that width rather than the box's.
            var lh = kindById.TryGetValue(id, out var k) && (k == "flow:user" || k == "infra:auth");
            var lhw2 = lh ? NodeH * _scale / 2 : hw;   // left/right clip half-width
            var lhh2 = lh ? NodeH * _scale / 2 : hh;   // top/bottom clip half-height
            var side = new Dictionary<int, List<(int Edge, bool Source, double Cross)>>();
            foreach (var (edgeIndex, sourceEnd) in edges)
            {
                var e = g.Edges[edgeIndex];
                var otherWorld = _pos[sourceEnd ? e.TargetId : e.SourceId];
                var o = W2S(otherWorld);
                var dx = o.X - c.X;
                var dy = o.Y - c.Y;
                // Screen coords here; Cross is only compared within one side's
                // key of the dictionary, so the comparison is consistent.
                int s;
                double cross;
                // Cross is the offset along the side itself. Sorting by it keeps the arrows on one
                // side from crossing each other.
                if (Math.Abs(dx) >= Math.Abs(dy)) { s = dx >= 0 ? 0 : 1; cross = dy; }
                else { s = dy >= 0 ? 2 : 3; cross = dx; }
                if (!side.TryGetValue(s, out var list)) side[s] = list = [];
                list.Add((edgeIndex, sourceEnd, cross));
            }

            foreach (var (s, list) in side)
            {
                list.Sort((p, q) => p.Cross.CompareTo(q.Cross));
                var count = list.Count;
                for (var n = 0; n < count; n++)
                {
                    // Anchors are spread evenly, leaving a margin at each corner. With 3 edges on
                    // a side, t is 0.25, 0.5 and 0.75. The 0.82 and 1.64 factors map t onto the
                    // middle 82% of each half-side, so no anchor lands on a rounded corner.
                    var t = count == 1 ? 0.5 : (n + 1d) / (count + 1);
                    var pt = s switch
                    {
                        0 => new Point(c.X + lhw2, c.Y - lhh2 * 0.82 + t * lhh2 * 1.64),   // right edge
                        1 => new Point(c.X - lhw2, c.Y - lhh2 * 0.82 + t * lhh2 * 1.64),   // left edge
                        2 => new Point(c.X - lhw2 * 0.82 + t * lhw2 * 1.64, c.Y + lhh2),   // below
                        _ => new Point(c.X - lhw2 * 0.82 + t * lhw2 * 1.64, c.Y - lhh2),   // above
                    };
                    // An edge with both ends registered gets both anchors. If either stays null,
                    // the edge is not drawn in whole-project mode.
                    if (list[n].Source) srcAnchor[list[n].Edge] = pt;
                    else tgtAnchor[list[n].Edge] = pt;
                }
            }
        }

        return (srcAnchor, tgtAnchor);
    }
    private void DrawCurvedEdge(DrawingContext ctx, Point a, Point b, RelEdge e)
    {
        var pen = e.Change != ChangeStatus.None ? ChangePen(e.Change) : EdgePen(e.Kind);

        var dx = b.X - a.X; var dy = b.Y - a.Y;
        var len = Math.Sqrt(dx * dx + dy * dy);
        // Too short for a stable bend, so a straight line is drawn with no arrowhead.
        if (len < 1.5)
        {
            ctx.DrawLine(pen, a, b);
            return;
        }
        // Bulge to the left of the direction of travel, so a pair of opposite
        // arrows takes two different paths.
        var nx = -dy / len; var ny = dx / len;
        var curvature = Math.Min(44 * _scale, len * 0.15);
        var ctrl = new Point((a.X + b.X) / 2 + nx * curvature, (a.Y + b.Y) / 2 + ny * curvature);

        var geom = new StreamGeometry();
        using (var gc = geom.Open())
        {
            gc.BeginFigure(a, false);
            gc.QuadraticBezierTo(ctrl, b);
            gc.EndFigure(false);
        }
        ctx.DrawGeometry(null, pen, geom);
        DrawArrow(ctx, ctrl, b, pen.Brush ?? EdgeStroke);
    }

    private void DrawArrow(DrawingContext ctx, Point from, Point to, IBrush brush)
    {
        var dx = to.X - from.X; var dy = to.Y - from.Y;
        var len = Math.Sqrt(dx * dx + dy * dy);
        // Under 1 px there is no direction to aim the head, so none is drawn.
        if (len < 1) return;
        dx /= len; dy /= len;
        var size = 9 * _scale;
        // The head is 9 px long at scale 1, with a base 9 px wide, pointing at 'to'.
        var p1 = new Point(to.X - dx * size - dy * size * 0.5, to.Y - dy * size + dx * size * 0.5);
        var p2 = new Point(to.X - dx * size + dy * size * 0.5, to.Y - dy * size - dx * size * 0.5);
        var geom = new StreamGeometry();
        using (var gc = geom.Open())
        {
            gc.BeginFigure(to, true);
            gc.LineTo(p1);
            gc.LineTo(p2);
            gc.EndFigure(true);
        }
        ctx.DrawGeometry(brush, null, geom);
    }

    // ---- interaction ------------------------------------------------------------

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        // Only the left button starts a drag, pan or pin. Other buttons fall through to the base
        // class only.
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;
        var p = e.GetPosition(this);
        _last = p;
        CancelHover();
        // A label drag is possible only on a single press. On a double-click the label test is
        // skipped, so the press reaches the box or the background beneath.
        if (e.ClickCount < 2)
        {
            var labelHit = LabelHitTest(p);
            if (labelHit >= 0)
            {
                _dragLabelIndex = labelHit;
                _labelDragPos = p;
                Cursor = HandCursor;
                // Capture keeps pointer moves flowing to the canvas while the label is dragged
                // beyond the control's bounds.
                e.Pointer.Capture(this);
                InvalidateVisual();
                return;
            }
        }
        // A press on a box drags that box; a press on the background pans.
        _dragNode = HitTest(p);
        _panning = _dragNode is null;
        Cursor = MoveCursor;
        _pressActive = false;
        // A single press may still turn out to be a click that pins or a drag;
        // a double-click activates instead.
        if (e.ClickCount < 2)
        {
            // The decision between click and drag is deferred until release, where the distance
            // moved from _pressPos settles it.
            _pressActive = true;                      // deciding whether this press is a click or a drag
            _pressNode = _dragNode;
            _pressPos = p;
            _hoverNode = null;
            // If nothing is pinned yet, the pressed box is pinned right away, so its neighbourhood
            // shows during the press or drag.
            if (_dragNode is not null && _pinnedNode is null) _pinnedNode = _dragNode;
            InvalidateVisual();
        }
        if (e.ClickCount >= 2)
        {
            _pressActive = false;
            // Double-click on a box only raises NodeActivated. It does not change the pin.
            if (_dragNode is not null) NodeActivated?.Invoke(this, _dragNode);
            // On empty background, a double-click shows or hides every name.
            else
            {
                // Panning is switched off here, so the second press of a background double-click
                // does not begin a pan.
                _panning = false;
                Cursor = ArrowCursor;
                ToggleAllNames();
            }
        }
        e.Pointer.Capture(this);
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        // A label drag moves only the caption's drawn anchor. Its hit rectangle stays at the edge
        // midpoint (see DrawEdge).
        if (_dragLabelIndex >= 0)
        {
            _labelDragPos = e.GetPosition(this);
            InvalidateVisual();
            return;
        }
        if (_dragNode is null && !_panning)
        {
            // Plain hover: update the cursor and the dwell timer.
            var p = e.GetPosition(this);
            Cursor = LabelHitTest(p) >= 0 || HitTest(p) is not null ? HandCursor : ArrowCursor;
            UpdateHover(p);
            return;
        }
        // Dragging or panning withdraws any waiting hover card.
        CancelHover();
        var p2 = e.GetPosition(this);
        var delta = p2 - _last;
        _last = p2;
        // Screen delta is divided by the zoom, so the box follows the pointer exactly at any
        // scale. For example, a 30 px move at scale 0.5 moves the box 60 world units.
        if (_dragNode is not null && _pos.TryGetValue(_dragNode, out var wp))
            _pos[_dragNode] = new Point(wp.X + delta.X / _scale, wp.Y + delta.Y / _scale);
        else
            _offset += delta;
        InvalidateVisual();
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        if (_dragLabelIndex >= 0)
        {
            _dragLabelIndex = -1;
            InvalidateVisual();
        }
        // Drag and pan end on any release, before the click-versus-drag check reads the press
        // state.
        _dragNode = null; _panning = false;
        var p = e.GetPosition(this);
        if (_pressActive)
        {
            _pressActive = false;
            // A pointer that moved less than 4 px counts as a click. A click on the background
            // (_pressNode null) clears the pin.
            var d = p - _pressPos;
            // A press that never moved is a click, which pins its node (or
            // unpins on empty background). A drag (over the threshold) is a
            // reposition, not a pin.
            if (Math.Sqrt(d.X * d.X + d.Y * d.Y) < 4 && _pinnedNode != _pressNode)
            {
                _pinnedNode = _pressNode;
                InvalidateVisual();
            }
        }
        Cursor = LabelHitTest(p) >= 0 || HitTest(p) is not null ? HandCursor : ArrowCursor;
        e.Pointer.Capture(null);
    }

    /// <summary>
    /// Losing capture, for example to another window, ends every gesture. Otherwise the next press
    /// would start with a stale drag or pending click.
    /// </summary>
    protected override void OnPointerCaptureLost(PointerCaptureLostEventArgs e)
    {
        base.OnPointerCaptureLost(e);
        // Cancel the press: releasing elsewhere must not leave the next single click orphaned.
        _dragNode = null; _panning = false; _dragLabelIndex = -1; _pressActive = false;
        Cursor = ArrowCursor;
    }

    protected override void OnPointerWheelChanged(PointerWheelEventArgs e)
    {
        base.OnPointerWheelChanged(e);
        ApplyZoom(e.Delta.Y > 0 ? 1.12 : 1 / 1.12, e.GetPosition(this));
        e.Handled = true;
    }

    private void ApplyZoom(double factor, Point pivot)
    {
        var newScale = Math.Clamp(_scale * factor, 0.25, 3.0);
        if (Math.Abs(newScale - _scale) < 0.0001) return;
        // The world point under the pivot is captured before the scale changes. The offset is then
        // solved so that W2S(before) equals the pivot again. For example, with pivot (400,300),
        // bounds 800x600 and before=(100,0) at new scale 2, the offset becomes (-200, 0).
        var before = S2W(pivot);
        _scale = newScale;
        // keep the world point under the pivot fixed
        _offset = new Vector(pivot.X - Bounds.Width / 2 - before.X * _scale,
                              pivot.Y - Bounds.Height / 2 - before.Y * _scale);
        InvalidateVisual();
    }

    /// <summary>
    /// The hit rectangles come from the last render, so label hit testing reflects the previous
    /// frame.
    /// </summary>
    private int LabelHitTest(Point screen)
    {
        // Later-drawn wins (matches HitTest's last-drawn-wins contract).
        for (var i = _labelHits.Count - 1; i >= 0; i--)
            if (_labelHits[i].Rect.Contains(screen))
                return _labelHits[i].Index;
        return -1;
    }

    /// <summary>
    /// Scans nodes in reverse draw order, so where boxes overlap, the one drawn last (on top) wins.
    /// Every box is tested at the full rectangle size, including round or landmark shapes.
    /// </summary>
    private string? HitTest(Point screen)
    {
        var g = Graph;
        if (g is null) return null;
        var hw = NodeW * _scale / 2; var hh = NodeH * _scale / 2;
        for (var i = g.Nodes.Count - 1; i >= 0; i--)
        {
            var n = g.Nodes[i];
            if (!_pos.TryGetValue(n.Id, out var wp)) continue;
            var c = W2S(wp);
            if (Math.Abs(screen.X - c.X) <= hw && Math.Abs(screen.Y - c.Y) <= hh) return n.Id;
        }
        return null;
    }

    /// <summary>
    /// Returns false while the control is under 20 px or nothing is placed. Render then keeps
    /// _needsFit set and tries again on the next frame.
    /// </summary>
    private bool FitToView()
    {
        if (_pos.Count == 0 || Bounds.Width < 20 || Bounds.Height < 20) return false;
        double minx = double.MaxValue, miny = double.MaxValue, maxx = double.MinValue, maxy = double.MinValue;
        foreach (var w in _pos.Values)
        {
            minx = Math.Min(minx, w.X); miny = Math.Min(miny, w.Y);
            maxx = Math.Max(maxx, w.X); maxy = Math.Max(maxy, w.Y);
        }
        // The bounds are padded by a full box on each side, so the outermost boxes are not cut off
        // by the edge of the view.
        minx -= NodeW; maxx += NodeW; miny -= NodeH; maxy += NodeH;
        var ww = Math.Max(1, maxx - minx); var hh = Math.Max(1, maxy - miny);
        // A 16 px margin is kept on each side. The smaller axis ratio wins, so the whole picture
        // fits.
        var scaleX = (Bounds.Width - 32) / ww;
        var scaleY = (Bounds.Height - 32) / hh;
        _scale = Math.Clamp(Math.Min(scaleX, scaleY), HighlightDim, 1.3);
        var cx = (minx + maxx) / 2; var cy = (miny + maxy) / 2;
        // Centres the padded bounding box. W2S already adds the half-bounds, so the offset only
        // has to cancel the world centre.
        _offset = new Vector(-cx * _scale, -cy * _scale);
        return true;
    }

    /// <summary>
    /// Clears every position first. A node left out by the chosen branch has no position, and edges
    /// that touch it are not drawn.
    /// </summary>
    private void Layout()
    {
        _pos.Clear();
        var g = Graph;
        if (g is null || g.Nodes.Count == 0) return;

        // A whole project, or a graph that carries bands, is laid out as a
        // whole picture rather than as a star around one focus.
        if (g.WholeProject || g.Nodes.Any(n => n.Layer >= 0))
        {
            if (LayoutMode == RelationshipLayout.Free) { ForceLayout(g); return; }

            if (g.Nodes.Any(n => n.Lane > 0))
            {
                if (LayoutMode == RelationshipLayout.Constellation) SeparatedStars(g);
                else LayeredLayout(g);
                return;
            }
            if (g.Nodes.Any(n => n.Layer >= 0))
            {
                if (LayoutMode == RelationshipLayout.Constellation) ConstellationLayout(g);
                else LayeredLayout(g);
                return;
            }
            if (LayoutMode == RelationshipLayout.Constellation) ConstellationLayout(g);
            else if (LayoutMode == RelationshipLayout.Grid) GridLayout(g);
            else ForceLayout(g);
            return;
        }

        // Without a whole-project flag, layers or a focus id, nothing is placed and the map stays
        // empty.
        if (g.Focus.Id.Length == 0) return;

        if (LayoutMode == RelationshipLayout.Constellation) { ConstellationLayout(g); return; }
        if (LayoutMode == RelationshipLayout.Free) { ForceLayout(g); return; }

        // The star layout puts the focus at the world origin, with callers on the left, callees on
        // the right, parents above and children below.
        _pos[g.Focus.Id] = new Point(0, 0);
        var callers = new List<string>(); var callees = new List<string>();
        var parents = new List<string>(); var children = new List<string>();
        var placed = new HashSet<string>(StringComparer.Ordinal) { g.Focus.Id };
        // Each neighbour lands in the first bucket that claims it.
        void Bucket(string id, List<string> bucket)
        {
            // placed.Add fails for the focus and for any node already bucketed, so a neighbour
            // linked several ways keeps its first bucket.
            if (placed.Add(id)) bucket.Add(id);
        }

        // Edges that do not touch the focus still go through this loop. isOut is false for them,
        // so their source is bucketed as if it pointed at the focus.
        foreach (var e in g.Edges)
        {
            var isOut = e.SourceId == g.Focus.Id;
            var other = isOut ? e.TargetId : e.SourceId;
            switch (e.Kind)
            {
                case RelationKind.InheritsFrom: Bucket(other, isOut ? parents : children); break;
                case RelationKind.Contains: Bucket(other, isOut ? callees : parents); break;
                case RelationKind.Calls: Bucket(other, isOut ? callees : callers); break;
                case RelationKind.UsesType: Bucket(other, isOut ? children : callers); break;
                // Infrastructure and anything else sits with the callers.
                default: Bucket(other, callers); break;
            }
        }

        // The vertical gap grows with the taller side column, so the top and bottom rows clear it.
        // For example, 5 callers gives sideGap = 2*108 = 216 and vGap = max(180, 216+86+40) = 342.
        var sideGap = (Math.Max(callers.Count, callees.Count) - 1) / 2.0 * 108;
        var vGap = Math.Max(180, sideGap + NodeH + 40);
        Stack(callers, -300, true);
        Stack(callees, 300, true);
        Stack(parents, -vGap, false);
        Stack(children, vGap, false);
    }

    /// <summary>
    /// Centres the ids on the axis. For example, 3 ids vertically at gap 108 land at -108, 0 and
    /// 108.
    /// </summary>
    private void Stack(List<string> ids, double axis, bool vertical)
    {
        var gap = vertical ? 108d : 248d;   // tighter around the focus than between levels
        var first = -(ids.Count - 1) / 2.0 * gap;
        for (var i = 0; i < ids.Count; i++)
        {
            var other = first + i * gap;
            _pos[ids[i]] = vertical ? new Point(axis, other) : new Point(other, axis);
        }
    }

    /// <summary>
    /// Fruchterman-Reingold force-directed layout over the whole
    /// <see cref="RelationshipGraph"/>. Spreads any shape into an even
    /// picture with no overlap.
    /// </summary>
    private void ForceLayout(RelationshipGraph g)
    {
        var idList = g.Nodes.Select(n => n.Id).ToList();
        var n = idList.Count;
        if (n == 0) return;
        var idToIndex = new Dictionary<string, int>(StringComparer.Ordinal);
        var px = new double[n]; var py = new double[n];
        // The seeding radius grows with the node count. For example, 10 nodes give area 90, and
        // node i sits at radius 90*sqrt((i+1)/10).
        var area = 50.0 + n * 4;                            // seeding radius grows with the node count
        for (var i = 0; i < n; i++)
        {
            idToIndex[idList[i]] = i;
            // 2.399963229 rad is the golden angle. Successive seeds never line up, and no two
            // start at the same point, so the first repulsion pass has no zero distances.
            var angle = i * 2.399963229;                    // golden-angle seeding: even, no overlap
            var r = area * Math.Sqrt((i + 1.0) / n);
            px[i] = Math.Cos(angle) * r; py[i] = Math.Sin(angle) * r;
        }
        // Self-edges and edges to nodes outside the graph are dropped, because the force loop
        // indexes by node position.
        var edges = new List<(int A, int B)>();
        foreach (var e in g.Edges)
            if (idToIndex.TryGetValue(e.SourceId, out var a) && idToIndex.TryGetValue(e.TargetId, out var b) && a != b)
                edges.Add((a, b));

        // No gravity here. Disconnected parts drift apart, limited only by the cooling.
        Relax(px, py, edges, k: 120, temp: area * 0.4, gravity: 0,
              iterations: 150, cool: 0.96);
        DeOverlap(px, py, 28, 26);                          // finish touching corners apart

        for (var i = 0; i < n; i++)
        {
            _pos[idList[i]] = new Point(px[i], py[i]);
        }
    }

    // ----- Fruchterman-Reingold core, shared by the force and constellation layouts. -----

    private static void Relax(double[] px, double[] py, List<(int A, int B)> edges, double k, double temp,
        double gravity, int iterations, double cool)
    {
        // Plain Fruchterman-Reingold. Every pair repels with k²/d, and every edge attracts with
        // d²/k, so an isolated pair settles near distance k. Each step is capped by temp, which
        // shrinks by the factor cool every iteration. Cost is O(n²) per iteration.
        var n = px.Length;
        var k2 = k * k;
        var fx = new double[n]; var fy = new double[n];
        for (var it = 0; it < iterations; it++)
        {
            Array.Clear(fx);
            Array.Clear(fy);

            // Every pair repels.
            for (var i = 0; i < n; i++)
                for (var j = i + 1; j < n; j++)
                {
                    var dx = px[i] - px[j]; var dy = py[i] - py[j];
                    var d2 = dx * dx + dy * dy;
                    // Almost-coincident pairs get a small nudge that is unique per i, so they
                    // separate in a definite direction instead of dividing by nearly zero.
                    if (d2 < 0.01) { dx = 0.1 + i * 0.001; dy = 0.1; d2 = dx * dx + dy * dy; }
                    var d = Math.Sqrt(d2);
                    var force = k2 / d;
                    var ux = dx / d * force; var uy = dy / d * force;
                    fx[i] += ux; fy[i] += uy;
                    fx[j] -= ux; fy[j] -= uy;
                }

            // Every edge pulls its ends together.
            foreach (var (a, b) in edges)
            {
                var dx = px[a] - px[b]; var dy = py[a] - py[b];
                var d = Math.Sqrt(dx * dx + dy * dy);
                // An edge whose ends coincide contributes nothing, rather than producing NaN.
                if (d < 0.01) continue;
                var force = d * d / k;
                var ux = dx / d * force; var uy = dy / d * force;
                fx[a] -= ux; fy[a] -= uy;
                fx[b] += ux; fy[b] += uy;
            }

            if (gravity > 0)
                for (var i = 0; i < n; i++) { fx[i] -= px[i] * gravity; fy[i] -= py[i] * gravity; }

            // Move each node along its force, capped by the current temperature.
            for (var i = 0; i < n; i++)
            {
                var f = Math.Sqrt(fx[i] * fx[i] + fy[i] * fy[i]);
                // A node with almost no net force does not move, which avoids dividing by a
                // near-zero length.
                if (f < 0.01) continue;
                var step = Math.Min(f, temp);
                px[i] += fx[i] / f * step;
                py[i] += fy[i] / f * step;
            }
            temp *= cool;
        }
    }

    /// <summary>Pushes overlapping boxes apart along their smaller overlap, for up to 60 passes.</summary>
    private static void DeOverlap(double[] px, double[] py, double padX = 72, double padY = 56)
    {
        // Two boxes overlap only when both the horizontal gap and the vertical gap are below the
        // box size plus padding. Each pair is separated along the axis with less overlap.
        var n = px.Length;
        var minDx = NodeW + padX; var minDy = NodeH + padY;
        for (var pass = 0; pass < 60; pass++)
        {
            var moved = false;
            for (var i = 0; i < n; i++)
                for (var j = i + 1; j < n; j++)
                {
                    var dx = px[j] - px[i]; var dy = py[j] - py[i];
                    var ox = minDx - Math.Abs(dx); var oy = minDy - Math.Abs(dy);
                    if (ox <= 0 || oy <= 0) continue;
                    moved = true;
                    if (ox < oy)
                    {
                        // Each box moves half the overlap plus 0.5, so the pair ends 1 unit clear.
                        // For example, ox=20 moves each box 10.5.
                        var push = ox / 2 + 0.5;
                        // Boxes that sit exactly on top of each other (dx==0) still separate: i
                        // moves negative and j moves positive.
                        var s = dx < 0 ? -1 : 1;
                        px[i] -= s * push; px[j] += s * push;
                    }
                    else
                    {
                        var push = oy / 2 + 0.5;
                        var s = dy < 0 ? -1 : 1;
                        py[i] -= s * push; py[j] += s * push;
                    }
                }
            // Stops early once a full pass moves nothing. After 60 passes, remaining overlaps are
            // left as they are.
            if (!moved) break;
        }
    }

    // ----- Grid / constellation layouts (#169). -----------------------------------

    /// <summary>
    /// Columns by layer, left to right. A laned graph stacks one band of
    /// columns per lane; otherwise the bands are placed by their predecessors.
    /// </summary>
    private void LayeredLayout(RelationshipGraph g)
    {
        // Negative layers are clamped to column 0.
        var rowH = 120.0;
        if (g.Nodes.Any(n => n.Lane > 0))
        {
            var colW = 328.0;
            var y = 0.0;
            foreach (var lane in g.Nodes.GroupBy(n => n.Lane).OrderBy(l => l.Key))
            {
                // Within a lane, each column is centred against the lane's tallest column, and a
                // lane's height is its tallest column plus a 1.4-row gap.
                var columns = lane.GroupBy(n => Math.Max(0, n.Layer)).OrderBy(c => c.Key).ToList();
                var tallest = columns.Max(c => c.Count());
                foreach (var column in columns)
                {
                    var col = column.OrderBy(n => n.Name, StringComparer.Ordinal).ToList();
                    var top = (tallest - col.Count) / 2.0 * rowH;
                    for (var i = 0; i < col.Count; i++)
                        _pos[col[i].Id] = new Point(column.Key * colW, y + top + i * rowH);
                }
                y += tallest * rowH + rowH * 1.4;
            }
            return;
        }
        LayeredBands(g, rowH);
    }

    /// <summary>
    /// One column per layer. After the first, each column sorts by the mean
    /// row of its already-placed predecessors, and heavy nodes get a column
    /// of their own beside it so they do not crowd the rest.
    /// </summary>
    private void LayeredBands(RelationshipGraph g, double rowH)
    {
        var ypos = new Dictionary<string, double>(StringComparer.Ordinal);
        // Predecessors are the sources of every edge into a node, of any kind.
        var predsOf = g.Edges.GroupBy(e => e.TargetId)
            .ToDictionary(gr => gr.Key, gr => gr.Select(e => e.SourceId).ToList(), StringComparer.Ordinal);
        var layers = g.Nodes.GroupBy(n => Math.Max(0, n.Layer)).OrderBy(l => l.Key).ToList();
        var degrees = GraphDegrees.Analyze(g.Edges, e => e.SourceId, e => e.TargetId);
        var cell = 568.0;
        var heavyGap = 358.0;
        var colX = 0.0;

        for (var i = 0; i < layers.Count; i++)
        {
            // The first column sorts by name. Later columns sort by the mean Y of predecessors
            // already placed, so columns must be filled left to right for ypos to hold those
            // values.
            var col = (i == 0
                ? layers[i].OrderBy(n => n.Name, StringComparer.Ordinal)
                : layers[i].OrderBy(MeanPredecessorY).ThenBy(n => n.Name, StringComparer.Ordinal)).ToList();
            var light = col.Where(n => !IsHeavy(n)).ToList();
            var heavy = col.Where(IsHeavy).ToList();
            Column(light, colX);
            if (heavy.Count > 0) Column(heavy, colX + heavyGap);
            // A column holding heavy nodes takes an extra 358 units, so the next layer clears the
            // side column.
            colX += (heavy.Count > 0 ? heavyGap : 0) + cell;
        }

        bool IsHeavy(RelNode n) => degrees.TryGetValue(n.Id, out var d) && d.IsHeavy;

        double MeanPredecessorY(RelNode n)
        {
            var ys = predsOf.GetValueOrDefault(n.Id)?.Where(ypos.ContainsKey).Select(p => ypos[p]).ToList();
            // A node with no placed predecessor gets MaxValue and sorts to the bottom of its
            // column, ordered by name among its peers.
            return ys is null || ys.Count <= 0 ? double.MaxValue : ys.Average();
        }

        void Column(List<RelNode> col, double x)
        {
            // Centres the column on y=0. For example, 3 nodes at rowH 120 sit at -120, 0 and 120.
            var top = -((col.Count - 1) / 2.0) * rowH;
            for (var i = 0; i < col.Count; i++)
            {
                var y = top + i * rowH;
                _pos[col[i].Id] = new Point(x, y);
                ypos[col[i].Id] = y;
            }
        }
    }

    /// <summary>
    /// One band per lane: the lane's layer-1 node as a hub with the rest on a
    /// ring around it, or a plain grid when the lane has no hub.
    /// </summary>
    private void SeparatedStars(RelationshipGraph g)
    {
        var rowH = 120.0;
        var slot = 254.0;       // arc length per spoke
        var laneGap = 156.0;
        var y = 0.0;
        foreach (var lane in g.Nodes.GroupBy(n => n.Lane).OrderBy(l => l.Key))
        {
            var members = lane.ToList();
            // The first node in the lane with Layer == 1 becomes the hub. Any other layer-1 node
            // becomes a spoke.
            var hub = members.FirstOrDefault(n => n.Layer == 1);
            if (hub is null)
            {
                // A lane without a hub is a grid about 1.8 times as wide as tall. For example, 5
                // members give ceil(sqrt(9)) = 3 columns.
                var cols = Math.Max(1, (int)Math.Ceiling(Math.Sqrt(members.Count * 1.8)));
                var cellW = 248.0;
                var ordered = members.OrderBy(n => n.Name, StringComparer.Ordinal).ToList();
                for (var i = 0; i < ordered.Count; i++)
                    _pos[ordered[i].Id] = new Point(i % cols * cellW, y + i / cols * rowH);
                // (count/cols + 1) rows are reserved. When the count divides evenly, this leaves
                // one spare row: 6 members in 3 columns reserve 3 rows.
                y += (ordered.Count / cols + 1) * rowH + laneGap;
                continue;
            }

            var spokes = members.Where(n => n.Id != hub.Id)
                .OrderBy(n => n.Layer).ThenBy(n => n.Name, StringComparer.Ordinal).ToList();
            if (spokes.Count == 0)
            {
                _pos[hub.Id] = new Point(0, y + NodeH / 2);
                y += rowH + laneGap;
                continue;
            }

            // The circumference gives each spoke 254 units of arc. For example, 10 spokes need
            // radius 10*254/2π ≈ 404.3. A small lane keeps the floor of 239.2.
            var radius = Math.Max(239.2, spokes.Count * slot / (2 * Math.PI));
            var cx = radius + NodeW / 2;
            var cy = y + radius + NodeH / 2;
            _pos[hub.Id] = new Point(cx, cy);
            for (var t = 0; t < spokes.Count; t++)
            {
                // The first spoke starts at π (left of the hub) and the rest follow the ring at
                // even angles.
                var angle = Math.PI + t * 2 * Math.PI / spokes.Count;
                _pos[spokes[t].Id] = new Point(cx + radius * Math.Cos(angle), cy + radius * Math.Sin(angle));
            }
            // The next lane starts below this ring, with laneGap between them.
            y = cy + radius + NodeH / 2 + laneGap;
        }
    }

    /// <summary>
    /// One cluster per layer, each laid out by its own force layout, placed
    /// left to right and centred vertically.
    /// </summary>
    private void ConstellationLayout(RelationshipGraph g)
    {
        // Each layer is laid out on its own. Clusters are packed left to right by their actual
        // width plus 548, and each is centred on y=0.
        var layers = g.Nodes.GroupBy(n => Math.Max(0, n.Layer)).OrderBy(l => l.Key).ToList();
        var gap = 548.0;
        var x = 0.0;
        foreach (var layer in layers)
        {
            var nodes = layer.OrderBy(n => n.Name, StringComparer.Ordinal).ToList();
            var (px, py) = ConstellationCluster(nodes, g.Edges);
            double minX = double.MaxValue, maxX = double.MinValue, minY = double.MaxValue, maxY = double.MinValue;
            for (var i = 0; i < nodes.Count; i++)
            {
                minX = Math.Min(minX, px[i]); maxX = Math.Max(maxX, px[i]);
                minY = Math.Min(minY, py[i]); maxY = Math.Max(maxY, py[i]);
            }
            // dx shifts the cluster so its leftmost box starts at the running x.
            var dx = x - minX;
            var dy = -(minY + maxY) / 2;
            for (var i = 0; i < nodes.Count; i++)
                _pos[nodes[i].Id] = new Point(px[i] + dx, py[i] + dy);
            x += maxX - minX + gap;
        }
    }

    /// <summary>
    /// One cluster's boxes, positioned by their own force layout - so its
    /// picture is the same however many other boxes happen to be on the
    /// field beside it.
    /// </summary>
    private static (double[] X, double[] Y) ConstellationCluster(List<RelNode> nodes, IReadOnlyList<RelEdge> edges)
    {
        var localPx = new double[nodes.Count];
        var localPy = new double[nodes.Count];
        if (nodes.Count == 0) return (localPx, localPy);

        var idx = new Dictionary<string, int>(StringComparer.Ordinal);
        for (var i = 0; i < nodes.Count; i++) idx[nodes[i].Id] = i;

        // Seeding grows faster than in ForceLayout (22 per node against 4), because k is 338 here,
        // not 120.
        var area = 90.0 + nodes.Count * 22;
        for (var i = 0; i < nodes.Count; i++)
        {
            var angle = i * 2.399963229;
            var r = area * Math.Sqrt((i + 1.0) / nodes.Count);
            localPx[i] = Math.Cos(angle) * r; localPy[i] = Math.Sin(angle) * r;
        }
        var localEdges = new List<(int A, int B)>();
        // Only edges with both ends in this cluster count. Links between layers do not pull
        // clusters together.
        foreach (var e in edges)
            if (idx.TryGetValue(e.SourceId, out var a) && idx.TryGetValue(e.TargetId, out var b) && a != b)
                localEdges.Add((a, b));

        // A long link length and some gravity keep a cluster compact but clear.
        Relax(localPx, localPy, localEdges, k: 338, temp: area * 0.35, gravity: 3,
              iterations: 320, cool: 0.985);
        // Default padding (72 x 56) is wider than ForceLayout's, to leave clear space between
        // boxes in a cluster.
        DeOverlap(localPx, localPy);
        return (localPx, localPy);
    }

    /// <summary>
    /// Which flow column a node belongs in, from its infrastructure kind or
    /// its symbol role.
    /// </summary>
    private static int FlowColumn(RelNode n)
    {
        switch (n.Kind)
        {
            case "infra:ui":
            case "infra:api":
                return 1;
        }
        if (n.Kind.StartsWith("infra:", StringComparison.Ordinal)) return 9;

        return n.Role switch
        {
            SymbolRole.Entry => 0,
            SymbolRole.Template => 0,
            SymbolRole.Component or SymbolRole.Service => 1,
            SymbolRole.Entity => 2,
            SymbolRole.Repository => 4,
            SymbolRole.Routing => 5,
            SymbolRole.Lifecycle => 7,
            _ => 6,
        };
    }

    private void GridLayout(RelationshipGraph g)
    {
        var ordered = BfsOrder(g);
        var n = ordered.Count;
        if (n == 0) return;
        // Columns are chosen about 1.7 times the rows. For example, 10 nodes give ceil(sqrt(17)) =
        // 5 columns and 2 rows, and the grid is centred on the origin.
        var cols = Math.Max(1, (int)Math.Ceiling(Math.Sqrt(n * 1.7)));   // slightly wider than tall
        var rows = (int)Math.Ceiling(n / (double)cols);
        var cellW = NodeW + 86; var cellH = NodeH + 78;
        var x0 = -(cols - 1) * cellW / 2.0; var y0 = -(rows - 1) * cellH / 2.0;
        for (var i = 0; i < n; i++)
        {
            var r = i / cols; var c = i % cols;
            _pos[ordered[i]] = new Point(x0 + c * cellW, y0 + r * cellH);
        }
    }

    /// <summary>
    /// Neighbour lists are undirected. The walk starts from the most-connected unseen node, and
    /// each node's neighbours are enqueued busiest first, so hubs and their neighbours end up near
    /// each other in the grid order. Every node appears exactly once, including isolated ones.
    /// </summary>
    private static List<string> BfsOrder(RelationshipGraph g)
    {
        var adj = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        foreach (var n in g.Nodes) adj[n.Id] = new List<string>();
        foreach (var e in g.Edges)
            if (adj.TryGetValue(e.SourceId, out var sl) && adj.TryGetValue(e.TargetId, out var tl)) { sl.Add(e.TargetId); tl.Add(e.SourceId); }
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var order = new List<string>(g.Nodes.Count);
        var q = new Queue<string>();
        foreach (var n in g.Nodes.Select(n => n.Id).OrderByDescending(id => adj[id].Count))
        {
            if (!seen.Add(n)) continue;
            q.Enqueue(n);
            while (q.Count > 0)
            {
                var cur = q.Dequeue(); order.Add(cur);
                foreach (var nb in adj[cur].OrderByDescending(x => adj[x].Count))
                    if (seen.Add(nb)) q.Enqueue(nb);
            }
        }
        return order;
    }

    public override void Render(DrawingContext ctx)
    {
        // Background and dot grid are drawn even with no graph, and the legend still appears in
        // that case.
        ctx.FillRectangle(CanvasBg, new Rect(Bounds.Size));
        DrawGrid(ctx);
        var g = Graph;
        if (g is null || g.Nodes.Count == 0)
        {
            DrawLegend(ctx);
            return;
        }
        // The fit runs inside Render, because Bounds is only known once the control is arranged.
        if (_needsFit && FitToView()) _needsFit = false;

        var whole = g.WholeProject;
        Point?[]? srcA = null, tgtA = null;
        // Label hit rectangles are rebuilt by every draw of the edges. In the highlight path the
        // edges are drawn once, so each label is added once.
        _labelHits.Clear();
        // Spread anchors are computed only for the whole-project picture. Other layouts clip a
        // straight line between box centres.
        if (whole) (srcA, tgtA) = ComputeAnchors(g);

        // Bends are used only for the free layout, and the whole-project picture always uses its
        // own curved routing.
        var curved = !whole && LayoutMode == RelationshipLayout.Free;

        void DrawEdges()
        {
            for (var i = 0; i < g.Edges.Count; i++)
            {
                var e = g.Edges[i];
                if (whole)
                {
                    if (srcA![i] is { } src && tgtA![i] is { } tgt)
                        DrawCurvedEdge(ctx, src, tgt, e);
                }
                else if (_pos.TryGetValue(e.SourceId, out var a) && _pos.TryGetValue(e.TargetId, out var b))
                {
                    DrawEdge(ctx, W2S(a), W2S(b), e, i, curved);
                }
            }
        }

        void DrawNodes()
        {
            foreach (var n in g.Nodes)
                if (_pos.TryGetValue(n.Id, out var wp))
                    DrawNode(ctx, W2S(wp), n);
        }

        var hl = ActiveHighlight();
        if (hl is null)
        {
            DrawEdges();
            DrawNodes();
        }
        else
        {
            // Everything dims; the highlighted node and its traffic are redrawn on top.
            var (hlEdges, hlNodes) = HighlightSets(g, hl);
            // Only a pinned highlight shows every neighbour's name. A hover shows just its own.
            var full = hl == _pinnedNode;
            // The dimmed pass draws everything, including the highlighted parts, which are then
            // drawn again at full strength by DrawHighlight.
            using (ctx.PushOpacity(HighlightDim))
            {
                DrawEdges();
                DrawNodes();
            }
            DrawHighlight(ctx, g, srcA, tgtA, curved, whole, hl, hlEdges, hlNodes, full);
        }

        // All-names mode yields to a highlight, which draws its own chips.
        if (_showAllNames && hl is null)
            DrawNameBadges(ctx, g, _ => true, hl, NameBadgeCap);

        // The empty case returned earlier, so this check always passes here.
        if (g.Nodes.Count > 0) DrawLegend(ctx);
    }

    private void DrawNameBadges(
        DrawingContext ctx,
        RelationshipGraph g,
        Func<RelNode, bool> wanted,
        string? hl,
        int cap)
    {
        // A box this far off screen is not going to be clicked, so it does
        // not count towards the note.
        var margin = NodeW * _scale;
        // Candidates are every box within one box width of the screen. Only those count as
        // on-screen for the note.
        var onScreen = new Rect(-margin, -margin, Bounds.Width + margin * 2, Bounds.Height + margin * 2);

        double hw = NodeW * _scale / 2, hh = NodeH * _scale / 2;
        var rects = new List<Rect>();      // where a box is, for a chip to dodge
        var chipRects = new List<Rect>();  // where an already-placed chip is
        var cand = new List<(Point Center, RelNode N, bool Onscreen)>();

        // Every box's rect, on or off screen, so a chip keeps clear of all of them.
        foreach (var n in g.Nodes)
        {
            if (!_pos.TryGetValue(n.Id, out var wp)) continue;
            var c = W2S(wp);
            rects.Add(new Rect(c.X - hw, c.Y - hh, hw * 2, hh * 2));
            // rects holds every placed box, not only the wanted ones, so chips dodge all boxes.
            if (wanted(n)) cand.Add((c, n, onScreen.Contains(c)));
        }

        // Names nearest the focused box are placed first, its own ahead of all.
        var anchor = cand.FirstOrDefault(t => t.N.Id == hl);
        // Without an anchor (no highlight, or the focus is not among the candidates) the order
        // stays as the graph's node order.
        if (anchor.N is not null)
            cand.Sort((a, b) => Dist2(a.Center, anchor.Center).CompareTo(Dist2(b.Center, anchor.Center)));

        var placed = new List<(Rect R, FormattedText Ft, Color C)>();
        var nearDeferred = 0;
        // The cap applies before placement, so candidates past it never claim a spot and count as
        // cut if they are on screen.
        foreach (var (c, n, onscreen) in cand.Take(cap))
        {
            var at = PlaceNameBadge(c, n, n.Id == hl, chipRects, rects);
            if (at is null)
            {
                if (onscreen) nearDeferred++;
                continue;
            }
            // Only on-screen chips are drawn; an off-screen one still claims its spot.
            if (onscreen) placed.Add(at.Value);
        }

        // Drawn last-placed first, so the earliest chips end on top.
        for (var k = placed.Count - 1; k >= 0; k--)
        {
            var (rect, ft, color) = placed[k];
            var pill = new RoundedRect(rect, rect.Height / 2);
            ctx.DrawRectangle(new ImmutableSolidColorBrush(color, NameBadgeFill),
                new Pen(new ImmutableSolidColorBrush(color), 1), pill);
            ctx.DrawText(ft, new Point(rect.X + 8, rect.Y + (rect.Height - ft.Height) / 2));
        }

        // Deferred is only what is visible but did not fit.
        var deferred = cand.Count(t => t.Onscreen) - placed.Count;
        LastNameBadges = (placed.Count, deferred);

        // Only claim a cut where a cut is true.
        if (deferred > 0)
        {
            // The note sits top-left at a fixed place and does not avoid LegendBottomOffset.
            var ft = Text($"+{deferred} more name(s) — zoom in to read them", 11, BadgeText, 320, FontWeight.SemiBold);
            const double pad = 8;
            var rect = new Rect(12, 12, ft.Width + pad * 2, ft.Height + (double)(pad));
            ctx.DrawRectangle(NameCapNoteBg, null, new RoundedRect(rect, 6));
            ctx.DrawText(ft,
                new Point(rect.X + pad, rect.Y + pad / 2));
        }
    }

    private string? ActiveHighlight()
    {
        // Hover takes precedence over the pin. An id no longer in the graph yields no highlight
        // rather than an empty one.
        var id = _hoverNode ?? _pinnedNode;
        return id is not null && Graph is { } g && g.Nodes.Any(n => n.Id == id) ? id : null;
    }

    /// <summary>Which edges and nodes the named node touches, either way - the focused node counts as one of its own neighbours.</summary>
    private static (HashSet<int> Edges, HashSet<string> Nodes) HighlightSets(RelationshipGraph g, string id)
    {
        // A self-edge is listed once, as outgoing.
        var edges = new HashSet<int>();
        var nodes = new HashSet<string>(StringComparer.Ordinal) { id };
        for (var i = 0; i < g.Edges.Count; i++)
        {
            var e = g.Edges[i];
            if (e.SourceId == id) { edges.Add(i); nodes.Add(e.TargetId); }
            else if (e.TargetId == id) { edges.Add(i); nodes.Add(e.SourceId); }
        }
        return (edges, nodes);
    }

    private void DrawHighlight(DrawingContext ctx, RelationshipGraph g,
        Point?[]? srcA, Point?[]? tgtA, bool curved, bool whole,
        string hl, HashSet<int> hlEdges, HashSet<string> hlNodes,
        bool full)
    {
        var hw = NodeW * _scale / 2; var hh = NodeH * _scale / 2;

        foreach (var i in hlEdges)
        {
            var e = g.Edges[i];
            // An edge is coloured outgoing when the highlighted node is its source, and incoming
            // otherwise.
            var color = e.SourceId == hl ? OutgoingColor : IncomingColor;
            // Whole-project anchors already sit on the box edges, so they skip ClipToBox.
            if (whole)
            {
                if (srcA![i] is { } src && tgtA![i] is { } tgt)
                    DrawEmphasisEdge(ctx, src, tgt, color, curved: true);
            }
            else if (_pos.TryGetValue(e.SourceId, out var a) && _pos.TryGetValue(e.TargetId, out var b))
            {
                var sc = W2S(a); var tc = W2S(b);
                // Clipped the same way as DrawEdge, so the emphasis line covers the dimmed line
                // exactly.
                DrawEmphasisEdge(ctx, ClipToBox(tc, sc, hw, hh), ClipToBox(sc, tc, hw, hh), color, curved);
            }
        }

        // Neighbour boxes are drawn again over the emphasis edges, so arrowheads end at box
        // borders and do not run across them.
        foreach (var n in g.Nodes)
            if (hlNodes.Contains(n.Id) && _pos.TryGetValue(n.Id, out var wp))
                DrawNode(ctx, W2S(wp), n);

        // Ring the node under the pointer (or the pinned one) in the selection color, on top.
        if (_pos.TryGetValue(hl, out var fp))
        {
            var c = W2S(fp);
            // The ring is 8 px larger than the box on each axis, so a gap of 4 px shows on every
            // side at any zoom.
            var pad = NodeW * _scale + 8; var padH = NodeH * _scale + 8;
            var ring = new Pen(new ImmutableSolidColorBrush(SelectionRing), 2.6);
            ctx.DrawRectangle(null, ring,
                new RoundedRect(new Rect(c.X - pad / 2, c.Y - padH / 2, pad, padH), 12 * _scale + 4));
        }

        // Name chips for the highlighted node (and, when pinned, its
        // neighbours), drawn last so they sit above the traffic - only while
        // the boxes are too small to read the names in them.
        if (_scale < NameBadgeMaxScale)
            DrawNameBadges(ctx, g, n => full ? hlNodes.Contains(n.Id) : n.Id == hl, hl, full ? NameBadgeCap : 1);
        DrawHighlightLegend(ctx);
    }

    /// <summary>Same line a base edge draws, but solid and coloured and drawn on top, so it reads through the dimming below it.</summary>
    private void DrawEmphasisEdge(DrawingContext ctx, Point a, Point b, Color color, bool curved)
    {
        var brush = new ImmutableSolidColorBrush(color);
        var pen = new Pen(brush, Math.Max(1.8, 2.8 * _scale));
        if (!curved) { ctx.DrawLine(pen, a, b); DrawArrow(ctx, a, b, brush); return; }

        // Same bulge the base pass used, so the emphasis line sits on top of the arrow under it.
        var dx = b.X - a.X; var dy = b.Y - a.Y;
        var len = Math.Sqrt(dx * dx + dy * dy);
        // Under 1.5 px there is no stable normal for the bend, so a straight line is drawn.
        if (len < 1.5) { ctx.DrawLine(pen, a, b); DrawArrow(ctx, a, b, brush); return; }
        var nx = -dy / len; var ny = dx / len;
        // Must match DrawCurvedEdge (44 and 0.15), not DrawEdge's bend (48 and 0.18), or the
        // emphasis will not lie over the base arrow.
        var curvature = Math.Min(44 * _scale, len * 0.15);
        var ctrl = new Point((a.X + b.X) / 2 + nx * curvature, (a.Y + b.Y) / 2 + ny * curvature);
        var geom = new StreamGeometry();
        using (var gc = geom.Open()) { gc.BeginFigure(a, false); gc.QuadraticBezierTo(ctrl, b); gc.EndFigure(false); }
        ctx.DrawGeometry(null, pen, geom);
        DrawArrow(ctx, ctrl, b, brush);
    }

    /// <summary>
    /// A name's chip at its node: the first of four offsets (above, below,
    /// right, left) no earlier chip covers, preferring one clear of every box
    /// as well; failing all of them, above anyway.
    /// </summary>
    private (Rect Rect, FormattedText Ft, Color C)? PlaceNameBadge(
        Point center, RelNode n, bool isFocus, List<Rect> badges, List<Rect> boxes)
    {
        // A nameless node gets no chip.
        if (string.IsNullOrEmpty(n.Name)) return null;

        // The focus chip uses the selection colour, and external symbols use a fixed blue, in
        // place of the kind colour.
        var c = isFocus ? SelectionRing
            : n.IsExternal ? Color.Parse("#5C85D6")      // external symbol
            : KindColor(StyleKind(n));
        var ft = Text(n.Name, 11.0, BadgeText, 260.0, FontWeight.SemiBold);
        // The chip is padded 8 px on each side and 3.5 px vertically. Chip size does not follow
        // the zoom, so names stay readable when the map is small.
        var h = ft.Height + 7;
        var w = ft.Width + 16;
        var left = center.X - w / 2;
        var hh = NodeH * _scale / 2.0;
        var hw = NodeW * _scale / 2.0;
        var above = center.Y - hh - h - 5;
        var onRight = center.X + hw + 4;
        var corners = new[]
        {
            new Rect(left, above, w, h),                                       // above
            new Rect(left, center.Y + hh + 5, w, h),                           // below
            new Rect(onRight, center.Y - h / 2, w, h),                         // right
            new Rect(center.X - hw - 4 - w, center.Y - h / 2, w, h),           // left
        };

        // The first pass keeps clear of boxes too; the second only of chips.
        foreach (var strict in new[] { true, false })
            foreach (var rect in corners)
            {
                if (badges.Any(p => p.Intersects(rect))) continue;   // dodge earlier chips
                if (strict && boxes.Any(p => p.Intersects(rect))) continue;   // and, at first, every box
                badges.Add(rect);
                return (rect, ft, c);
            }

        // Nothing free: it goes above anyway.
        var last = new Rect(left, above, w, h);
        // The forced chip is still recorded, so later chips avoid it.
        badges.Add(last);
        return (last, ft, c);
    }

    private static double Dist2(Point a, Point b) { var dx = a.X - b.X; var dy = a.Y - b.Y; return dx * dx + dy * dy; }

    /// <summary>Says how the two highlight colours read, once per highlighted view.</summary>
    private void DrawHighlightLegend(DrawingContext ctx)
    {
        if (Compact) return;
        (string Text, Color C)[] rows = [("this depends on  →", OutgoingColor), ("←  used by this", IncomingColor)];
        // The panel sits 170 px from the right edge, raised 42 px plus LegendBottomOffset,
        // matching the height of the kind legend on the left.
        var lh = rows.Length * 18 + 12; var right = Bounds.Width - 156 - 14; var top = Bounds.Height - lh - 42 - LegendBottomOffset;
        ctx.DrawRectangle(LabelBg, LabelPen, new RoundedRect(new Rect(right, top, 156, lh), 6));
        for (var i = 0; i < rows.Length; i++)
        {
            var y = top + 14 + i * 18;
            ctx.DrawLine(new Pen(new ImmutableSolidColorBrush(rows[i].C), 2.6), new Point(right + 12, y), new Point(right + 34, y));
            ctx.DrawText(Text(rows[i].Text, 11, EdgeLabelText, 110, FontWeight.Normal), new Point(right + 42, y - 8));
        }
    }

    private void DrawLegend(DrawingContext ctx)
    {
        if (Compact) return;

        // The diff key replaces the kind key: it shows a changed edge's change pens, and an
        // unchanged link keeps its kind pen.
        var rows = DiffLegend
            ? new (string Text, Pen Pen)[] { ("added connection", ChangePen(ChangeStatus.Added)), ("removed connection", ChangePen(ChangeStatus.Removed)), ("unchanged link", CallPen) }
            : new (string Text, Pen Pen)[] { ("calls", CallPen), ("inherits", InheritPen), ("contains", ContainPen), ("uses type", UsesPen), ("infrastructure", InfraPen) };

        var width = DiffLegend ? 168 : 130; var height = rows.Length * 18 + 12;
        var left = 12; var top = Bounds.Height - height - 42 - LegendBottomOffset;
        ctx.DrawRectangle(LabelBg, LabelPen, new RoundedRect(new Rect(left, top, width, height), 6));
        for (var i = 0; i < rows.Length; i++)
        {
            var y = top + 14 + i * 18;
            ctx.DrawLine(rows[i].Pen, new Point(left + 12, y), new Point(left + 36, y));
            ctx.DrawText(Text(rows[i].Text, 11, EdgeLabelText, width - 52, FontWeight.Normal), new Point(left + 44, y - 8));
        }
    }

    private void DrawGrid(DrawingContext ctx)
    {
        const double grid = 26;
        // 26 world units between dots, scaled with the zoom.
        var step = grid * _scale;
        // Below 8 px between dots the grid is skipped, so far zoom-outs do not fill with thousands
        // of dots.
        if (step < 8) return;
        // The modulo aligns the dots with the world origin, so the grid pans with the content. C#
        // % keeps the sign of the dividend, so a negative start leaves one column or row off
        // screen, which costs nothing visible.
        var startX = (Bounds.Width / 2 + _offset.X) % step;
        var startY = (Bounds.Height / 2 + _offset.Y) % step;
        for (var x = startX; x < Bounds.Width; x += step)
            for (var y = startY; y < Bounds.Height; y += step)
                ctx.FillRectangle(GridDot, new Rect(x - 0.8, y - 0.8, 1.6, 1.6));
    }

    private static bool IsLandmark(string kind) => NodeStyleCatalog.IsLandmark(kind);

    /// <summary>The kind a node's style is read from, per the shared style catalog.</summary>
    private static string StyleKind(RelNode n) => NodeStyleCatalog.StyleKind(n);

    private void DrawNode(DrawingContext ctx, Point center, RelNode n)
    {
        var kind = StyleKind(n);
        if (IsLandmark(kind)) { DrawLandmark(ctx, center, n, kind); return; }

        var w = NodeW * _scale; var h = NodeH * _scale;
        var rect = new Rect(center.X - w / 2, center.Y - h / 2, w, h);
        // A changed node takes its change colour over its kind colour, so the header tint, icon
        // and kind word all follow it.
        var annotated = n.Change != ChangeStatus.None;
        var baseColor = annotated ? ChangeColor(n.Change) : KindColor(kind);   // red/green/amber when changed
        // The gold focus ring wins over the change colour for the stroke, but a changed focus
        // keeps the thicker, possibly dashed change pen.
        var ring = new ImmutableSolidColorBrush(n.IsFocus ? Color.Parse("#D6B656") : baseColor);
        var pen = annotated
            ? new Pen(ring, 2.6) { DashStyle = n.Change == ChangeStatus.Removed ? RemovedDash : null }
            : new Pen(ring, n.IsFocus ? 2.6 : 1.4);
        var radius = 10 * _scale;

        ctx.DrawRectangle(NodeFill, pen, new RoundedRect(rect, radius));

        // Below 0.4 zoom, only a tinted body and a centred icon are drawn, since text would be
        // under legible size.
        if (_scale < 0.4)               // too small to hold a readable row label - body reads the kind instead
        {
            var bodyTint = new ImmutableSolidColorBrush(Color.FromArgb(0x33, baseColor.R, baseColor.G, baseColor.B));
            ctx.DrawRectangle(bodyTint, null, new RoundedRect(rect, radius));
            var glyphPx = Math.Min(w, h) * 0.5;
            // IconFor can return null, and the box is then drawn without a glyph.
            if (IconFor(kind, baseColor) is { } tiny)
                ctx.DrawImage(tiny, new Rect(center.X - glyphPx / 2, center.Y - glyphPx / 2, glyphPx, glyphPx));
            return;
        }

        // The header row is tinted with the kind's colour; the body stays
        // near-white so the labels have room.
        var pad = 12 * _scale; var titleH = 38 * _scale;
        var bodyTintBrush = new ImmutableSolidColorBrush(Color.FromArgb(0x1C, baseColor.R, baseColor.G, baseColor.B));
        ctx.DrawGeometry(bodyTintBrush, null, TopRoundedRect(new Rect(rect.X, rect.Y, w, titleH), radius));
        ctx.DrawLine(SeparatorPen, new Point(rect.X, rect.Y + titleH), new Point(rect.Right, rect.Y + titleH));

        // The kind's icon in the header.
        var iconSize = 22 * _scale;
        var iconRect = new Rect(rect.X + pad, rect.Y + (titleH - iconSize) / 2, iconSize, iconSize);
        if (IconFor(kind, baseColor) is { } glyph) ctx.DrawImage(glyph, iconRect);

        var labelX = iconRect.Right + 9 * _scale;
        var labelW = rect.Right - pad - labelX;
        ctx.DrawText(Text(n.Name, 12.5 * _scale, TextPrimary, labelW, FontWeight.SemiBold), new Point(labelX, rect.Y + 8 * _scale));

        // The kind's bare word, without its "prefix:".
        var colonAt = kind.IndexOf(':');
        // A kind with no colon is shown whole. For example, "infra:api" shows "API" and "model"
        // shows "MODEL".
        var bareKind = colonAt < 0 ? kind : kind[(colonAt + 1)..];
        var label = bareKind.ToUpperInvariant();
        ctx.DrawText(Text(label, 8.5 * _scale, new ImmutableSolidColorBrush(baseColor), labelW, FontWeight.Bold),
            new Point(labelX, rect.Y + 23 * _scale));             // second line under the name

        if (!n.IsExternal && n.Detail.Length > 0)                 // the symbol's "Class:method" signature
            ctx.DrawText(Text(n.Detail, 10.5 * _scale, DetailText, w - 2 * pad, FontWeight.Normal),
                new Point(rect.X + pad, rect.Y + titleH + 7 * _scale));

        if (!n.IsExternal && n.File is { } path)
        {
            // File name in a footer row.
            var by = rect.Bottom - 22 * _scale;
            ctx.DrawLine(SeparatorPen, new Point(rect.X + pad, by), new Point(rect.Right - pad, by));
            ctx.DrawText(Text(Path.GetFileName(path), 9.5 * _scale, TextMuted, w - 2 * pad, FontWeight.Normal),
                new Point(rect.X + pad, by + 5 * _scale));
        }

        // The mark is placed above the box's top-left corner, outside the box, so it reads against
        // the canvas rather than the box stroke.
        if (n.ChangeLabel.Length > 0 && _scale > 0.5)         // change mark, only when zoomed in enough to read
        {
            // A solid label: the mark must read against busy green/amber strokes.
            var badgeColor = ChangeColor(n.Change);
            var badgeBrush = new ImmutableSolidColorBrush(badgeColor);
            var badgeText = Text(n.ChangeLabel, 9 * _scale, BadgeText, w - 8 * _scale, FontWeight.SemiBold);
            var badgeHeight = 17 * _scale;
            var badgeWidth = badgeText.Width + 14 * _scale;
            var badgeX = rect.X;
            var badgeY = rect.Y - badgeHeight - 4 * _scale;
            var badgeRect = new Rect(badgeX, badgeY, badgeWidth, badgeHeight);
            ctx.DrawRectangle(badgeBrush, null, new RoundedRect(badgeRect, badgeHeight / 2));
            ctx.DrawText(badgeText,
                new Point(badgeX + 7 * _scale, badgeY + (badgeHeight - badgeText.Height) / 2));
        }
    }

    private static NodeSilhouette ShapeOf(string kind) => NodeStyleCatalog.Shape(kind);
    private void DrawLandmark(DrawingContext ctx, Point center, RelNode n, string kind)
    {
        var w = NodeW * _scale; var h = NodeH * _scale;
        var color = KindColor(kind);
        var fill = new ImmutableSolidColorBrush(Color.Parse(KindHex(kind).Fill));
        // The stroke never gets thinner than 1.1 px, so landmarks stay outlined when zoomed far
        // out.
        var pen = new Pen(new ImmutableSolidColorBrush(color), 2 * Math.Max(0.55, _scale));
        var shape = ShapeOf(kind);
        var bounds = new Rect(center.X - w / 2, center.Y - h / 2, w, h);
        // Round shapes use a square of the box height, which matches ComputeAnchors clipping user
        // and auth landmarks to NodeH.
        var round = new Rect(center.X - h / 2, center.Y - h / 2, h, h);
        switch (shape)
        {
            case NodeSilhouette.Circle:
                ctx.DrawEllipse(fill, pen, center, h / 2, h / 2);
                break;
            case NodeSilhouette.Stadium:
                ctx.DrawRectangle(fill, pen, new RoundedRect(bounds, h / 2));
                break;
            case NodeSilhouette.Cylinder:
                // The cylinder is 1.32 times the box height, so its caps extend above and below
                // the box slot.
                DrawCylinder(ctx, new Rect(center.X - w / 2, center.Y - h * 0.66, w, h * 1.32), fill, pen);
                break;
            case NodeSilhouette.Hexagon:
                ctx.DrawGeometry(fill, pen, Hexagon(bounds));
                break;
            case NodeSilhouette.Shield:
                ctx.DrawGeometry(fill, pen, Shield(round));
                break;
            case NodeSilhouette.External:
                var dashed = new Pen(new ImmutableSolidColorBrush(color), 2 * Math.Max(0.55, _scale)) { DashStyle = new DashStyle(new double[] { 4, 3 }, 0) };
                ctx.DrawRectangle(fill, dashed, new RoundedRect(bounds, 14 * _scale));
                break;
            default:
                ctx.DrawRectangle(fill, pen, new RoundedRect(bounds, 12 * _scale));
                break;
        }
        var icon = shape is NodeSilhouette.Circle or NodeSilhouette.Shield;
        var iconSize = 24 * _scale;
        // Circles and shields put the name below the shape and the icon centred. Other shapes
        // stack the icon over the name, unless the zoom is too small for the name, where the icon
        // is centred instead.
        var iconTop = icon ? center.Y - iconSize / 2 : center.Y - (_scale < 0.5 ? iconSize / 2 : iconSize + 1 * _scale);
        if (IconFor(kind, color) is { } glyph) ctx.DrawImage(glyph, new Rect(center.X - iconSize / 2, iconTop, iconSize, iconSize));
        if (_scale < 0.42) return;
        var title = Text(n.Name, 11.5 * _scale, TextPrimary, icon ? w * 1.4 : w * 0.9, FontWeight.SemiBold);
        var titleY = icon ? center.Y + h / 2 + 3 * _scale : iconTop + iconSize + 1 * _scale;
        ctx.DrawText(title, new Point(center.X - title.Width / 2, titleY));
        // The detail line shows when zoomed in, or at any zoom for a name carried by more than one
        // node, so duplicates can be told apart.
        if (!icon && n.Detail.Length > 0 && (_scale > 0.5 || _repeatedNames.Contains(n.Name)))
        { var detail = Text(n.Detail, 8.5 * _scale, new ImmutableSolidColorBrush(color), w * 0.9, FontWeight.Bold); ctx.DrawText(detail, new Point(center.X - detail.Width / 2, titleY + title.Height)); }
    }

    private void DrawCylinder(DrawingContext ctx, Rect r, IBrush? fill, Pen pen)
    {
        // The cap height is never under 2 px.
        var cap = Math.Max(2, r.Height * 0.22);
        var rx = r.Width / 2; var cx = r.Center.X; var top = r.Y + cap / 2; var bottom = r.Bottom - cap / 2;
        // The body is filled first, then the bottom ellipse, the sides and the top ellipse, so the
        // top rim covers the body fill and shows as a full ellipse.
        ctx.FillRectangle(fill!, new Rect(r.X, top, r.Width, bottom - top));
        ctx.DrawEllipse(fill, pen, new Point(cx, bottom), rx, cap / 2);
        ctx.DrawLine(pen, new Point(r.X, top), new Point(r.X, bottom));
        ctx.DrawLine(pen, new Point(r.Right, top), new Point(r.Right, bottom));
        ctx.DrawEllipse(fill, pen, new Point(cx, top), rx, cap / 2);
    }

    private static StreamGeometry Hexagon(Rect r)
    {
        // The slanted sides take 16% of the width at each end.
        var x = r.Width * 0.16; var cy = r.Center.Y;
        var geometry = new StreamGeometry(); using var gc = geometry.Open();
        gc.BeginFigure(new Point(r.X, cy), true);
        gc.LineTo(new Point(r.X + x, r.Y)); gc.LineTo(new Point(r.Right - x, r.Y));
        gc.LineTo(new Point(r.Right, cy)); gc.LineTo(new Point(r.Right - x, r.Bottom));
        gc.LineTo(new Point(r.X + x, r.Bottom)); gc.EndFigure(true);
        return geometry;
    }

    private static StreamGeometry Shield(Rect r)
    {
        // The straight sides run down 58% of the height, then taper to a point at the bottom
        // centre.
        var mid = r.Y + r.Height * 0.58;
        var geometry = new StreamGeometry(); using var gc = geometry.Open();
        gc.BeginFigure(new Point(r.X, r.Y), true); gc.LineTo(new Point(r.Right, r.Y)); gc.LineTo(new Point(r.Right, mid));
        gc.LineTo(new Point(r.Center.X, r.Bottom)); gc.LineTo(new Point(r.X, mid)); gc.EndFigure(true);
        return geometry;
    }

    // Icons are 96px Projektanker.Icons.Avalonia glyphs rendered to a RenderTargetBitmap, cached per kind.
    private RenderTargetBitmap? IconFor(string kind, Color color)
    {
        // The cache is keyed by kind alone, so the colour from the first request for a kind is the
        // one used afterwards.
        if (_iconCache.TryGetValue(kind, out var cached)) return cached;
        try
        {
            // Sized so the glyph fills the 96 px bitmap. The bitmap is scaled down when drawn, so
            // it stays sharp at any zoom up to its own size.
            var icon = new Projektanker.Icons.Avalonia.Icon { Value = KindGlyph(kind), FontSize = 78.72, Foreground = new ImmutableSolidColorBrush(color), Width = 96, Height = 96, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            icon.Measure(new Size(96, 96)); icon.Arrange(new Rect(0, 0, 96, 96));
            var bitmap = new RenderTargetBitmap(new PixelSize(96, 96), new Avalonia.Vector(96, 96));
            bitmap.Render(icon);
            _iconCache[kind] = bitmap;
            return bitmap;
        }
        catch { return null; }
    }

    /// <summary>
    /// FontAwesome glyph text for a node kind, via the shared kind-to-glyph
    /// vocabulary so every platform picks identical icons.
    /// </summary>
    private static string KindGlyph(string kind) => NodePalette.Glyph(kind);

    private static StreamGeometry TopRoundedRect(Rect r, double radius)
    {
        var g = new StreamGeometry();
        using var gc = g.Open();
        // Only the two top corners are rounded. The bottom joins the separator line with square
        // corners.
        gc.BeginFigure(new Point(r.X + radius, r.Y), true);
        gc.LineTo(new Point(r.Right - radius, r.Y));
        gc.ArcTo(new Point(r.Right, r.Y + radius), new Size(radius, radius), 0, false, SweepDirection.Clockwise);
        gc.LineTo(new Point(r.Right, r.Bottom));
        gc.LineTo(new Point(r.X, r.Bottom));
        gc.LineTo(new Point(r.X, r.Y + radius));
        gc.ArcTo(new Point(r.X + radius, r.Y), new Size(radius, radius), 0, false, SweepDirection.Clockwise);
        gc.EndFigure(true);
        return g;
    }
}
