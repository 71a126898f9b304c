/*
 * Recognizes Litestar projects, including the Starlite name, and marks them as API servers from
 * the manifest. On deep scans it collects decorator routes from the parsed types, capped at 400.
 */
using NorlaRix.Core.Models;
namespace NorlaRix.Core.Stacks.Python.Litestar;

internal sealed class LitestarModule : IPythonModule
{
    /// <summary>
    /// Either name in the manifest, or an import of either in any file, selects the module; the
    /// import checks are case-sensitive.
    /// </summary>
    public bool Matches(PythonContext ctx) =>
        ctx.Manifest.Contains("litestar", StringComparison.OrdinalIgnoreCase)
        || ctx.Manifest.Contains("starlite", StringComparison.OrdinalIgnoreCase)
        || ctx.Files.Any(f => f.Text.Contains("from litestar", StringComparison.Ordinal)
            || f.Text.Contains("from starlite", StringComparison.Ordinal));

    private const int Cap = 400;
    private static readonly DepSignal[] Signals =
    [
        new("litestar", ProjectSurface.ApiServer, "Litestar"),
        new("starlite", ProjectSurface.ApiServer, "Starlite"),
    ];

    public FrameworkEntryPoints EntryPoints { get; } = new()
    {
        EntryFiles = ["/main.py", "/app.py", "/asgi.py"],
    };

    public void Contribute(PythonContext ctx, PythonModuleResult r)
    {
        StackSignal.EvalDeps(r.Surfaces, ctx.Manifest, Signals, Confidence.High);
        if (!ctx.Deep) return;
        PythonRoutes.FromDecorators(ctx.Types, r.Endpoints,
            new HashSet<string>(StringComparer.OrdinalIgnoreCase), Cap);
    }
}
