/*
 * Detects Sanic from the manifest or a "from sanic" import and records it as an API server only.
 * In deep mode it reuses the shared decorator walk over parsed types for its routes.
 */
using NorlaRix.Core.Models;

namespace NorlaRix.Core.Stacks.Python.Sanic;

/// <summary>Sanic — app.route and verb decorators.</summary>
internal sealed class SanicModule : IPythonModule
{
    private const int Cap = 400;

    public bool Matches(PythonContext ctx) =>
        ctx.Manifest.Contains("sanic", StringComparison.OrdinalIgnoreCase)
        || ctx.Files.Any(f => f.Text.Contains("from sanic", StringComparison.Ordinal));

    public IReadOnlyCollection<string> DispatchedMarkers { get; } = new[]
        { "middleware", "listener", "signal" };

    public FrameworkEntryPoints EntryPoints { get; } = new FrameworkEntryPoints
        { EntryFiles = new[] { "/main.py", "/app.py", "/server.py" } };

    public void Contribute(PythonContext ctx, PythonModuleResult r)
    {
        StackSignal.EvalDeps(r.Surfaces, ctx.Manifest, Signals, Confidence.High);
        // The dependency signal is recorded even in shallow mode; routes need deep mode, although
        // the walk reads ctx.Types rather than file text.
        if (!ctx.Deep) return;

        // Sanic decorators are app.route / app.get etc., covered by the shared walk
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        PythonRoutes.FromDecorators(ctx.Types, r.Endpoints, seen, Cap);
    }

    private static readonly DepSignal[] Signals =
    {
        new("sanic", ProjectSurface.ApiServer, "Sanic"),
    };
}
