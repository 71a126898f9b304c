/*
 * Detects Falcon from the manifest or an import and records its API-server signal. In deep mode it
 * reads route registrations from files that call add_route, sharing one case-insensitive dedupe
 * set and stopping at 400 endpoints. Handler methods are not named here; the on_get-style
 * responder names in the dispatched markers cover them.
 */
using NorlaRix.Core.Models;

namespace NorlaRix.Core.Stacks.Python.Falcon;

/// <summary>
/// Falcon. The module ONLY routes — it names no view methods, so <c>on_get</c> &amp; co. must be
/// claimed by a dispatch seam.
/// </summary>
internal sealed class FalconModule : IPythonModule
{
    private const int Cap = 400;

    public bool Matches(PythonContext ctx) =>
        ctx.Manifest.Contains("falcon", StringComparison.OrdinalIgnoreCase) ||
        ctx.Files.Any(f => f.Text.Contains("import falcon", StringComparison.Ordinal));

    public void Contribute(PythonContext ctx, PythonModuleResult r)
    {
        StackSignal.EvalDeps(r.Surfaces, ctx.Manifest, Signals, Confidence.High);
        if (!ctx.Deep) return;
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var f in ctx.Files)
        {
            // When the cap is reached, files are skipped rather than the loop being left, so every
            // file is still visited but nothing more is added.
            if (r.Endpoints.Count >= Cap || !f.Text.Contains("add_route", StringComparison.Ordinal)) continue;
            PythonRoutes.RegistrationCalls(f.Text, f.Stem, r.Endpoints, seen, Cap, f.Path);
        }
    }

    static readonly DepSignal[] Signals =
        { new("falcon", ProjectSurface.ApiServer, "Falcon") };

    public IReadOnlyCollection<string> DispatchedMarkers { get; } = new[]
    {
        "on_get", "on_post", "on_put", "on_delete", "on_patch", "on_head", "on_options",
    };

    public FrameworkEntryPoints EntryPoints { get; } = new()
    {
        EntryFiles = new[] { "/app.py", "/main.py", "/wsgi.py", "/asgi.py" },
    };
}
