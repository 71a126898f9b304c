/*
 * Builds the read-only rows shown in Surfaces sections through four factories: routes, named
 * artifacts, stack evidence and entry points. Each factory supplies a display path, detail, kind
 * label and brush, an optional declaring file and path segments. The private constructor then
 * derives the relative file path and the file name. SearchText feeds section filtering, and
 * IsShared is left for the app scope to set.
 */
using Avalonia.Media;
using Avalonia.Media.Immutable;
using NorlaRix.Core.Stacks;

namespace NorlaRix.Desktop.ViewModels.Pages;

/// <summary>One row of a Surfaces section: a route, a named artifact, an integration or an entry point, and the file that declares it.</summary>
public sealed class SurfaceRowViewModel : IAppAttributed
{
    private SurfaceRowViewModel(string path, string detail, string kind, IBrush kindBrush, string? file, string root, IReadOnlyList<PathSegment> segments)
    {
        Path = path;
        Detail = detail;
        KindLabel = kind;
        KindBrush = kindBrush;
        // A row with no file keeps an empty AbsolutePath, which is how an app scope recognises
        // rows it cannot attribute.
        AbsolutePath = file ?? string.Empty;
        // Backslashes become forward slashes, so search and display use one separator on every
        // platform. FileName is then empty whenever there is no file.
        FilePath = file is { Length: > 0 } ? Display.RelativePath(file, root).Replace('\\', '/') : string.Empty;
        FileName = System.IO.Path.GetFileName(FilePath);
        PathSegments = segments;
    }

    public string Path { get; }
    public string Detail { get; }
    public string KindLabel { get; }
    public IBrush KindBrush { get; }
    public bool HasKind => KindLabel.Length > 0;
    public string AbsolutePath { get; }
    public string FilePath { get; }
    public string FileName { get; }
    public bool HasFile => FilePath.Length > 0;
    public IReadOnlyList<PathSegment> PathSegments { get; }
    public bool IsShared { get; set; }

    /// <summary>What the search box filters on: the route or name, its detail and its file.</summary>
    public string SearchText => $"{Path} {Detail} {FilePath}";

    /// <summary>
    /// A null method gives an empty kind label, so HasKind is false, and it takes the fallback
    /// brush. A null handler gives an empty detail.
    /// </summary>
    public static SurfaceRowViewModel ForRoute(string? method, string route, string? handler, string? file, string root) =>
        new(route, handler ?? string.Empty, method ?? string.Empty, BrushForVerb(method), file, root, Pages.PathSegments.Route(route));

    /// <summary>
    /// Named rows carry no kind label and a transparent brush, and show the whole name as one
    /// segment.
    /// </summary>
    public static SurfaceRowViewModel ForName(string name, string detail, string? file, string root) =>
        new(name, detail, string.Empty, Brushes.Transparent, file, root, [new PathSegment(name, false, false)]);

    /// <summary>
    /// Evidence rows name no file and no root. The confidence becomes the kind label, and the
    /// reasons are joined with "; ".
    /// </summary>
    public static SurfaceRowViewModel ForEvidence(SurfaceEvidence evidence) =>
        new(evidence.Surface.ToString(), string.Join("; ", evidence.Reasons), evidence.Confidence.ToString(),
            Tone("#64748B"), null, string.Empty, [new PathSegment(evidence.Surface.ToString(), false, false)]);

    public static SurfaceRowViewModel ForEntryPoint(EntryPoint entry, string root)
    {
        // The entry point is shown by its path relative to the root, and that relative path is
        // also its only segment.
        var relative = Display.RelativePath(entry.Path, root).Replace('\\', '/');
        return new(relative, entry.Detail, entry.Kind, Tone("#C2185B"), entry.Path, root, [new PathSegment(relative, false, false)]);
    }

    /// <summary>
    /// Verbs are compared after ToUpperInvariant, so "get" and "GET" match. PUT and PATCH share one
    /// tone, and null or unknown verbs get the same tone as evidence rows.
    /// </summary>
    public static IBrush BrushForVerb(string? method) => method?.ToUpperInvariant() switch
    {
        "GET" => Tone("#16A34A"),
        "POST" => Tone("#2563EB"),
        "PUT" or "PATCH" => Tone("#D97706"),
        "DELETE" => Tone("#DC2626"),
        _ => Tone("#64748B"),
    };

    /// <summary>
    /// A new immutable brush is created on every call.
    /// </summary>
    private static IBrush Tone(string hex) => new ImmutableSolidColorBrush(Color.Parse(hex));
}
