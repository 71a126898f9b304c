/*
 * Detects Bottle from the manifest text or a bottle import in any file, and records its dependency
 * signal. In deep mode it turns route decorators on the parsed types into endpoints, capped at
 * 400.
 */
using NorlaRix.Core.Models;

namespace NorlaRix.Core.Stacks.Python.Bottle;

/// <summary>Bottle. @get/@post/@route decorators.</summary>
internal sealed class BottleModule : IPythonModule
{
    private const int Cap = 400;

    public bool Matches(PythonContext ctx) =>
        ctx.Manifest.Contains("bottle", StringComparison.OrdinalIgnoreCase) ||
        ctx.Files.Any(f => f.Text.Contains("import bottle", StringComparison.Ordinal)
                            || f.Text.Contains("from bottle", StringComparison.Ordinal));

    public void Contribute(PythonContext ctx, PythonModuleResult r)
    {
        StackSignal.EvalDeps(r.Surfaces, ctx.Manifest, Signals, Confidence.High);
        if (!ctx.Deep) return;
        // A fresh case-insensitive dedupe set is built on each call, so duplicate routes are
        // collapsed only within this pass.
        PythonRoutes.FromDecorators(ctx.Types, r.Endpoints, new HashSet<string>(StringComparer.OrdinalIgnoreCase), Cap);
    }

    static readonly DepSignal[] Signals =
        { new("bottle", ProjectSurface.WebUi | ProjectSurface.ApiServer, "Bottle") };

    public FrameworkEntryPoints EntryPoints { get; } = new()
    {
        EntryFiles = new[] { "/app.py", "/main.py", "/server.py" },
    };
}
