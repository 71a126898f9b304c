using NorlaRix.Core.Models;
using System;
using System.Linq;

namespace NorlaRix.Core.Relationships;

/// <summary>
/// The flow as PROJECTED TRUTH: every node and edge in a view carries
/// the fact it was built from, so a click can open the page showing the ASSERTION - what the
/// detector saw, with where - next to the EXCERPT of the source it was grounded in.
/// What was SEEN; never why it is believed - confidence is not in the evidence yet.
/// </summary>
/// <remarks>
/// One projection serves every level (§3.23): levels differ in the entities they build, never in
/// the scheme that writes their facts.
/// </remarks>
public static class FlowPayload
{
    /// <summary>
    /// One flow view as the page consumes it: <c>{level, focus, focus_label, back,
    /// subject_bands, band, bands, total_bands, breadcrumb, app, nodes[{id, label, kind,
    /// style_kind, role, count, layer, lane, file, line, can_drill, is_subject, facts}],
    /// edges[{source, target, label?, facts?}]}</c>. <c>subject_bands</c> marks a separated
    /// view; <c>bands</c> is what the viewport window SELECTED when no single band was asked
    /// for; <c>total_bands</c> is the whole arrangement's width, the count of steps the reader
    /// walks from this level.
    /// </summary>
    /// <remarks>
    /// Lower-case keys: the page's convention (<c>atoms</c>, <c>related</c>), so this answer
    /// reads the same as every other.
    /// </remarks>
    public static object View(FlowView view, string focus, bool separated,
        int? band, object? collapsed = null, string? app = null, string? appLabel = null)
        => new
    {
        level = view.Level.ToString(), focus, focus_label = view.FocusLabel,
        back = collapsed,
        subject_bands = separated ? true : (bool?)null,
        band,
        bands = separated && band is null ? view.Bands : null,
        total_bands = view.BandCount == 0 ? (int?)null : view.BandCount,
        breadcrumb = ProjectFlow.Crumbs(focus, !string.IsNullOrEmpty(app) ? new AppCrumb(app, appLabel ?? app) : null)
            .Select(c => new { label = c.Label, focus = c.Focus }),
        app,
        nodes = view.Nodes.Select(n => new
        {
            id = n.Id, label = n.Label,
            kind = n.Kind.ToString(),
            // kind is the derived semantic kind; style_kind is an authored depiction fallback
            // for whatever the derived kinds don't depict, and role is the optional declared
            // landmark role, omitted when none is declared.
            style_kind = FlowView.StyleKindOf(n), role = n.Role == SymbolRole.Plain ? null : n.Role.ToString(),
            count = n.Count == 0 ? (int?)null : n.Count,
            // Position and provenance for the flow canvases: `layer` and `lane` place the node,
            // file/line let a node answer "go to source" without a second request. 0 means "the
            // evidence did not say", so the feature is OMITTED rather than leaked as a meaningless 0.
            layer = n.Layer, lane = n.Lane == 0 ? (int?)null : n.Lane,
            file = n.File, line = n.Line == 0 ? (int?)null : n.Line,
            // can_drill marks a node the NEXT level genuinely breaks into: picking one pivots
            // the whole view to it as the new focus. is_subject marks the single step split
            // into bands. Omitted on the false side, like every other cosmetic flag here.
            can_drill = n.CanDrill ? true : (bool?)null,
            is_subject = n.IsSubject ? true : (bool?)null,
            facts = n.Facts.Count == 0 ? null : n.Facts
        }),
        edges = view.Edges.Select(e => new
        {
            source = e.SourceId, target = e.TargetId,
            label = string.IsNullOrEmpty(e.Label) ? null : e.Label,
            facts = e.Facts.Count == 0 ? null : e.Facts
        })
    };

    /// <summary>
    /// The lane PALETTE (§3.13): the visual forms as ONE authored carrier, so the page reads
    /// every form off the same set rather than duplicating the hex tables in JavaScript.
    /// `key` is the string the page keys on: style_kind, else "role:"+role, else kind.
    /// </summary>
    public static object Palette()
        => new
    {
        key = "Use the node's 'style_kind' if present; otherwise 'role:' + role when role is set, else kind.",
        kinds = NodeStyleCatalog.Kinds.Select(k =>
        {
            // Each catalog kind carries its own fill and stroke pair here, so the page reads its
            // colours from this one palette and keeps no hex tables of its own.
            var (fill, stroke) = NodeStyleCatalog.Hex(k);
            // The entry's key is the catalog kind string itself, and the page matches it exactly
            // against what a node resolves to: style_kind, else "role:" plus role, else kind.
            // Renaming a catalog kind therefore needs the node side to change with it. The shape
            // name is lower-cased to follow the page's lower-case convention. landmark is sent
            // only as true and is null otherwise, the same omit-the-false-side rule View uses for
            // can_drill and is_subject.
            return new
            {
                key = k, fill, stroke,
                glyph = NodeStyleCatalog.Glyph(k),
                shape = NodeStyleCatalog.Shape(k).ToString().ToLowerInvariant(),
                landmark = NodeStyleCatalog.IsLandmark(k) ? true : (bool?)null,
            };
        }),
    };
}
