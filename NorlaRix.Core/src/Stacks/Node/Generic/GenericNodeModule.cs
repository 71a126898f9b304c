/*
 * Detects what a Node project is and does from its package.json dependencies and component file
 * types, then, on deep scans only, extracts the HTTP endpoints its code calls and the routes of
 * any SvelteKit app. Consumed runs three regex passes over each file (client method calls,
 * fetch-style calls, axios config objects), and each pass hands its candidates to AddConsumed.
 * AddConsumed applies the shared Cap, the URL-shape filter, normalization and a verb, path and
 * caller dedupe. SvelteKit separately walks every file under a routes folder: +server files become
 * endpoints and +page files become page routes.
 */
using System.Text.RegularExpressions;
using NorlaRix.Core.Models;

namespace NorlaRix.Core.Stacks.Node.Generic;

/// <summary>
/// The fallback for any Node project with no distinctive framework — surface signals, migrations, seams and client‑side consumed calls.
/// </summary>
internal sealed class GenericNodeModule : INodeModule
{
    /// <summary>
    /// Limits the consumed-endpoint list, which is checked before each file and before each add,
    /// and is also the limit handed to RouteText.AddEndpoint for SvelteKit endpoints.
    /// </summary>
    private const int Cap = 250;

    /// <summary>
    /// Returns true for every context, so this module contributes to any Node project.
    /// </summary>
    public bool Matches(NodeContext ctx) => true;

    public void Contribute(NodeContext ctx, NodeModuleResult r)
    {
        // Dependency signals get High confidence; the file-extension checks below only show that
        // such files exist, so they add WebUi at Medium.
        StackSignal.EvalDeps(r.Surfaces, ctx.PackageJson, Signals, Confidence.High);
        if (ctx.Scan.Any("*.vue")) r.Surfaces.Add(ProjectSurface.WebUi, Confidence.Medium, ".vue components");
        if (ctx.Scan.Any("*.svelte")) r.Surfaces.Add(ProjectSurface.WebUi, Confidence.Medium, ".svelte components");
        if (ctx.Scan.Any("*.astro")) r.Surfaces.Add(ProjectSurface.WebUi, Confidence.Medium, ".astro components");

        // Shallow scans stop here, after the surface signals; consumed calls and SvelteKit routes
        // are gathered only when ctx.Deep is set.
        if (!ctx.Deep) return;

        Consumed(ctx.Files, r.Consumed);
        SvelteKit(ctx.Files, r);
    }

    /// <summary>
    /// Every endpoint this project calls — from an HTTP client, fetch-style or axios config call whose URL looks like an API URL.
    /// </summary>
    private static void Consumed(IReadOnlyList<SourceFile> files, List<Endpoint> into)
    {
        // Which import name IS the HTTP client, resolved per file.
        var bind = HttpClientBindings.Resolve(files, HttpClientPackages);
        // Shared across all files and case-insensitive, so "GET /Users" from one file blocks "get
        // /users" from the same caller stem in any later file.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var file in files)
        {
            // Stops the whole scan once the cap is reached, rather than only skipping the current
            // file.
            if (into.Count >= Cap) return;
            var src = file.Text;
            // Files longer than 400,000 characters are skipped entirely and contribute no consumed
            // calls.
            if (src.Length > 400_000) continue;

            // The caller is the file stem alone, so same-named files in different folders share
            // dedupe keys.
            var caller = file.Stem;

            // Group 1 is the receiver, group 2 the verb, group 4 the quoted URL; e.g.
            // `api.post('/users', body)` yields POST /users only if the binding resolves `api` to
            // an HTTP client import in this file.
            foreach (Match m in MethodCall.Matches(src))
                if (bind.IsClient(file.Path, m.Groups[1].Value))
                    AddConsumed(into, seen, m.Groups[2].Value.ToUpperInvariant(), m.Groups[4].Value, caller, file.Path);

            // The verb is read from text after the whole match, i.e. after the URL literal, where
            // an options object would follow.
            foreach (Match m in FetchCall.Matches(src))
                AddConsumed(into, seen, MethodNear(src, m.Index + m.Length), m.Groups[3].Value, caller, file.Path);

            // Only matches a config object with no nested braces, so `axios({ url: '/x', headers:
            // { a: 1 } })` is not picked up.
            foreach (Match m in AxiosObject.Matches(src))
            {
                var cfg = m.Groups[1].Value;
                var url = UrlField.Match(cfg);
                // A config without a quoted url field yields nothing.
                if (url is null || !url.Success) continue;
                var verb = MethodField.Match(cfg);
                // A config without a method field counts as GET.
                AddConsumed(into, seen, verb.Success ? verb.Groups[2].Value.ToUpperInvariant() : "GET",
                    url.Groups[2].Value, caller, file.Path);
            }
        }
    }

    /// <summary>
    /// The verb of a `fetch(url)` call — the `method:` in `{ method: "POST" }` right after it, else GET.
    /// Stops at the end of the argument list (a `;` or a closing brace line), so it can't reach a later call.
    /// </summary>
    private static string MethodNear(string src, int from)
    {
        // Takes at most 220 characters; near the end of the file the window shrinks to what
        // remains, so Substring never runs past the text.
        var window = src.Substring(from, Math.Min(220, src.Length - from));
        var stop = window.Length;
        // The earliest stop of any kind wins; e.g. `fetch('/a'); fetch('/b', { method: 'POST' })`
        // cuts the window at `;`, so /a stays GET.
        foreach (var end in CallStops)
        {
            var at = window.IndexOf(end, StringComparison.OrdinalIgnoreCase);
            if (at >= 0 && at < stop) stop = at;
        }
        // Searches only the window before the stop, so a method field belonging to a later call is
        // not read.
        var verb = MethodField.Match(window[..stop]);
        return verb.Success ? verb.Groups[2].Value.ToUpperInvariant() : "GET";
    }

    private static void AddConsumed(List<Endpoint> into, HashSet<string> seen, string verb, string rawUrl, string caller, string sourceFile)
    {
        // Checks run in this order: cap, URL shape, normalization, then dedupe.
        if (into.Count >= Cap || !LooksLikeUrl(rawUrl)) return;
        var path = Normalize(rawUrl);
        if (path.Length == 0) return;
        // The key is built after normalization, so `/users/${id}` and `/users/${userId}` from one
        // caller collapse to a single `/users/:param`.
        if (!seen.Add(verb + " " + path + " " + caller)) return;
        into.Add(new Endpoint(verb, path, caller, sourceFile));
    }

    /// <summary>A consumed URL is absolute (http/https), a rooted path (`/users/`), or a template that carries a path (`${BASE}/x`).</summary>
    private static bool LooksLikeUrl(string raw)
    {
        var s = raw.Trim();
        if (s.Length == 0) return false;
        if (s.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || s.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            return true;
        // Rejects protocol-relative `//host` and a bare `/`; `/users` passes.
        if (s.StartsWith('/') && !s.StartsWith("//", StringComparison.Ordinal) && s.Length > 1)
            return true;
        // A template must start with a hole and contain a slash somewhere: `${BASE}/x` passes,
        // `${BASE}` alone does not.
        return s.StartsWith("${", StringComparison.Ordinal) && s.Contains('/');
    }

    /// <summary>Prefix plus path, with every template hole as <c>:param</c> and no trailing slash; an empty result is <c>/</c>.</summary>
    private static string Normalize(string raw)
    {
        // The prefix and path returned by ConsumedUrl.Split are joined before holes are replaced.
        var parts = ConsumedUrl.Split(raw);
        // Every `${...}` hole becomes `:param`, e.g. `${API}/users/${id}` becomes
        // `:param/users/:param`.
        var path = TemplateParam.Replace(parts.Prefix + parts.Path, ":param");
        // After trimming, a URL made only of slashes would be empty, which the next line turns
        // into "/".
        path = path.TrimEnd('/');
        return path.Length == 0 ? "/" : path;
    }

    /// <summary>SvelteKit <c>src/routes/**</c> — <c>+server.*</c> are API endpoints (one per exported verb) and <c>+page.*</c> are pages.</summary>
    private static void SvelteKit(IReadOnlyList<SourceFile> files, NodeModuleResult r)
    {
        // Endpoints and pages are deduped in separate, case-insensitive sets.
        var seenEp = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var seenPage = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var file in files)
        {
            // Backslashes become forward slashes so Windows-style paths also match "/routes/".
            var p = file.Path.Replace('\\', '/');
            // Uses the first "/routes/" anywhere in the path, ignoring case; files outside such a
            // folder are skipped.
            var i = p.IndexOf("/routes/", StringComparison.OrdinalIgnoreCase);
            if (i < 0) continue;

            // E.g. `src/routes/api/users/+server.ts` gives rel `api/users/+server.ts` and dir
            // `api/users`; a file directly under routes gives an empty dir.
            var rel = p[(i + "/routes/".Length)..];
            var slash = rel.LastIndexOf('/');
            var dir = slash < 0 ? string.Empty : rel[..slash];

            if (file.Name.StartsWith("+server.", StringComparison.OrdinalIgnoreCase))
            {
                var notes = RouteText.SegmentRoute(dir);
                // Each exported verb becomes its own endpoint on the same route; the regex is
                // case-sensitive, so only uppercase exports such as `export async function GET`
                // count.
                foreach (Match m in ExportedVerb.Matches(file.Text))
                    RouteText.AddEndpoint(r.Endpoints, seenEp, Cap, m.Groups[1].Value.ToUpperInvariant(), notes, "(SvelteKit)", p, EndpointOrigin.Handler);
                continue;
            }

            if (file.Name.StartsWith("+page.", StringComparison.OrdinalIgnoreCase))
            {
                var route = RouteText.SegmentRoute(dir);
                // A route already seen, for example from both +page.svelte and +page.ts in one
                // folder, is recorded only once.
                if (!seenPage.Add(route)) continue;
                // The page name is the folder path, or "index" when the file sits directly under
                // routes.
                r.PageRoutes.Add(new PageRoute(route, slash > 0 ? dir : "index", "SvelteKit", p));
            }
        }
    }

    /// <summary>
    /// Type names grouped by role: external API client, authentication and cache.
    /// </summary>
    public InfraSeams Seams { get; } = new()
    {
        ExternalApiTypes = ["axios", "AxiosInstance", "AxiosStatic", "AxiosRequestConfig"],
        AuthTypes = ["PassportStrategy", "JwtStrategy", "LocalStrategy", "AuthGuard", "JwtService", "NextAuthOptions", "JsonWebTokenError", "TokenExpiredError"],
        CacheTypes = ["Redis", "IORedis", "ioredis", "RedisClient", "RedisClientType", "RedisOptions", "Memcached", "Keyv", "NodeCache", "CacheManager"],
    };

    /// <summary>
    /// Svelte lifecycle calls, the .svelte extension, and conventional entry files rooted at /src
    /// or /.
    /// </summary>
    public FrameworkEntryPoints EntryPoints { get; } = new()
    {
        LifecycleMethods = ["onMount", "onDestroy", "beforeUpdate", "afterUpdate", "tick"],
        ComponentFileExtensions = [".svelte"],
        EntryFiles = ["/src/main.ts", "/src/main.js", "/index.html"],
    };

    /// <summary>
    /// Array and Promise helpers plus toString, valueOf, parse and stringify; no name appears in
    /// both this list and NonPivotMethods.
    /// </summary>
    public IReadOnlyCollection<string> StdlibMethods { get; } =
    [
        "map", "filter", "reduce", "forEach", "find", "findIndex", "some", "every", "flatMap", "flat",
        "then", "catch", "finally", "resolve", "reject", "allSettled", "toString", "valueOf", "parse", "stringify",
    ];

    /// <summary>
    /// Includes "get", "set" and "delete", names that MethodCall also treats as HTTP verbs when
    /// called on a resolved client.
    /// </summary>
    public IReadOnlyCollection<string> NonPivotMethods { get; } =
    [
        "slice", "splice", "concat", "join", "push", "pop", "shift", "unshift", "sort", "reverse",
        "includes", "indexOf", "keys", "values", "entries", "get", "set", "has", "delete", "add", "assign",
        "hasOwnProperty", "split", "replace", "trim", "startsWith", "endsWith", "substring", "toLowerCase", "toUpperCase",
        "log", "warn", "error", "info", "debug",
    ];

    // A method call on any name — the import binding decides whether it's an HTTP client. No `axios|api` guess.
    private static readonly Regex MethodCall = new(@"\b(\w+)\s*\.\s*(get|post|put|delete|patch)\s*(?:<[^>()]*>)?\s*\(\s*(['""`])([^'""`\n]+)\3",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    // `fetch(` `$fetch(` `useFetch(` `useSWR(` `ofetch(` — the URL is the first argument; the verb, if any, is in the options after it.
    private static readonly Regex FetchCall = new(@"\b(fetch|\$fetch|useFetch|useSWR|ofetch|useAsyncData)\s*(?:<[^>()]*>)?\s*\(\s*(['""`])([^'""`\n]+)\2",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Group 1 is the text between the braces of `axios({ ... })`.
    /// </summary>
    private static readonly Regex AxiosObject = new(@"\baxios\s*\(\s*\{([^{}]*)\}",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// The closing quote must match the opening one, and the URL cannot contain a quote or a line
    /// break.
    /// </summary>
    private static readonly Regex UrlField = new(@"url\s*:\s*(['""`])([^'""`\n]+)\1", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// The method value must be a quoted run of word characters, such as 'POST'.
    /// </summary>
    private static readonly Regex MethodField = new(@"method\s*:\s*(['""`])(\w+)\1", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    // What ends a `fetch(...)` call's argument list, whichever comes first.
    private static readonly string[] CallStops = [";", "\n}", "fetch", "axios", ".then", ".catch", ".get(", ".post(", ".put(", ".delete(", ".patch("];
    /// <summary>
    /// Passed to HttpClientBindings.Resolve; a name imported from one of these packages counts as
    /// an HTTP client in that file.
    /// </summary>
    private static readonly IReadOnlySet<string> HttpClientPackages = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "axios", "ky", "got", "ofetch", "superagent", "redaxios", "wretch", "node-fetch", "undici",
        "@nuxtjs/axios", "axios-instance",
    };

    /// <summary>
    /// Matches one `${...}` hole up to its first closing brace, so a hole with nested braces is
    /// only partly replaced.
    /// </summary>
    private static readonly Regex TemplateParam = new(@"\$\{[^}]*\}", RegexOptions.Compiled);
    /// <summary>
    /// Matches exported functions and const, let or var bindings named after an HTTP verb, with or
    /// without async.
    /// </summary>
    private static readonly Regex ExportedVerb = new(@"export\s+(?:async\s+)?(?:function|const|let|var)\s+(GET|POST|PUT|DELETE|PATCH|HEAD|OPTIONS)\b", RegexOptions.Compiled);

    private static readonly DepSignal[] Signals =
    [
        new("\"@sveltejs/kit\"", ProjectSurface.WebUi | ProjectSurface.ApiServer, "SvelteKit"),
        new("\"@remix-run/", ProjectSurface.WebUi | ProjectSurface.ApiServer, "Remix"),
        new("\"astro\"", ProjectSurface.WebUi | ProjectSurface.ApiServer, "Astro"),
        new("\"gatsby\"", ProjectSurface.WebUi, "Gatsby"),
        new("\"@solidjs/start\"", ProjectSurface.WebUi | ProjectSurface.ApiServer, "SolidStart"),
        new("\"@builder.io/qwik-city\"", ProjectSurface.WebUi | ProjectSurface.ApiServer, "Qwik City"),
        new("\"@redwoodjs/", ProjectSurface.WebUi | ProjectSurface.ApiServer, "RedwoodJS"),

        new("\"expo\"", ProjectSurface.MobileUi, "Expo"),
        new("\"svelte\"", ProjectSurface.WebUi, "Svelte"),
        new("\"solid-js\"", ProjectSurface.WebUi, "Solid"),
        new("\"preact\"", ProjectSurface.WebUi, "Preact"),
        new("\"@builder.io/qwik\"", ProjectSurface.WebUi, "Qwik"),
        new("\"lit\"", ProjectSurface.WebUi, "Lit"),
        new("\"alpinejs\"", ProjectSurface.WebUi, "Alpine"),
        new("\"ember-source\"", ProjectSurface.WebUi, "Ember"),

        new("\"electron\"", ProjectSurface.DesktopUi, "Electron"),
        new("\"@tauri-apps/api\"", ProjectSurface.DesktopUi, "Tauri"),

        new("\"@ionic/", ProjectSurface.WebUi | ProjectSurface.MobileUi, "Ionic"),
        new("\"@capacitor/core\"", ProjectSurface.MobileUi, "Capacitor"),
        new("\"cordova\"", ProjectSurface.MobileUi, "Cordova"),

        new("\"@apollo/server\"", ProjectSurface.ApiServer, "Apollo"),
        new("\"apollo-server", ProjectSurface.ApiServer, "Apollo"),
        new("\"graphql-yoga\"", ProjectSurface.ApiServer, "GraphQL Yoga"),
        new("\"socket.io\"", ProjectSurface.ApiServer, "Socket.IO"),

        new("\"axios\"", ProjectSurface.ApiClient, "axios"),
        new("\"ky\"", ProjectSurface.ApiClient, null),
        new("\"ofetch\"", ProjectSurface.ApiClient, null),
        new("\"got\"", ProjectSurface.ApiClient, null),
        new("\"node-fetch\"", ProjectSurface.ApiClient, null),
        new("\"undici\"", ProjectSurface.ApiClient, null),
        new("\"superagent\"", ProjectSurface.ApiClient, null),
        new("\"@tanstack/react-query\"", ProjectSurface.ApiClient, "React Query"),
        new("\"@tanstack/vue-query\"", ProjectSurface.ApiClient, "Vue Query"),
        new("\"swr\"", ProjectSurface.ApiClient, "SWR"),
        new("\"@apollo/client\"", ProjectSurface.ApiClient, "Apollo Client"),
        new("\"urql\"", ProjectSurface.ApiClient, null),
        new("\"graphql-request\"", ProjectSurface.ApiClient, null),
        new("\"@trpc/client\"", ProjectSurface.ApiClient, "tRPC"),

        new("\"ioredis\"", ProjectSurface.Cache, "Redis"),
        new("\"redis\"", ProjectSurface.Cache, "Redis"),
        new("\"@upstash/redis\"", ProjectSurface.Cache, "Upstash Redis"),
        new("\"memcached\"", ProjectSurface.Cache, "Memcached"),

        new("\"kafkajs\"", ProjectSurface.MessageQueue, "Kafka"),
        new("\"amqplib\"", ProjectSurface.MessageQueue, "RabbitMQ"),
        new("\"@aws-sdk/client-sqs\"", ProjectSurface.MessageQueue, "Amazon SQS"),
        new("\"nats\"", ProjectSurface.MessageQueue, "NATS"),

        new("\"@aws-sdk/client-s3\"", ProjectSurface.ObjectStorage, "Amazon S3"),
        new("\"@azure/storage-blob\"", ProjectSurface.ObjectStorage, "Azure Blob"),
        new("\"@google-cloud/storage\"", ProjectSurface.ObjectStorage, "GCS"),
        new("\"minio\"", ProjectSurface.ObjectStorage, "MinIO"),

        new("\"@auth/core\"", ProjectSurface.Auth, "Auth.js"),
        new("\"@clerk/", ProjectSurface.Auth, "Clerk"),
        new("\"@auth0/", ProjectSurface.Auth, "Auth0"),
        new("\"lucia\"", ProjectSurface.Auth, "Lucia"),
        new("\"passport\"", ProjectSurface.Auth, "Passport"),
        new("\"jsonwebtoken\"", ProjectSurface.Auth, "JWT"),
        new("\"firebase-admin\"", ProjectSurface.Auth, "Firebase Auth"),

        new("\"bullmq\"", ProjectSurface.Jobs, "BullMQ"),
        new("\"bull\"", ProjectSurface.Jobs, "Bull"),
        new("\"agenda\"", ProjectSurface.Jobs, "Agenda"),
        new("\"node-cron\"", ProjectSurface.Jobs, null),
        new("\"bree\"", ProjectSurface.Jobs, null),

        new("\"commander\"", ProjectSurface.Cli, null),
        new("\"yargs\"", ProjectSurface.Cli, null),
        new("\"oclif\"", ProjectSurface.Cli, null),
        new("\"ink\"", ProjectSurface.Cli, null),

        new("\"vite\"", ProjectSurface.None, "Vite"),
    ];
}
