/*
 * Contributes Laravel facts to a PhpModuleResult. Dependency signals and a Blade web-UI surface
 * are added on every call, whenever templates exist. In deep mode it also runs worker detection
 * and then reads each scanned file for route endpoints, Eloquent entities and middleware. All of
 * this is found with regexes. A route's handler is searched in the text just after its path
 * literal, and resource routes expand into fixed action lists. One dedup set for routes and one
 * for middleware span all files in a call, while entities are deduplicated by class name.
 */
using System.Text.RegularExpressions;
using NorlaRix.Core.Abstractions;
using NorlaRix.Core.Models;

namespace NorlaRix.Core.Stacks.Php.Laravel;

/// <summary>
/// Laravel (and Lumen / standalone Eloquent) detection: routes come from the route files
/// (<c>Route::get</c>, <c>Route::match</c>, <c>Route::resource</c>), Eloquent models yield their
/// fillable fields and relations (<c>$this->hasMany(X::class)</c>), and middleware is taken from
/// <c>->middleware(...)</c> calls and from <c>$next</c>-driven <c>handle()</c> classes under a
/// <c>Middleware</c> folder.
/// </summary>
internal sealed class LaravelModule : IPhpModule
{
    /// <summary>
    /// Endpoint ceiling, checked before a file is scanned and also passed to RouteText.AddEndpoint.
    /// </summary>
    private const int Cap = 300;

    /// <summary>
    /// Group 1 is the verb, group 2 the opening quote and group 3 the path; the \2 backreference
    /// forces the quotes to match.
    /// </summary>
    private static readonly Regex Verb = new(
        @"Route::(get|post|put|patch|delete|options|any)\s*\(\s*(['""])([^'""]+)\2",
        RegexOptions.Compiled);
    /// <summary>
    /// Group 1 holds the raw text inside the verb array, which RouteText.HttpVerbs later splits
    /// into separate verbs.
    /// </summary>
    private static readonly Regex MatchVerb = new(
        @"Route::match\s*\(\s*\[([^\]]*)\]\s*,\s*(['""])([^'""]+)\2",
        RegexOptions.Compiled);
    private static readonly Regex Resource = new(
        @"Route::(apiResource|resource)\s*\(\s*(['""])([^'""]+)\2",
        RegexOptions.Compiled);
    /// <summary>
    /// The [Controller::class, 'method'] handler form: group 1 is the class, group 3 the method
    /// name.
    /// </summary>
    private static readonly Regex HandlerArr = new(
        @"\[\s*([\w\\]+)::class\s*,\s*(['""])(\w+)\2", RegexOptions.Compiled);
    /// <summary>
    /// The 'Controller@method' string handler form: group 2 is the class, group 3 the method.
    /// </summary>
    private static readonly Regex HandlerStr = new(
        @"(['""])([\w\\]+)@(\w+)\1", RegexOptions.Compiled);

    /// <summary>
    /// Eloquent only uses the first class in a file that matches this.
    /// </summary>
    private static readonly Regex EloquentClass = new(
        @"class\s+(\w+)\s+extends\s+(?:Model|Authenticatable|Pivot|Eloquent)\b", RegexOptions.Compiled);
    private static readonly Regex Relation = new(
        @"\$this->(hasMany|belongsToMany|belongsTo|hasOne|morphMany|morphOne|morphToMany|hasManyThrough|hasOneThrough)\s*\(\s*([\w\\]+)::class",
        RegexOptions.Compiled);
    private static readonly Regex Fillable = new(
        @"\$fillable\s*=\s*\[([^\]]*)\]", RegexOptions.Compiled | RegexOptions.Singleline);
    private static readonly Regex QuotedItem = new(@"(['""])([^'""]+)\1", RegexOptions.Compiled);

    /// <summary>
    /// Group 1 is either a bracketed list or a single quoted name, and QuotedItem then pulls each
    /// name out of it.
    /// </summary>
    private static readonly Regex Applied = new(
        @"->middleware\s*\(\s*(\[[^\]]*\]|(['""])[^'""]+\2)", RegexOptions.Compiled);
    private static readonly Regex ClassName = new(@"class\s+(\w+)", RegexOptions.Compiled);
    /// <summary>
    /// A handle method whose parameters include "Closure $next" marks the class as middleware.
    /// </summary>
    private static readonly Regex Handle = new(
        @"function\s+handle\s*\([^)]*Closure\s+\$next", RegexOptions.Compiled);

    /// <summary>
    /// A case-insensitive substring hit on any of the three package names in the composer text
    /// activates the module.
    /// </summary>
    public bool Matches(PhpContext ctx) =>
        ctx.Composer.Contains("laravel/framework", StringComparison.OrdinalIgnoreCase)
        || ctx.Composer.Contains("laravel/lumen-framework", StringComparison.OrdinalIgnoreCase)
        || ctx.Composer.Contains("illuminate/database", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Base types passed to PhpWorkers.Detect for recognising queued jobs and console commands.
    /// </summary>
    private static readonly PhpWorkers.Vocabulary Workers = new()
    {
        JobBases = ["ShouldQueue", "ShouldQueueAfterCommit"],
        CommandBases = ["Command", "GeneratorCommand"],
    };

    public void Contribute(PhpContext ctx, PhpModuleResult r)
    {
        // Runs in both shallow and deep modes, before the Deep check.
        StackSignal.EvalDeps(r.Surfaces, ctx.Composer, Signals, Confidence.High);
        if (ctx.Scan.Any("*.blade.php"))
        {
            r.Surfaces.Add(ProjectSurface.WebUi, Confidence.Medium, ".blade.php views");
            r.Surfaces.Framework("Blade");
        }
        // Everything below reads file contents and runs only in deep mode.
        if (!ctx.Deep)
        {
            return;
        }

        PhpWorkers.Detect(ctx, r, Workers);

        // Both sets are shared by every file in this call, so duplicates are suppressed across
        // files and not just within one.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var seenMw = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (ScannedFile file in ctx.Files)
        {
            // The cheap "Route::" substring test skips the regex work on files without route
            // calls, and once the cap is reached no further files are scanned for routes.
            if (r.Endpoints.Count < Cap && file.Text.Contains("Route::", StringComparison.Ordinal))
            {
                Routes(file, r.Endpoints, seen);
            }
            Eloquent(file.Text, r.Entities, file.Path);
            Middleware(file, r.Middleware, seenMw);
        }
    }

    private static void Routes(ScannedFile file, List<Endpoint> into, HashSet<string> seen)
    {
        string src = file.Text;
        // Routes in a file named "api.php" get an "api" prefix through RouteText.Combine; other
        // files get none.
        string prefix = file.Name.Equals("api.php", StringComparison.OrdinalIgnoreCase) ? "api" : string.Empty;

        foreach (Match m in Verb.Matches(src))
        {
            // The handler is looked for in the text that starts right after the matched path
            // literal.
            RouteText.AddEndpoint(into, seen, Cap,
                m.Groups[1].Value.ToUpperInvariant(),
                RouteText.Combine(prefix, m.Groups[3].Value),
                Handler(src, m.Index + m.Length),
                file.Path, EndpointOrigin.RouteTable);
        }
        foreach (Match m in MatchVerb.Matches(src))
        {
            string route = RouteText.Combine(prefix, m.Groups[3].Value);
            // One endpoint is added per verb listed in the match array.
            foreach (string method in RouteText.HttpVerbs(m.Groups[1].Value))
            {
                RouteText.AddEndpoint(into, seen, Cap, method, route,
                    Handler(src, m.Index + m.Length), file.Path, EndpointOrigin.RouteTable);
            }
        }
        foreach (Match m in Resource.Matches(src))
        {
            // apiResource leaves out the create and edit form routes, as ResourceRoutes shows.
            bool api = m.Groups[1].Value.Equals("apiResource", StringComparison.OrdinalIgnoreCase);
            // Trimming slashes stops doubled separators, e.g. "/photos/" becomes "photos" and the
            // show route becomes "photos/{id}".
            string name = m.Groups[3].Value.Trim('/');
            string ctrl = ResourceController(src, m.Index + m.Length);
            foreach ((string method, string suffix, string action) in ResourceRoutes(api))
            {
                // If no controller class follows the resource name, the bare action name serves as
                // the handler.
                RouteText.AddEndpoint(into, seen, Cap, method,
                    RouteText.Combine(prefix, name + suffix),
                    ctrl.Length > 0 ? ctrl + "." + action : action,
                    file.Path, EndpointOrigin.RouteTable);
            }
        }
    }

    /// <summary>
    /// Builds the list in resource order. For a full resource, inserting "create" at index 1 gives
    /// index, create, store, show, update, destroy, and inserting "edit" at index 4 then puts it
    /// right after show.
    /// </summary>
    private static (string Method, string Suffix, string Action)[] ResourceRoutes(bool api)
    {
        var list = new List<(string, string, string)>
        {
            ("GET", "", "index"), ("POST", "", "store"),
            ("GET", "/{id}", "show"), ("PUT", "/{id}", "update"), ("DELETE", "/{id}", "destroy"),
        };
        if (!api)
        {
            list.Insert(1, ("GET", "/create", "create"));
            list.Insert(4, ("GET", "/{id}/edit", "edit"));
        }
        return [.. list];
    }

    private static string Handler(string src, int from)
    {
        // Looks at no more than 160 characters, fewer near the end of the text; when the path
        // literal ends the file, the snippet is empty and the result is "(closure)".
        string snippet = src.Substring(from, Math.Min(160, src.Length - from));
        Match arr = HandlerArr.Match(snippet);
        if (arr.Success)
        {
            return RouteText.ShortClass(arr.Groups[1].Value) + "." + arr.Groups[3].Value;
        }
        Match str = HandlerStr.Match(snippet);
        if (str.Success)
        {
            return RouteText.ShortClass(str.Groups[2].Value) + "." + str.Groups[3].Value;
        }
        // Neither the array form nor the string form was found.
        return "(closure)";
    }

    private static string ResourceController(string src, int from)
    {
        // Looks within the next 120 characters for the first "X::class" and returns only its short
        // class name.
        string snippet = src.Substring(from, Math.Min(120, src.Length - from));
        Match m = Regex.Match(snippet, @"([\w\\]+)::class");
        return m.Success ? RouteText.ShortClass(m.Groups[1].Value) : string.Empty;
    }

    private static void Eloquent(string src, List<DataEntity> into, string sourceFile)
    {
        // Stops adding entities once 200 have been collected.
        if (into.Count >= 200)
        {
            return;
        }
        Match cls = EloquentClass.Match(src);
        if (!cls.Success)
        {
            return;
        }
        string name = cls.Groups[1].Value;
        // If two files declare the same model name, the first one seen is kept.
        if (into.Any(e => e.Name == name))
        {
            return;
        }

        var fields = new List<string>();
        Match fill = Fillable.Match(src);
        if (fill.Success)
        {
            // Each quoted entry in the $fillable array becomes a field, e.g. ['name', 'email']
            // gives name and email.
            foreach (Match q in QuotedItem.Matches(fill.Groups[1].Value))
            {
                fields.Add(q.Groups[2].Value);
            }
        }
        var relations = new List<EntityRelation>();
        foreach (Match rel in Relation.Matches(src))
        {
            relations.Add(new EntityRelation(RouteText.ShortClass(rel.Groups[2].Value),
                RelKind(rel.Groups[1].Value)));
        }
        // Fields are deduplicated, and relations are deduplicated by target plus kind, keeping the
        // first of each.
        into.Add(new DataEntity(name, "Eloquent", fields.Distinct().ToList(),
            relations.GroupBy(x => x.Target + "|" + x.Kind).Select(g => g.First()).ToList(), sourceFile));
    }

    /// <summary>
    /// Matching is case-insensitive; hasManyThrough is not listed and therefore maps to
    /// "reference".
    /// </summary>
    private static string RelKind(string kind) => kind.ToLowerInvariant() switch
    {
        "hasmany" or "morphmany" => "one-to-many",
        "belongsto" => "many-to-one",
        "hasone" or "morphone" or "hasonethrough" => "one-to-one",
        "belongstomany" or "morphtomany" => "many-to-many",
        _ => "reference",
    };

    private static void Middleware(ScannedFile file, List<MiddlewareInfo> into, HashSet<string> seen)
    {
        string src = file.Text;
        foreach (Match m in Applied.Matches(src))
        {
            // Each quoted name in a ->middleware(...) argument is recorded with "route" scope.
            foreach (Match q in QuotedItem.Matches(m.Groups[1].Value))
            {
                AddMw(into, seen, q.Groups[2].Value, "route", file.Path);
            }
        }
        // Class-level middleware needs all three conditions: a handle(…Closure $next) signature, a
        // path containing "/Middleware/" after backslashes are turned into slashes, and a class
        // declaration, of which the first is used.
        if (Handle.IsMatch(src)
            && file.Path.Replace('\\', '/').Contains("/Middleware/", StringComparison.OrdinalIgnoreCase)
            && ClassName.Match(src) is { Success: true } c)
        {
            AddMw(into, seen, c.Groups[1].Value, "middleware", file.Path);
        }
    }

    private static void AddMw(List<MiddlewareInfo> into, HashSet<string> seen, string name, string scope, string sourceFile)
    {
        // Names are trimmed and empty ones are skipped. The dedup key is name plus scope, so one
        // name can appear once as "route" and once as "middleware", with at most 200 entries in
        // total.
        name = name.Trim();
        if (name.Length == 0 || into.Count >= 200 || !seen.Add(name + "|" + scope))
        {
            return;
        }
        into.Add(new MiddlewareInfo(name, scope, "Laravel", sourceFile));
    }

    // ---------------------------------------------------------------- seams --
    private static readonly DepSignal[] Signals =
    [
        new("laravel/framework", ProjectSurface.WebUi | ProjectSurface.ApiServer | ProjectSurface.Database, "Laravel"),
        new("laravel/lumen-framework", ProjectSurface.ApiServer, "Lumen"),
        new("laravel/sanctum", ProjectSurface.Auth, "Sanctum"),
        new("laravel/passport", ProjectSurface.Auth, "Passport"),
        new("laravel/horizon", ProjectSurface.Jobs, "Horizon"),
        new("livewire/livewire", ProjectSurface.WebUi, "Livewire"),
        new("inertiajs/inertia-laravel", ProjectSurface.WebUi, "Inertia"),
        new("filament/filament", ProjectSurface.WebUi, "Filament"),
        new("laravel/nova", ProjectSurface.WebUi, "Nova"),
        new("laravel/breeze", ProjectSurface.Auth, "Breeze"),
        new("laravel/jetstream", ProjectSurface.Auth, "Jetstream"),
        new("spatie/laravel-permission", ProjectSurface.Auth, "Spatie Permission"),
        new("laravel/scout", ProjectSurface.None, "Scout"),
        new("laravel/telescope", ProjectSurface.None, "Telescope"),
        new("laravel/tinker", ProjectSurface.None, "Tinker"),
        new("laravel/octane", ProjectSurface.None, "Octane"),
    ];

    /// <summary>
    /// Marks ".blade.php" as the template suffix.
    /// </summary>
    public MarkupVocabulary Markup { get; } = new()
    {
        TemplateSuffixes = [".blade.php"],
    };

    public InfraSeams Seams { get; } = new()
    {
        JobBases = ["ShouldQueue", "ShouldQueueAfterCommit"],
        AuthTypes = ["Authenticatable", "HasApiTokens", "PersonalAccessToken", "StatefulGuard"],
        AuthBases = ["Authenticatable"],
    };
    /// <summary>
    /// Maps config file stems, matched case-insensitively, to surfaces, e.g. a "queue" stem to
    /// Jobs.
    /// </summary>
    public ConfigVocabulary Config { get; } = new()
    {
        SeamByFileStem = new Dictionary<string, ProjectSurface>(StringComparer.OrdinalIgnoreCase)
        {
            ["database"] = ProjectSurface.Database, ["cache"] = ProjectSurface.Cache,
            ["queue"] = ProjectSurface.Jobs, ["filesystems"] = ProjectSurface.ObjectStorage,
            ["auth"] = ProjectSurface.Auth, ["services"] = ProjectSurface.ApiClient,
        },
    };
    /// <summary>
    /// Method names treated as framework entry points.
    /// </summary>
    public FrameworkEntryPoints EntryPoints { get; } = new()
    {
        LifecycleMethods = ["handle", "__invoke", "via", "toMail", "toDatabase", "toBroadcast", "failed", "shouldQueue"],
    };
    /// <summary>
    /// Call names recognised as view rendering.
    /// </summary>
    public ReferenceVocabulary References { get; } = new()
    {
        ViewRenderCalls = ["view", "make"],
    };
}
