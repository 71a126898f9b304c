/*
 * Detects Tornado from the manifest or an "import tornado" line and lists RequestHandler as an API
 * base. In deep mode it reads URL spec tuples from files that mention Handler.
 */
using NorlaRix.Core.Models;

namespace NorlaRix.Core.Stacks.Python.Tornado;

/// <summary>
/// Tornado — URL spec tuples that map a path to a <c>RequestHandler</c> subclass.
/// </summary>
internal sealed class TornadoModule : IPythonModule
{
    private const int Cap = 400;

    public bool Matches(PythonContext ctx) =>
        ctx.Manifest.Contains("tornado", StringComparison.OrdinalIgnoreCase)
        || ctx.Files.Any(f => f.Text.Contains("import tornado", StringComparison.Ordinal));

    public IReadOnlyCollection<string> DispatchedMarkers { get; } = new[]
        { "initialize", "prepare", "on_finish" };

    public InfraSeams Seams { get; } = new InfraSeams { ApiBases = new[] { "RequestHandler" } };

    public FrameworkEntryPoints EntryPoints { get; } = new FrameworkEntryPoints
        { EntryFiles = new[] { "/main.py", "/app.py", "/server.py" } };

    public void Contribute(PythonContext ctx, PythonModuleResult r)
    {
        StackSignal.EvalDeps(r.Surfaces, ctx.Manifest, Signals, Confidence.High);
        if (!ctx.Deep) return;

        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var file in ctx.Files)
        {
            if (r.Endpoints.Count >= Cap) break;
            // Pre-filter that matches TupleRoute, which only accepts a second tuple element ending
            // in Handler.
            if (file.Text.Contains("Handler", StringComparison.Ordinal))
            {
                // Each tuple becomes an ANY endpoint with a Django-style path; for example,
                // r"/items/(?P<id>\d+)/?$" gives "/items/:id" and r"/user/(\d+)" gives
                // "/user/:param".
                PythonRoutes.TupleRoutes(file.Text, r.Endpoints, seen, Cap, file.Path);
            }
        }
    }

    private static readonly DepSignal[] Signals =
    {
        new("tornado", ProjectSurface.ApiServer, "Tornado"),
    };
}
