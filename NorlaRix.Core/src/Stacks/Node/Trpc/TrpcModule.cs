/*
 * Detects tRPC servers from a package.json dependency and, on deep scans, turns each procedure
 * declaration into an endpoint. Contribute records the ApiServer surface first, then regex-scans
 * only files that mention "procedure", taking the key name as the path and the procedure kind as
 * the verb.
 */
using System.Text.RegularExpressions;
using NorlaRix.Core.Models;

namespace NorlaRix.Core.Stacks.Node.Trpc;

/// <summary>tRPC: procedures declared at the call site — <c>x: publicProcedure.query() /
/// protectedProcedure.mutation() / .subscription()</c> — each an operation invoked by the
/// client. query→GET, mutation→POST, subscription→SUB.</summary>
internal sealed class TrpcModule : INodeModule
{
    private const int Cap = 200;
    /// <summary>
    /// The lazy gap of up to 300 characters allows chained calls before the kind, e.g. getUser:
    /// publicProcedure.input(z).query gives /getUser.
    /// </summary>
    private static readonly Regex Procedure = new(@"(\w+)\s*:\s*[\w.]*procedure\b[\s\S]{0,300}?\.(query|mutation|subscription)\b", RegexOptions.Compiled | RegexOptions.IgnoreCase);
    private static readonly DepSignal[] Signals = [new("\"@trpc/server\"", ProjectSurface.ApiServer, "tRPC")];

    public bool Matches(NodeContext ctx) =>
        ctx.PackageJson.Contains("\"@trpc/server\"", StringComparison.OrdinalIgnoreCase);

    public void Contribute(NodeContext ctx, NodeModuleResult r)
    {
        StackSignal.EvalDeps(r.Surfaces, ctx.PackageJson, Signals, Confidence.High);
        if (!ctx.Deep) return;
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var f in ctx.Files)
        {
            // The Contains test skips the regex entirely for files without the word.
            if (r.Endpoints.Count >= Cap || !f.Text.Contains("procedure", StringComparison.OrdinalIgnoreCase)) continue;
            foreach (Match m in Procedure.Matches(f.Text))
            {
                string verb = m.Groups[2].Value.ToLowerInvariant() switch { "mutation" => "POST", "subscription" => "SUB", _ => "GET" };
                RouteText.AddEndpoint(r.Endpoints, seen, Cap, verb, "/" + m.Groups[1].Value, "(tRPC)", f.Path, EndpointOrigin.Handler);
            }
        }
    }
}
