/*
 * Detects Django from the manifest, a manage.py in the scan or a django import, then records
 * signals for Django and its REST, Channels and Ninja add-ons. In deep mode it extracts models as
 * entities and collects dotted callables from settings files as dispatched names. It also parses
 * URL configurations from files containing path(, url( or .register(, and records classes named
 * like middleware. Route and middleware dedupe sets are case-insensitive and span all files.
 */
using System.Text.RegularExpressions;
using NorlaRix.Core.Models;

namespace NorlaRix.Core.Stacks.Python.Django;

/// <summary>
/// Django (models / views / urls / middleware). A hybrid: DB + Web + API on one unit.
/// </summary>
internal sealed class DjangoModule : IPythonModule
{
    private const int Cap = 400;

    public bool Matches(PythonContext ctx) =>
        ctx.Manifest.Contains("django", StringComparison.OrdinalIgnoreCase) ||
        ctx.Scan.Any("manage.py") ||
        ctx.Files.Any(f => f.Text.Contains("from django", StringComparison.Ordinal));

    public void Contribute(PythonContext ctx, PythonModuleResult r)
    {
        StackSignal.EvalDeps(r.Surfaces, ctx.Manifest, Signals, Confidence.High);
        if (!ctx.Deep) return;

        PythonEntities.Extract(ctx.Types, Entity, r.Entities, Cap);
        RegisteredBySettings(ctx, r);

        var routes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var seenMw = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var f in ctx.Files)
        {
            if (f.Text.Contains("path(", StringComparison.Ordinal)
                || f.Text.Contains("url(", StringComparison.Ordinal)
                || f.Text.Contains(".register(", StringComparison.Ordinal))
                PythonRoutes.DjangoUrls(f.Text, r.Endpoints, routes, Cap, f.Path);
            foreach (Match m in MiddlewareClass.Matches(f.Text))
            {
                // seenMw.Add runs before the cap test, so names keep being recorded as seen after
                // 200 middleware are stored, but no further entries are added.
                if (seenMw.Add(m.Groups[1].Value) && r.Middleware.Count < 200)
                    r.Middleware.Add(new MiddlewareInfo(m.Groups[1].Value, "middleware", "Django",
                        f.Path));
            }
        }
    }

    /// <summary>
    /// Dispatch seam: Django's settings callables — <c>"lib.vault.HCPVaultBackend.get_secrets"</c>
    /// under <c>*_BACKEND</c>/<c>HANDLERS/ENGINE</c> keys are CALLED by the framework, never
    /// by name, so our own graph sees them uncalled. Collected from the settings files only.
    /// </summary>
    private static void RegisteredBySettings(PythonContext ctx, PythonModuleResult r)
    {
        foreach (var f in ctx.Files)
        {
            // A file qualifies when its name starts with settings (settings.py, settings_prod.py)
            // or it lies under a settings directory; backslashes are turned into slashes first so
            // Windows paths match too.
            if (!Path.GetFileName(f.Path).StartsWith("settings", StringComparison.OrdinalIgnoreCase)
                && !f.Path.Replace('\\', '/').Contains("/settings/", StringComparison.OrdinalIgnoreCase))
                continue;
            foreach (Match m in SettingsCallable.Matches(f.Text))
            {
                // Group 2 is the final lowercase segment: "lib.vault.HCPVaultBackend.get_secrets"
                // yields get_secrets. Names shorter than three characters are skipped.
                var host = m.Groups[2].Value;
                if (host.Length >= 3 && r.DispatchedNames.Count < Cap) r.DispatchedNames.Add(host);
            }
        }
    }

    /// <summary>
    /// Matches a quoted dotted path of at least three segments whose last segment is lowercase; a
    /// path ending in a capitalised class name does not match. The key the string sits under is not
    /// examined.
    /// </summary>
    static readonly Regex SettingsCallable = new(
        @"[""']([a-zA-Z_][\w]*(?:\.[a-zA-Z_][\w]*)+)\.([a-z_][a-z0-9_]*)[""']", RegexOptions.Compiled);

    /// <summary>
    /// Classes based on Model are entities, calls starting with models. count as fields, and
    /// ForeignKey, OneToOneField and ManyToManyField map to relation kinds; other field types give
    /// no relation.
    /// </summary>
    static readonly PythonEntities.EntitySpec Entity = new()
    {
        Label = "Django", Bases = new[] { "Model" },
        IsFieldCall = c => c.StartsWith("models.", StringComparison.Ordinal),
        RelationKind = c => PythonEntities.Simple(c) switch
        {
            "ForeignKey" => "many-to-one",
            "OneToOneField" => "one-to-one",
            "ManyToManyField" => "many-to-many",
            _ => null,
        },
    };

    /// <summary>
    /// Captures only the class name, and only when it ends in Middleware; base classes are not
    /// checked.
    /// </summary>
    static readonly Regex MiddlewareClass = new(@"\bclass\s+(\w*Middleware)\b", RegexOptions.Compiled);

    static readonly DepSignal[] Signals =
    {
        new("django", ProjectSurface.WebUi | ProjectSurface.ApiServer | ProjectSurface.Database, "Django"),
        new("djangorestframework", ProjectSurface.ApiServer, "Django REST Framework"),
        new("rest_framework", ProjectSurface.ApiServer, "Django REST Framework"),
        new("django-channels", ProjectSurface.ApiServer, "Django Channels"),
        new("django-ninja", ProjectSurface.ApiServer, "Django Ninja"),
    };

    public IReadOnlyCollection<string> DispatchedMarkers { get; } = new[]
    {
        "receiver", "login_required", "permission_required", "require_http_methods",
        "require_GET", "require_POST", "api_view", "action",
    };

    /// <summary>
    /// Model marks DB classes, the view and viewset bases or api_view mark API classes, and the two
    /// mixins and two decorators mark auth.
    /// </summary>
    public InfraSeams Seams { get; } = new()
    {
        DbBases = new[] { "Model" },
        ApiBases = new[] { "APIView", "GenericAPIView", "ViewSet", "GenericViewSet", "ModelViewSet", "View" },
        ApiAnnotations = new[] { "api_view" },
        AuthBases = new[] { "LoginRequiredMixin", "PermissionRequiredMixin" },
        AuthAnnotations = new[] { "login_required", "permission_required" },
    };

    public FrameworkEntryPoints EntryPoints { get; } = new()
    {
        EntryFiles = new[] { "/manage.py", "/wsgi.py", "/asgi.py" },
        RouterFiles = new[] { "/urls.py" },
    };

    public ReferenceVocabulary References { get; } = new()
    {
        ViewRenderCalls = new[] { "render", "render_to_string", "TemplateResponse", "get_template" },
    };
}
