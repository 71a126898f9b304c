/*
 * Scalatra support: the module matches on "scalatra" in the manifest, always scores surfaces from
 * the dependency signals, and on a deep pass turns route-verb calls into endpoints. Only calls in
 * files that pass the text gate count.
 */
using NorlaRix.Core.Common;
using NorlaRix.Core.Models;

namespace NorlaRix.Core.Stacks.Scala.Scalatra;

/// <summary>
/// Scalatra — a Sinatra-style micro-framework. Routes are INLINE calls on a servlet
/// (<c>get("/x") { … }</c>), so <see cref="ScalaCalls"/> reads the paths off the parser's call
/// sites; <c>ScalatraBootstrap</c> is the canonical entry file (mounts run once at startup).
/// </summary>
internal sealed class ScalatraModule : IScalaModule
{
    private const int Cap = 300;

    private static readonly DepSignal[] Signals =
    [
        new("scalatra", ProjectSurface.WebUi | ProjectSurface.ApiServer, "Scalatra"),
        new("scalatra-json", ProjectSurface.ApiServer),
        new("scalatra-swagger", ProjectSurface.ApiServer, "OpenAPI"),
        new("scalatra-auth", ProjectSurface.Auth),
    ];

    public InfraSeams Seams { get; } = new() { ApiBases = ["ScalatraServlet", "ScalatraFilter", "ScalatraBase"] };
    public FrameworkEntryPoints EntryPoints { get; } = new()
    {
        LifecycleMethods = ["init", "destroy"],
        EntryFiles = ["/ScalatraBootstrap.scala"],
    };

    /// <summary>
    /// Ordinal and lower-case, so an upper-case GET call does not match.
    /// </summary>
    private static readonly HashSet<string> Verbs =
        new(StringComparer.Ordinal) { "get", "post", "put", "patch", "delete", "head", "options" };

    public bool Matches(ScalaContext ctx)
        => ctx.Manifest.Contains("scalatra", StringComparison.OrdinalIgnoreCase);

    public void Contribute(ScalaContext ctx, ScalaModuleResult r)
    {
        StackSignal.EvalDeps(r.Surfaces, ctx.Manifest, Signals);
        // A shallow pass records only the dependency surfaces.
        if (!ctx.Deep) return;

        // Only files that mention Scalatra are candidate route DSLs.
        var gate = ScalaCalls.Gate(ctx, t => t.Contains("Scalatra", StringComparison.Ordinal));
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var call in ctx.CallSites)
        {
            // A call counts only if it has no receiver and its first string argument starts with
            // "/". So get("/users/:id") qualifies, while client.get("/x") and get("users") are
            // skipped.
            if (!Verbs.Contains(call.Method) || !gate.Contains(call.FilePath)
                || call.Receiver.Length > 0 || call.StringArgs.Count == 0 || !call.StringArgs[0].StartsWith('/'))
                continue;
            var path = ScalaCalls.PathOf(call, 0);
            // PathOf can still reject an argument that passed the slash check.
            if (path == null) continue;
            // The verb is upper-cased, so post becomes POST. The handler name is the file name
            // without its extension, so UserServlet.scala gives UserServlet.
            RouteText.AddEndpoint(r.Endpoints, seen, Cap, call.Method.ToUpperInvariant(), path,
                Path.GetFileNameWithoutExtension(call.FilePath), call.FilePath, EndpointOrigin.Handler);
        }

        // A single route gives "1 Scalatra route"; more gives the plural form.
        if (r.Endpoints.Count > 0)
            r.Surfaces.Add(ProjectSurface.ApiServer, Confidence.High,
                $"{r.Endpoints.Count} Scalatra route{(r.Endpoints.Count == 1 ? "" : "s")}");
    }
}
