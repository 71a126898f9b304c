/*
 * Detects Starlette from the manifest or a "from starlette" import. In deep mode it gathers routes
 * in two passes: from decorators on parsed types, then from Route/WebSocketRoute calls in the
 * stripped file text.
 */
using NorlaRix.Core.Models;

namespace NorlaRix.Core.Stacks.Python.Starlette;

/// <summary>Starlette — decorators plus Route/WebSocketRoute objects.</summary>
internal sealed class StarletteModule : IPythonModule
{
    private const int Cap = 400;

    public bool Matches(PythonContext ctx) =>
        ctx.Manifest.Contains("starlette", StringComparison.OrdinalIgnoreCase)
        || ctx.Files.Any(f => f.Text.Contains("from starlette", StringComparison.Ordinal));

    public IReadOnlyCollection<string> DispatchedMarkers { get; } = new[]
        { "on_event", "middleware" };

    public FrameworkEntryPoints EntryPoints { get; } = new FrameworkEntryPoints
        { EntryFiles = new[] { "/main.py", "/app.py", "/asgi.py" } };

    public void Contribute(PythonContext ctx, PythonModuleResult r)
    {
        StackSignal.EvalDeps(r.Surfaces, ctx.Manifest, Signals, Confidence.High);
        if (!ctx.Deep) return;

        // Shared by both passes, so a route the decorator walk already added is handed to
        // RouteObjects as seen.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        PythonRoutes.FromDecorators(ctx.Types, r.Endpoints, seen, Cap);
        foreach (var file in ctx.Files)
        {
            if (r.Endpoints.Count >= Cap) break;
            // "Route(" also matches "WebSocketRoute(", so one check selects files for both shapes.
            // A Route with no methods= in the next 260 characters is recorded as GET.
            if (file.Text.Contains("Route(", StringComparison.Ordinal))
            {
                PythonRoutes.RouteObjects(file.Text, r.Endpoints, seen, Cap, file.Path);
            }
        }
    }

    private static readonly DepSignal[] Signals =
    {
        new("starlette", ProjectSurface.ApiServer, "Starlette"),
    };
}
