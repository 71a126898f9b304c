/*
 * Recognizes a FastAPI project and adds to a shared PythonModuleResult. Matches selects the
 * module, and Contribute always records server surfaces from the manifest. Only on a deep scan
 * does it also collect decorator routes from the parsed types, up to 400.
 */
using NorlaRix.Core.Models;
namespace NorlaRix.Core.Stacks.Python.FastApi;

internal sealed class FastApiModule : IPythonModule
{
    /// <summary>
    /// Both tests look for substrings, so any manifest entry containing fastapi in any case selects
    /// the module; the import test is case-sensitive.
    /// </summary>
    public bool Matches(PythonContext ctx) =>
        ctx.Manifest.Contains("fastapi", StringComparison.OrdinalIgnoreCase)
        || ctx.Files.Any(f => f.Text.Contains("from fastapi", StringComparison.Ordinal));

    private const int Cap = 400;
    private static readonly DepSignal[] Signals =
    [
        new("fastapi", ProjectSurface.ApiServer, "FastAPI"),
        new("uvicorn", ProjectSurface.ApiServer),
        new("gunicorn", ProjectSurface.ApiServer),
        new("hypercorn", ProjectSurface.ApiServer),
    ];

    public IReadOnlyCollection<string> DispatchedMarkers { get; } =
        ["on_event", "middleware", "exception_handler", "websocket"];

    public FrameworkEntryPoints EntryPoints { get; } = new()
    {
        EntryFiles = ["/main.py", "/app.py", "/asgi.py"],
    };

    public void Contribute(PythonContext ctx, PythonModuleResult r)
    {
        StackSignal.EvalDeps(r.Surfaces, ctx.Manifest, Signals, Confidence.High);
        // Shallow scans stop here, so endpoints are only gathered when Deep is set.
        if (!ctx.Deep) return;
        PythonRoutes.FromDecorators(ctx.Types, r.Endpoints,
            new HashSet<string>(StringComparer.OrdinalIgnoreCase), Cap);
    }
}
