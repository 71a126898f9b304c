using System.Diagnostics.CodeAnalysis;
using NorlaRix.Core.Models;

namespace NorlaRix.Core.CallGraph;

/// <summary>
/// Represents a single directed edge in the call graph.
/// Each instance corresponds to one call expression found inside a method body.
/// </summary>
public sealed record CallEdge
{
    /// <summary>
    /// Fully-qualified name of the method that contains this call site
    /// (e.g. <c>ArticleApp.Service.PassportService.Validate</c>).
    /// </summary>
    public required string CallerFullName { get; init; }

    /// <summary>
    /// Fully-qualified name of the target method as resolved by the parser.
    /// May be <c>null</c> when the expression cannot be unambiguously mapped.
    /// </summary>
    public string? CalleeFullName { get; init; }

    /// <summary>
    /// Absolute path to the .vb/.cs file that defines the callee method.
    /// <c>null</c> when target resolution failed.
    /// </summary>
    public string? CalleeFilePath { get; init; }

    /// <summary>
    /// The name exactly as it appears in source.
    /// E.g. in <c>Me.provider.FnVDateStart(dt)</c>,
    /// the TargetName would be <c>"FnVDateStart"</c>.
    /// </summary>
    public required string TargetName { get; init; }

    /// <summary>
    /// Absolute path to the specific file where this call occurs (for UI navigation).
    /// </summary>
    public required string FilePath { get; init; }

    /// <summary>Zero-based line number of the call site.</summary>
    public required int Line { get; init; }

    /// <summary>The exact source text of the call operation (e.g. <c>this.SendMessage(data)</c>).</summary>
    public string Snippet { get; init; } = string.Empty;

    /// <summary>
    /// True when the callee could not be unambiguously matched to a single node.
    /// Frontends should visually flag these edges (e.g. dashed line).
    /// </summary>
    public bool IsAmbiguous { get; init; }

    /// <summary>
    /// Stores meta-data surfacing all condition checks (like <c>If</c>, <c>Case</c>, <c>Await If</c>) present at the precise call site.
    /// Helps frontends visually highlight dynamic dispatch triggers and debug conditions.
    /// </summary>
    public IReadOnlyList<CallCondition> Conditions { get; init; } = Array.Empty<CallCondition>();

    /// <summary>True when <see cref="CalleeFullName"/> could be resolved.</summary>
    public bool IsResolved => CalleeFullName is not null;
}
