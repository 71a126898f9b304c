/*
 * Reports Pyramid as a web UI and API server from the manifest. In deep mode it reads each file
 * that mentions add_route for config.add_route('name', '/path') calls and records every hit as an
 * ANY endpoint named after the route.
 */
using NorlaRix.Core.Models;

namespace NorlaRix.Core.Stacks.Python.Pyramid;

/// <summary>Pyramid — config.add_route plus view_config.</summary>
internal sealed class PyramidModule : IPythonModule
{
    private const int Cap = 400;

    /// <summary>
    /// Files is empty outside deep mode, so there only the case-insensitive manifest substring can
    /// match.
    /// </summary>
    public bool Matches(PythonContext ctx) =>
        ctx.Manifest.Contains("pyramid", StringComparison.OrdinalIgnoreCase)
        || ctx.Files.Any(f => f.Text.Contains("from pyramid", StringComparison.Ordinal));

    public IReadOnlyCollection<string> DispatchedMarkers { get; } = new[]
        { "view_config", "view_defaults", "subscriber" };

    public FrameworkEntryPoints EntryPoints { get; } = new FrameworkEntryPoints
        { EntryFiles = new[] { "/main.py", "/app.py", "/wsgi.py" } };

    public void Contribute(PythonContext ctx, PythonModuleResult r)
    {
        StackSignal.EvalDeps(r.Surfaces, ctx.Manifest, Signals, Confidence.High);
        if (!ctx.Deep) return;

        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var file in ctx.Files)
        {
            // r.Endpoints is the one list shared by all modules, so endpoints from earlier modules
            // count toward this 400.
            if (r.Endpoints.Count >= Cap) break;
            if (file.Text.Contains("add_route", StringComparison.Ordinal))
            {
                PythonRoutes.PyramidRoutes(file.Text, r.Endpoints, seen, Cap, file.Path);
            }
        }
    }

    private static readonly DepSignal[] Signals =
    {
        new("pyramid", ProjectSurface.WebUi | ProjectSurface.ApiServer, "Pyramid"),
    };
}
