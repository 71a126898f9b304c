using NorlaRix.Core.Common;
using NorlaRix.Core.Models;

namespace NorlaRix.Core.Stacks.Scala.Tapir;

/// <summary>
/// Tapir — endpoints are described in code and handed to an interpreter chosen elsewhere, so the
/// module carries no framework base; the endpoints are read from the call chains.
///
/// ── the grammar ──
///
///     endpoint.get.in("ping").in(path[String]("id")).out(stringBody)
///
/// Every member of a chain is an <c>in(…)</c> call. The HTTP method comes from the RECEIVER
/// (<c>endpoint.get</c>), never from the path input. Inputs that carry a query, body, header,
/// cookie or auth expression are not path inputs.
///
/// ── the reassembly ──
/// Calls are grouped per file and walked in order. A call joins the current chain when its
/// receiver is a strictly shorter prefix of the previous member's receiver; any other call
/// starts a new chain. Each chain is reversed so that the root member comes first.
///
/// ── placement ──
/// Path segments are joined with "/", a root-only "/" input is dropped. A chain without any
/// path input is not an endpoint.
///
/// ── cost budget ──
/// Routes are capped at 400.
/// </summary>
internal sealed class TapirModule : IScalaModule
{
    /// <summary>
    /// Upper bound on endpoints this module adds; Emit stops early once r.Endpoints reaches it, and
    /// AddEndpoint is passed the same bound.
    /// </summary>
    private const int Cap = 400;

    /// <summary>The input call that every chain member is — the receiver's <c>endpoint</c> is what
    /// makes it a Tapir chain.</summary>
    private const string InputCall = "in";

    /// <summary>
    /// Order matters: VerbOf returns the first verb whose ".verb" occurs anywhere in the receiver,
    /// so a receiver naming two verbs resolves to the earlier one here.
    /// </summary>
    private static readonly string[] Verbs = ["get", "post", "put", "patch", "delete", "head", "options"];

    /// <summary>`.in(...)` expressions that carry no path but are pure HTTP detail.</summary>
    private static readonly string[] NonPathInputs = ["query", "jsonBody", "stringBody", "binaryBody",
        "header", "cookie", "auth", "multipartBody", "formBody"];

    /// <summary>
    /// Entries without a label only raise the surface; tapir-sttp-client marks an outbound client,
    /// not a server.
    /// </summary>
    private static readonly DepSignal[] Signals =
    [
        new("com.softwaremill.sttp.tapir", ProjectSurface.ApiServer, "Tapir"),
        new("tapir-core", ProjectSurface.ApiServer, "Tapir"),
        new("tapir-http4s", ProjectSurface.ApiServer, "Tapir"),
        new("tapir-akka-http", ProjectSurface.ApiServer, "Tapir"),
        new("tapir-pekko-http", ProjectSurface.ApiServer, "Tapir"),
        new("tapir-netty-server", ProjectSurface.ApiServer, "Tapir"),
        new("tapir-zio-http", ProjectSurface.ApiServer, "Tapir"),
        new("tapir-json-circe", ProjectSurface.ApiServer),
        new("tapir-swagger-ui", ProjectSurface.ApiServer, "OpenAPI"),
        new("tapir-openapi", ProjectSurface.ApiServer, "OpenAPI"),
        new("tapir-sttp-client", ProjectSurface.ApiClient),
    ];

    /// <summary>
    /// A plain substring test, so any manifest text containing "tapir", including a comment,
    /// selects this module.
    /// </summary>
    public bool Matches(ScalaContext ctx)
        => ctx.Manifest.Contains("tapir", StringComparison.OrdinalIgnoreCase);

    public void Contribute(ScalaContext ctx, ScalaModuleResult r)
    {
        StackSignal.EvalDeps(r.Surfaces, ctx.Manifest, Signals);
        // Shallow scans stop after dependency signals; call-chain reading needs parsed call sites.
        if (!ctx.Deep) return;

        // A file that never mentions "endpoint" has no Tapir calls.
        var gate = ScalaCalls.Gate(ctx, t => t.Contains("endpoint", StringComparison.Ordinal));
        // Shared across all files so the same verb and path found in two files is recorded once.
        var seen = new HashSet<string>(StringComparer.Ordinal);

        // Chains are reassembled per file, in call order.
        foreach (var fileGroup in ctx.CallSites
                     .Where(c => c.Method == InputCall && gate.Contains(c.FilePath))
                     .GroupBy(c => c.FilePath))
        {
            // Null until the first call of the file, which always starts a chain.
            List<CallFact>? chain = null;
            foreach (var call in fileGroup)
            {
                // Calls arrive outermost first: in "endpoint.get.in(a).in(b)", the in(b) call's
                // receiver is "endpoint.get.in(a)" and in(a)'s is "endpoint.get", which is
                // shorter, so in(a) joins the chain.
                if (chain is { Count: > 0 } && IsReceiverPrefix(call.Receiver, chain[^1].Receiver))
                    chain.Add(call);
                else
                {
                    // The previous chain is complete once a call does not continue it; Emit
                    // ignores null.
                    Emit(chain, r, seen);
                    chain = [call];
                }
            }
            // Flushes the last chain of the file, which no following call closes.
            Emit(chain, r, seen);
        }

        if (r.Endpoints.Count > 0)
            r.Surfaces.Add(ProjectSurface.ApiServer, Confidence.High,
                $"{r.Endpoints.Count} Tapir endpoint{(r.Endpoints.Count == 1 ? "" : "s")}");
    }

    /// <summary>
    /// An empty candidate is refused because every string starts with "", which would fold
    /// unrelated calls into one chain.
    /// </summary>
    private static bool IsReceiverPrefix(string candidate, string current)
        // Non-empty, strictly shorter, and a leading prefix of the current receiver.
        => candidate.Length > 0 && candidate.Length < current.Length
           && current.StartsWith(candidate, StringComparison.Ordinal);

    /// <summary>
    /// Reassembles one chain: walks it from the root member on and keeps the path-shaped inputs
    /// under the root verb.
    /// </summary>
    private static void Emit(List<CallFact>? chain, ScalaModuleResult r, HashSet<string> seen)
    {
        // Checked before reversing so a full result leaves the chain untouched.
        if (chain == null || chain.Count == 0 || r.Endpoints.Count >= Cap) return;
        // Puts the member with the shortest receiver, the one nearest endpoint.get, first so
        // segments come out in source order.
        chain.Reverse();

        // The root member's receiver carries the verb.
        var root = chain[0];
        var verb = VerbOf(root);
        // A chain whose root receiver has no verb, such as a bare endpoint value, yields nothing.
        if (verb == null) return;

        var segments = new List<string>();
        foreach (var call in chain)
        {
            if (!IsPathInput(call)) continue;
            var pattern = ScalaCalls.PathOf(call, 0);
            // A missing or root-only path adds no segment.
            if (pattern is null or "/") continue;
            // Trimming makes "a/" and "/a" join as "a/b" rather than "a//b".
            segments.Add(pattern.Trim('/'));
        }
        // No path input ⇒ not an endpoint — no placeholder route.
        if (segments.Count == 0) return;

        // Route name is the file name without extension, so every endpoint of a file shares one
        // handler name.
        RouteText.AddEndpoint(r.Endpoints, seen, Cap,
            verb.ToUpperInvariant(),
            RouteText.RoutePath(string.Join('/', segments)),
            Path.GetFileNameWithoutExtension(chain[0].FilePath),
            chain[0].FilePath, EndpointOrigin.Handler);
    }

    /// <summary>
    /// The root member's HTTP method: the verb is a NAME in the receiver chain
    /// (<c>endpoint.get</c>) — never the path input's name.
    /// </summary>
    private static string? VerbOf(CallFact call)
    {
        var receiver = call.Receiver;
        // Also rejects chains whose receiver contains no "endpoint", even within gated files.
        if (!receiver.Contains("endpoint", StringComparison.Ordinal)) return null;
        foreach (var verb in Verbs)
            if (receiver.Contains("." + verb, StringComparison.Ordinal)) return verb;
        return null;
    }

    private static bool IsPathInput(CallFact call)
    {
        // Expression arguments are where a query, body, header, cookie or auth input shows up.
        var expressions = string.Join(' ', call.ArgSegments.Where(s => !s.IsLiteral).Select(s => s.Text));
        // Only expression arguments are checked, so a literal such as in("query") still counts as
        // a path.
        if (NonPathInputs.Any(n => expressions.Contains(n, StringComparison.Ordinal))) return false;

        // Any argument, literal or expression, can carry the path.
        return call.ArgSegments.Count > 0 || call.StringArgs.Count > 0;
    }
}
