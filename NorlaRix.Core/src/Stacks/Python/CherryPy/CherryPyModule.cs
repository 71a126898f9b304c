using NorlaRix.Core.Models;

namespace NorlaRix.Core.Stacks.Python.CherryPy;

/// <summary>
/// CherryPy: the object tree IS the URL map (<c>root.api.v1.items.get</c>); exposed handlers are
/// claimed through the dispatch markers.
/// </summary>
internal sealed class CherryPyModule : IPythonModule
{
    public bool Matches(PythonContext ctx) =>
        ctx.Manifest.Contains("cherrypy", StringComparison.OrdinalIgnoreCase) ||
        ctx.Files.Any(f => f.Text.Contains("import cherrypy", StringComparison.Ordinal));

    /// <summary>
    /// Only dependency signals are recorded; there is no deep pass, because routes come from the
    /// object tree, not from registration calls.
    /// </summary>
    public void Contribute(PythonContext ctx, PythonModuleResult r) =>
        StackSignal.EvalDeps(r.Surfaces, ctx.Manifest, Signals, Confidence.High);

    static readonly DepSignal[] Signals =
        { new("cherrypy", ProjectSurface.WebUi | ProjectSurface.ApiServer, "CherryPy") };

    /// <summary>
    /// CherryPy invokes exposed methods and index as URL handlers, so they are claimed as
    /// dispatched.
    /// </summary>
    public IReadOnlyCollection<string> DispatchedMarkers { get; } = new[] { "expose", "index" };

    public FrameworkEntryPoints EntryPoints { get; } = new()
    {
        EntryFiles = new[] { "/app.py", "/main.py", "/server.py" },
    };
}
