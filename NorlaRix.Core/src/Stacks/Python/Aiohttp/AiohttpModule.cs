/*
 * Detects aiohttp when any file mentions its web module and records its dependency signal. In deep
 * mode it extracts route registrations from files calling add_get, add_post or add_route. One
 * case-insensitive dedupe set is shared across all files, and extraction stops at 400 endpoints.
 */
using NorlaRix.Core.Models;

namespace NorlaRix.Core.Stacks.Python.Aiohttp;

/// <summary>aiohttp: router.add_get/add_post("/path", handler) — the module names the handler.</summary>
internal sealed class AiohttpModule : IPythonModule
{
    private const int Cap = 400;

    public bool Matches(PythonContext ctx) =>
        ctx.Files.Any(f => f.Text.Contains("aiohttp.web", StringComparison.Ordinal)
                            || f.Text.Contains("from aiohttp import web", StringComparison.Ordinal));

    public void Contribute(PythonContext ctx, PythonModuleResult r)
    {
        StackSignal.EvalDeps(r.Surfaces, ctx.Manifest, Signals, Confidence.High);
        if (!ctx.Deep) return;
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var f in ctx.Files)
        {
            // Once the cap is reached the file loop is left at once, so later files are not even
            // checked for registration calls.
            if (r.Endpoints.Count >= Cap) break;
            if (f.Text.Contains("add_get", StringComparison.Ordinal)
                || f.Text.Contains("add_post", StringComparison.Ordinal)
                || f.Text.Contains("add_route", StringComparison.Ordinal))
                PythonRoutes.RegistrationCalls(f.Text, f.Stem, r.Endpoints, seen, Cap, f.Path);
        }
    }

    /// <summary>
    /// One signal marks both the API-server and API-client surfaces, since the same package covers
    /// both roles.
    /// </summary>
    static readonly DepSignal[] Signals =
        { new("aiohttp", ProjectSurface.ApiServer | ProjectSurface.ApiClient, "aiohttp") };

    public FrameworkEntryPoints EntryPoints { get; } = new()
    {
        EntryFiles = new[] { "/main.py", "/app.py", "/server.py" },
    };
}
