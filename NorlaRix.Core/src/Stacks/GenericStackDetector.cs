/*
 * Detects Go, Rust, Ruby and C++ projects from their manifest files and evaluates the manifest
 * text against per-language dependency tables through StackSignal.EvalDeps to report surfaces,
 * technologies and frameworks. In deep mode it also extracts HTTP endpoints, but only for Go and
 * Rust. Detect first calls Pick to choose one language and its manifest text, then feeds that text
 * and the matching signal table into a SurfaceAccumulator along with the config findings. Go
 * endpoints come from GoRoutes, which makes two passes over call sites: one records group
 * variables and their prefixes, the next turns verb calls into endpoints under those prefixes.
 * Rust endpoints come from RustRoutes, whose mount result also shapes the evidence text.
 */
namespace NorlaRix.Core.Stacks;

using System.Text.RegularExpressions;
using NorlaRix.Core.Models;
using NorlaRix.Core.Stacks.Config;

/// <summary>
/// Four small detectors, each worth 20 lines but none worth Spring's 600:
///
///  Go    — gin-gonic/gin, labstack/echo, gofiber/fiber, gorilla/mux, go-chi/chi in go.mod.
///          Routes come from call sites such as r.GET("/x", handler).
///  Rust  — actix_web / axum / rocket / warp / tauri in Cargo.toml. Rust routes are
///          attributes on fns (#[get("/x")]) so they arrive via DecoratorShapes.
///  Ruby  — Rails / Sinatra / Grape / Hanami in the Gemfile. Dependencies only, no routes.
///  C++   — Qt / wxWidgets / Dear ImGui in CMake/MSBuild. Desktop UI only.
/// </summary>
public sealed class GenericStackDetector : ILanguageStackDetector
{
    /// <summary>
    /// Each entry pairs a dependency text with the surface it implies and an optional display name,
    /// where null marks the surface without naming anything. Both go-redis module paths are listed,
    /// so either import path maps to Redis.
    /// </summary>
    static readonly DepSignal[] GoSignals =
    [
        new("gin-gonic/gin",     ProjectSurface.ApiServer,  "Gin"),
        new("labstack/echo",     ProjectSurface.ApiServer,  "Echo"),
        new("gofiber/fiber",     ProjectSurface.ApiServer,  "Fiber"),
        new("gorilla/mux",       ProjectSurface.ApiServer,  null),
        new("go-chi/chi",        ProjectSurface.ApiServer,  null),
        new("gorm.io/gorm",      ProjectSurface.Database,   null),
        new("jmoiron/sqlx",      ProjectSurface.Database,   null),
        new("jackc/pgx",         ProjectSurface.Database,   "Postgres"),
        new("go.mongodb.org",    ProjectSurface.Database,   "MongoDB"),
        new("fyne.io/fyne",      ProjectSurface.DesktopUi,  "Fyne"),
        new("wailsapp/wails",    ProjectSurface.DesktopUi,  "Wails"),
        new("go-resty/resty",    ProjectSurface.ApiClient,  null),
        new("go-redis/redis",    ProjectSurface.Cache,      "Redis"),
        new("redis/go-redis",    ProjectSurface.Cache,      "Redis"),
        new("segmentio/kafka-go", ProjectSurface.MessageQueue, "Kafka"),
        new("rabbitmq/amqp091",   ProjectSurface.MessageQueue, "RabbitMQ"),
        new("aws/aws-sdk-go",     ProjectSurface.ObjectStorage, "AWS"),
        new("minio/minio-go",     ProjectSurface.ObjectStorage, "MinIO"),
        new("golang-jwt/jwt",     ProjectSurface.Auth,         "JWT"),
        new("spf13/cobra",       ProjectSurface.Cli,        null),
        new("urfave/cli",        ProjectSurface.Cli,        null),
    ];

    static readonly DepSignal[] RustSignals =
    [
        new("actix-web",        ProjectSurface.ApiServer,  "Actix"),
        new("axum",             ProjectSurface.ApiServer,  "Axum"),
        new("rocket",           ProjectSurface.ApiServer,  "Rocket"),
        new("warp",             ProjectSurface.ApiServer,  "Warp"),
        new("tauri",            ProjectSurface.DesktopUi,  "Tauri"),
        new("dioxus",           ProjectSurface.DesktopUi,  "Dioxus"),
        new("iced",             ProjectSurface.DesktopUi,  null),
        new("egui",             ProjectSurface.DesktopUi,  null),
        new("yew",              ProjectSurface.WebUi,      "Yew"),
        new("diesel",           ProjectSurface.Database,   null),
        new("sqlx",             ProjectSurface.Database,   null),
        new("sea-orm",          ProjectSurface.Database,   null),
        new("tokio-postgres",   ProjectSurface.Database,   "Postgres"),
        new("mongodb",          ProjectSurface.Database,   "MongoDB"),
        new("reqwest",          ProjectSurface.ApiClient,  null),
        new("redis",            ProjectSurface.Cache,      "Redis"),
        new("rdkafka",          ProjectSurface.MessageQueue, "Kafka"),
        new("lapin",            ProjectSurface.MessageQueue, "RabbitMQ"),
        new("aws-sdk-s3",       ProjectSurface.ObjectStorage, "Amazon S3"),
        new("jsonwebtoken",     ProjectSurface.Auth,         "JWT"),
        new("clap",             ProjectSurface.Cli,        null),
        new("structopt",        ProjectSurface.Cli,        null),
    ];

    /// <summary>
    /// Rails alone sets three surface flags at once through the bitwise OR of WebUi, ApiServer and
    /// Database.
    /// </summary>
    static readonly DepSignal[] RubySignals =
    [
        new("rails",            ProjectSurface.WebUi | ProjectSurface.ApiServer | ProjectSurface.Database,  "Rails"),
        new("sinatra",          ProjectSurface.ApiServer,  "Sinatra"),
        new("grape",            ProjectSurface.ApiServer,  null),
        new("hanami",           ProjectSurface.ApiServer,  "Hanami"),
        new("activerecord",     ProjectSurface.Database,   null),
        new("sequel",           ProjectSurface.Database,   null),
        new("mysql2",           ProjectSurface.Database,   "MySQL"),
        new("mongoid",          ProjectSurface.Database,   "MongoDB"),
        new("faraday",          ProjectSurface.ApiClient,  null),
        new("httparty",         ProjectSurface.ApiClient,  null),
        new("rest-client",      ProjectSurface.ApiClient,  null),
        new("redis",            ProjectSurface.Cache,      "Redis"),
        new("ruby-kafka",       ProjectSurface.MessageQueue, "Kafka"),
        new("bunny",            ProjectSurface.MessageQueue, "RabbitMQ"),
        new("aws-sdk-s3",       ProjectSurface.ObjectStorage, "Amazon S3"),
        new("jwt",              ProjectSurface.Auth,         "JWT"),
        new("devise",           ProjectSurface.Auth,         "Devise"),
        new("sidekiq",          ProjectSurface.Jobs,         "Sidekiq"),
        new("resque",           ProjectSurface.Jobs,         "Resque"),
        new("thor",             ProjectSurface.Cli,        null),
    ];

    /// <summary>
    /// C++ contributes only desktop UI signals, and Detect has no C++ route extraction.
    /// </summary>
    static readonly DepSignal[] CppSignals =
    [
        new("qt",      ProjectSurface.DesktopUi, "Qt"),
        new("wxwidgets", ProjectSurface.DesktopUi, null),
        new("imgui",   ProjectSurface.DesktopUi, null),
    ];

    /// <summary>
    /// Any one of the five markers is enough, so CMake and MSBuild projects match here even though
    /// they are absent from ExclusiveMarkers.
    /// </summary>
    public bool Matches(RepoScan scan) =>
        scan.Any("go.mod") || scan.Any("Cargo.toml") || scan.Any("Gemfile") ||
        scan.Any("CMakeLists.txt") || scan.Any("*.vcxproj");

    /// <summary>
    /// C++ build files are left out, so a CMakeLists.txt or .vcxproj does not mark the repository
    /// as this ecosystem regardless of other manifests.
    /// </summary>
    public IReadOnlyList<string> ExclusiveMarkers => ["go.mod", "Cargo.toml", "Gemfile"];

    public StackReport Detect(RepoScan scan, IReadOnlyList<TypeShape> types,
        IReadOnlyList<CallFact> callSites, ConfigFindings config, bool deep)
    {
        // Only one language is analysed per repository; Pick sets the precedence when several
        // manifests are present.
        var (lang, manifest, signals, framework) = Pick(scan);
        // A repository with no recognised manifest returns the empty report before any accumulator
        // work.
        if (lang == null) return StackReport.Empty;

        var acc = new SurfaceAccumulator();
        // Dependency matches from the manifest are recorded at high confidence, and configuration
        // findings are then folded into the same accumulator.
        StackSignal.EvalDeps(acc, manifest, signals, Confidence.High);
        StackShared.FoldConfig(acc, config);

        // Frameworks named by matched signals take precedence. Otherwise the framework from Pick
        // is used, and with neither the list is empty.
        var fw = acc.Frameworks.Count > 0 ? acc.Frameworks
               : framework != null ? [framework] : Array.Empty<string>();

        var endpoints = new List<Endpoint>();
        // Route extraction runs only in deep mode and only for Go and Rust, so Ruby and C++
        // reports always carry an empty endpoint list. Each extractor gets its own
        // case-insensitive seen set and a cap of 400.
        if (deep && lang == "Go")
        {
            GoRoutes.Extract(callSites, endpoints, new HashSet<string>(StringComparer.OrdinalIgnoreCase), 400);
            // The route count becomes API-server evidence only when at least one endpoint was
            // found; for example, 12 routes give "12 exposed route(s)".
            if (endpoints.Count > 0)
                acc.Add(ProjectSurface.ApiServer, Confidence.High, $"{endpoints.Count} exposed route(s)");
        }
        else if (deep && lang == "Rust")
        {
            var res = RustRoutes.Extract(types, callSites, endpoints, new HashSet<string>(StringComparer.OrdinalIgnoreCase), 400);
            if (endpoints.Count > 0)
            {
                // A single non-root mount appends its prefix: 3 routes under .mount("/api", ...)
                // read "3 exposed route(s) mounted at /api". Several distinct mounts leave the
                // routes unprefixed and state how many mounts there were. A lone "/" mount, or no
                // mount at all, adds nothing.
                var mounted = res.Prefix is { } p ? $" mounted at {p}"
                            : res.DistinctCount > 1 ? $" ({res.DistinctCount} mount prefixes — reported unprefixed)"
                            : string.Empty;
                acc.Add(ProjectSurface.ApiServer, Confidence.High, $"{endpoints.Count} exposed route(s){mounted}");
            }
            // Skipped #[route(..)] declarations are recorded at low confidence even when no
            // endpoint was found, so API-server evidence can come from them alone.
            if (res.UnverbedCount > 0)
                acc.Add(ProjectSurface.ApiServer, Confidence.Low, $"{res.UnverbedCount} #[route(..)] declaration(s) skipped — verb is not a string literal");
        }

        return new StackReport(lang, fw, acc.Surfaces, acc.Evidence, endpoints, []) { Technologies = acc.Technologies };
    }

    (string? Lang, string Manifest, DepSignal[] Signals, string? Framework) Pick(RepoScan s)
    {
        // Precedence is go.mod, then Cargo.toml, then Gemfile, then C++ build files, so a
        // repository holding both go.mod and Cargo.toml is treated as Go only.
        if (s.Any("go.mod"))     return ("Go",   s.Read("go.mod", 16), GoSignals,   null);
        if (s.Any("Cargo.toml")) return ("Rust", s.Read("Cargo.toml", 16), RustSignals, null);
        // The Gemfile and Gemfile.lock texts are concatenated, so dependencies that appear only in
        // the lock file are also searched.
        if (s.Any("Gemfile"))    return ("Ruby", s.Read("Gemfile", 16) + s.Read("Gemfile.lock", 16), RubySignals, null);
        if (s.Any("CMakeLists.txt") || s.Any("*.vcxproj"))
            return ("C++", s.Read("CMakeLists.txt", 16) + s.Read("*.vcxproj", 16), CppSignals, null);
        // A null language is what Detect checks to return the empty report.
        return (null, string.Empty, Array.Empty<DepSignal>(), null);
    }
}

/// <summary>
/// Go routes are r.GET("/x", h) where the first string argument is the path. A group
/// assigned to a variable (<c>api := r.Group("/api")</c>, also PathPrefix and Party)
/// gives the prefix for routes registered on that variable. Method is uppercased.
/// </summary>
internal static class GoRoutes
{
    /// <summary>
    /// ANY and HANDLE sit alongside the HTTP verbs; because the method is uppercased on output,
    /// r.Handle(...) is reported with method HANDLE.
    /// </summary>
    static readonly HashSet<string> Verbs = new(StringComparer.OrdinalIgnoreCase)
    { "GET", "POST", "PUT", "DELETE", "PATCH", "HEAD", "OPTIONS", "ANY", "HANDLE" };

    /// <summary>
    /// Matches a line that assigns, with := or =, a group-style call on a dotted receiver to a
    /// variable, and captures the variable name. The identifier must start the line, so a group
    /// call nested inside another expression is not captured.
    /// </summary>
    static readonly Regex GroupAssign = new(@"^\s*(\w+)\s*:?=\s*[\w\.]+\.(?:Group|Party|Route|PathPrefix|Subrouter)\s*\(",
        RegexOptions.Compiled);
    // The last identifier-shaped argument before the closing parenthesis at line end.
    static readonly Regex LastIdentArg = new(@",\s*([A-Za-z_][\w\.]*)\s*\)\s*$",
        RegexOptions.Compiled);

    /// <summary>
    /// Verb calls whose first string argument starts with "/" become endpoints, prefixed
    /// by the group bound to their receiver when there is one.
    /// </summary>
    public static void Extract(IReadOnlyList<CallFact> calls, List<Endpoint> into,
        HashSet<string> seen, int cap)
    {
        if (calls.Count == 0) return;

        // source lines per file, read once
        var lines = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
        // Each path is read at most once. An unreadable file is cached as an empty array, so its
        // lines resolve to the empty string and it yields neither group prefixes nor handler
        // names.
        string[] Lines(string path)
        {
            if (!lines.TryGetValue(path, out var l))
            {
                try { l = File.ReadAllLines(path); } catch { l = []; }
                lines[path] = l;
            }
            return l;
        }
        // Call-site lines are 1-based, and an out-of-range number gives an empty string instead of
        // throwing.
        string LineAt(string path, int line) { var all = Lines(path); return line >= 1 && line <= all.Length ? all[line - 1] : string.Empty; }

        // Prefixes are keyed by variable name alone, across all files, so a later group assigned
        // to the same name replaces an earlier one.
        var prefix = new Dictionary<string, string>(StringComparer.Ordinal);
        // Receiver each group was created on, so a group made on another group inherits its prefix.
        var parentOf = new Dictionary<string, string>(StringComparer.Ordinal);
        // Walks up the receiver chain and places each parent's prefix in front of the child's. For
        // api := r.Group("/api") and v1 := api.Group("/v1"), resolving v1 combines "/api" with
        // "/v1", and r has no prefix, so the recursion stops there. Depth is bounded by the number
        // of known prefixes and self-parents are skipped, so a cycle where a is made on b and b on
        // a terminates.
        string? Resolve(string v, int depth) =>
            prefix.TryGetValue(v, out var p)
                ? (depth < prefix.Count && parentOf.TryGetValue(v, out var par) && par != v && Resolve(par, depth + 1) is { } pp
                    ? RouteText.Combine(pp, p) : p)
                : null;
        // The first pass records every group before any route is resolved, so a route on a group
        // variable gets its prefix even when the route precedes the group in the call list.
        foreach (var c in calls)
        {
            // Both the method name and the assignment shape of the source line must match, so a
            // group call whose result is not assigned to a variable adds no prefix.
            if ((string.Equals(c.Method, "Group", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(c.Method, "PathPrefix", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(c.Method, "Party", StringComparison.OrdinalIgnoreCase)) &&
                c.StringArgs.Count > 0 && GroupAssign.Match(LineAt(c.FilePath, c.Line)) is { Success: true } m)
            {
                prefix[m.Groups[1].Value] = c.StringArgs[0];
                parentOf[m.Groups[1].Value] = c.Receiver;
            }
        }

        foreach (var c in calls)
        {
            if (!Verbs.Contains(c.Method)) continue;
            // Calls with no string argument, or whose first string argument does not start with
            // "/", are skipped, which drops verb-named calls that are not route registrations.
            if (c.StringArgs.Count == 0) continue;
            var raw = c.StringArgs[0];
            if (raw.Length == 0 || raw[0] != '/') continue;

            // The handler is the last identifier-shaped argument on the line;
            // `r.GET("/x", s.h.list)` yields `list`.
            var line = LineAt(c.FilePath, c.Line);
            // A line that ends in anything else, such as an inline closure's "})", yields an empty
            // handler name.
            string h = LastIdentArg.Match(line) is { Success: true } hm
                ? hm.Groups[1].Value.Split('.')[^1] : string.Empty;
            // Receivers without a recorded group, such as the root router, keep the raw path
            // unchanged.
            var full = Resolve(c.Receiver, 0) is { } pre ? RouteText.Combine(pre, raw) : raw;

            // The uppercased method, normalized path, handler and file are passed to
            // RouteText.AddEndpoint together with the caller's seen set and cap.
            RouteText.AddEndpoint(into, seen, cap, c.Method.ToUpperInvariant(), RouteText.RoutePath(full),
                h, c.FilePath, EndpointOrigin.Handler);
        }
    }
}
