/*
 * Detects Quart from the manifest or a "from quart" import and records it as web UI and API
 * server. In deep mode it collects routes through the shared decorator walk over parsed types.
 */
using NorlaRix.Core.Models;

namespace NorlaRix.Core.Stacks.Python.Quart;

/// <summary>Quart — the async twin of Flask.</summary>
internal sealed class QuartModule : IPythonModule
{
    private const int Cap = 400;

    public bool Matches(PythonContext ctx) =>
        ctx.Manifest.Contains("quart", StringComparison.OrdinalIgnoreCase)
        || ctx.Files.Any(f => f.Text.Contains("from quart", StringComparison.Ordinal));

    public IReadOnlyCollection<string> DispatchedMarkers { get; } = new[]
        { "before_request", "after_request", "errorhandler", "before_serving", "after_serving" };

    public FrameworkEntryPoints EntryPoints { get; } = new FrameworkEntryPoints
        { EntryFiles = new[] { "/app.py", "/main.py", "/asgi.py" } };

    public ReferenceVocabulary References { get; } = new ReferenceVocabulary
        { ViewRenderCalls = new[] { "render_template", "render_template_string" } };

    public void Contribute(PythonContext ctx, PythonModuleResult r)
    {
        StackSignal.EvalDeps(r.Surfaces, ctx.Manifest, Signals, Confidence.High);
        if (!ctx.Deep) return;

        // Quart decorators are app.route / app.get etc., covered by the shared walk
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // The same walk also runs for Sanic and Starlette when they match, each with a fresh seen
        // set, so the same routes can be appended again. The detector's Distinct later keeps one,
        // but the copies still count toward the shared 400 cap.
        PythonRoutes.FromDecorators(ctx.Types, r.Endpoints, seen, Cap);
    }

    private static readonly DepSignal[] Signals =
    {
        new("quart", ProjectSurface.WebUi | ProjectSurface.ApiServer, "Quart"),
    };
}
