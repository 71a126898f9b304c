namespace NorlaRix.Core.Stacks;

/// <summary>A frontend page route, unified across client routers and Nuxt file-based pages.</summary>
public sealed record PageRoute(string Path, string Component, string Framework, string SourceFile) : ISourceAttributed
{
    /// <summary>How the route was derived — see <see cref="Endpoint.Origin"/>.</summary>
    public PageRouteOrigin Origin { get; init; }

    /// <summary>
    /// The file `Component` resolves to, when it's a module path. It differs
    /// from <see cref="ISourceAttributed.SourceFile"/> — that's where the
    /// <i>route</i> came from — and it's what style, data and identifier
    /// analysis need, because they operate on the component, not on the route
    /// table that mentions it.
    /// </summary>
    public string ComponentFile { get; init; }

    /// <summary>
    /// Display form only. Origin, Framework and the file properties are left out, so routes
    /// differing only there print alike.
    /// </summary>
    public override string ToString() => $"{Path}  →  {Component}";
}
