/*
 * Recognizes Flask projects and adds to a PythonModuleResult: dependency signals first, then
 * decorator routes only on a deep scan. The marker, entry-file and view-render lists hold Flask
 * names for the code that reads these properties.
 */
using NorlaRix.Core.Models;
namespace NorlaRix.Core.Stacks.Python.Flask;

internal sealed class FlaskModule : IPythonModule
{
    /// <summary>
    /// The manifest test is a substring match, so a manifest listing only flask-login already
    /// selects this module.
    /// </summary>
    public bool Matches(PythonContext ctx) =>
        ctx.Manifest.Contains("flask", StringComparison.OrdinalIgnoreCase)
        || ctx.Files.Any(f => f.Text.Contains("from flask", StringComparison.Ordinal));

    private const int Cap = 400;
    private static readonly DepSignal[] Signals =
    [
        new("flask", ProjectSurface.WebUi | ProjectSurface.ApiServer, "Flask"),
        new("flask-restful", ProjectSurface.ApiServer, "Flask-RESTful"),
        new("flask-restx", ProjectSurface.ApiServer, "Flask-RESTX"),
        new("flask-sqlalchemy", ProjectSurface.Database, "Flask-SQLAlchemy"),
        new("flask-login", ProjectSurface.Auth, "Flask-Login"),
        new("flask-jwt", ProjectSurface.Auth, "Flask-JWT"),
        new("flask-migrate", ProjectSurface.Database),
    ];

    public IReadOnlyCollection<string> DispatchedMarkers { get; } =
        ["before_request", "after_request", "teardown_request",
         "before_first_request", "errorhandler", "context_processor",
         "template_filter", "cli"];

    public FrameworkEntryPoints EntryPoints { get; } = new()
    {
        EntryFiles = ["/app.py", "/wsgi.py", "/main.py", "/application.py"],
    };

    public ReferenceVocabulary References { get; } = new()
    {
        ViewRenderCalls = ["render_template", "render_template_string"],
    };

    public void Contribute(PythonContext ctx, PythonModuleResult r)
    {
        StackSignal.EvalDeps(r.Surfaces, ctx.Manifest, Signals, Confidence.High);
        if (!ctx.Deep) return;
        // A new case-insensitive set is passed on every call, so nothing recorded in it by an
        // earlier call carries over.
        PythonRoutes.FromDecorators(ctx.Types, r.Endpoints,
            new HashSet<string>(StringComparer.OrdinalIgnoreCase), Cap);
    }
}
