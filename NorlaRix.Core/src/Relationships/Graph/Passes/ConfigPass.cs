using NorlaRix.Core.Models;
using NorlaRix.Core.Stacks;

namespace NorlaRix.Core.Relationships.Graph.Passes;

/// <summary>
/// The configuration and policy files a file-level run otherwise leaves
/// unattributed (<see cref="ConfigFiles"/>).
/// <para>
/// Each becomes a <see cref="RelNode"/> with its role pinned directly —
/// <see cref="SymbolRole.Lifecycle"/>, <see cref="RoleEvidence.FileIdentity"/>
/// — and a Touches edge into the one node that owns the policy: the seam
/// <see cref="ConfigCatalog.SeamFor(string)"/> names, or infra:framework
/// when it names none.
/// </para>
/// </summary>
internal static class ConfigPass
{
    /// <summary>
    /// Runs only on file-level builds of a stack with a detected framework.
    /// </summary>
    public static void Run(GraphBuildContext g)
    {
        var nodes = g.Nodes;
        var edges = g.Edges;
        var stack = g.Stack;
        // A pattern that is not { Count: > 0 } also rejects a null Frameworks list.
        if (!g.ByFile || stack is null || stack.Frameworks is not { Count: > 0 })
            return;

        // Only the first detected framework is used for the shared framework boundary.
        var framework = stack.Frameworks[0];
        // Filtering by the stack's language keeps out config files with other extensions; a
        // language missing from IsLanguageOf yields no nodes and the pass ends.
        var configNodes = nodes.Values
            .Where(n => ConfigFiles.IsConfig(n.Id) && IsLanguageOf(stack.Language, n.Id))
            .ToList();
        if (configNodes.Count == 0)
            return;

        // A stack split across several containers names no single framework.
        var frameworkWork = stack.Containers.Count >= 2 ? null : framework;

        foreach (var file in configNodes)
        {
            var seam = ConfigCatalog.SeamFor(file.Id);
            // When there is no seam, or the seam's surface maps to no boundary, the file falls
            // back to infra:framework.
            var owner = seam is { } s ? BoundaryOf(s) : null;
            if (owner is null)
            {
                owner = "infra:framework";
                g.EnsureBoundary(owner, frameworkWork);
            }
            else
            {
                g.EnsureBoundary(owner);
            }

            // The record copy keeps the node's other fields and overrides only the role triple.
            nodes[file.Id] = file with
            {
                Role = SymbolRole.Lifecycle,
                RoleEvidence = RoleEvidence.FileIdentity,
                RoleReason = "framework configuration",
            };
            // Edges are appended directly, not through Add, so a repeated run would add duplicate
            // Touches edges.
            edges.Add(new RelEdge
            {
                SourceId = file.Id,
                TargetId = owner,
                Kind = RelationKind.Touches,
                Label = "configures",
            });
        }
    }

    /// <summary>
    /// Whether a path's extension is a source extension of the stack's
    /// language; a language not listed here matches nothing.
    /// </summary>
    internal static bool IsLanguageOf(string language, string path)
    {
        // Lower-casing makes ".CS" match ".cs"; a path with no extension yields an empty string
        // and matches no language.
        var ext = Path.GetExtension(path).ToLowerInvariant();
        return language switch
        {
            "PHP" => ext is ".php",
            "Python" => ext is ".py",
            "Ruby" => ext is ".rb",
            "C#" => ext is ".cs",
            "Java" => ext is ".java",
            "Kotlin" => ext is ".kt" or ".kts",
            "Scala" => ext is ".scala" or ".sbt",
            "Go" => ext is ".go",
            "Dart" => ext is ".dart",
            "JavaScript" or "TypeScript" =>
                ext is ".js" or ".ts" or ".mjs" or ".cjs" or ".mts" or ".cts",
            _ => false,
        };
    }

    private static string? BoundaryOf(ProjectSurface surface) =>
        Relationships.Boundaries.BoundaryCatalog.ForSurface(surface);
}
