using System;
using System.Collections.Generic;
using NorlaRix.Core.Models;

namespace NorlaRix.Core.Relationships;

/// <summary>
/// A node in the relationship graph. Carries the architectural
/// <see cref="Role"/> plus, when known, evidence.
/// </summary>
public sealed record RelNode
{
    /// <summary>Stable identifier of this node.</summary>
    public required string Id { get; init; }

    /// <summary>Display name of this node.</summary>
    public required string Name { get; init; }

    /// <summary>Kind of this node, e.g. <c>"external"</c> for a target stub.</summary>
    public required string Kind { get; init; }

    /// <summary>The node's architectural role.</summary>
    public SymbolRole Role { get; init; }

    /// <summary>Where <see cref="Role"/> came from — structural, naming
    /// heuristic, or a user override (see <see cref="RoleEvidence"/>).</summary>
    public RoleEvidence RoleEvidence { get; init; } = RoleEvidence.Structural;

    /// <summary>
    /// Short source-grounded reason for this node's architectural role, e.g.
    /// <c>"declaration kind: interface"</c>. Empty when not set.
    /// </summary>
    public string RoleReason { get; init; } = string.Empty;

    /// <summary>Source file this node is declared in.</summary>
    public string File { get; init; }

    /// <summary>Line within <see cref="File"/>.</summary>
    public int Line { get; init; }

    /// <summary>Whether this node is the focus of the graph.</summary>
    public bool IsFocus { get; init; }

    /// <summary>
    /// Every other source file this node spans, beyond <see cref="File"/>: a
    /// partial type's remaining parts, for example. Empty for an ordinary
    /// single-file node.
    /// </summary>
    public IReadOnlyList<string> AssociatedFiles { get; init; } = Array.Empty<string>();

    /// <summary>
    /// The precomputed column this node belongs to (higher = further downstream).
    /// Sentinel -1 means "no Layer supplied".
    /// </summary>
    public int Layer { get; init; } = -1;

    /// <summary>
    /// Stable compact placement slot. Defaults to <c>0</c>.
    /// </summary>
    public int Lane { get; init; }

    /// <summary>
    /// Optional source-grounded detail proven by the slice that discovered
    /// this node, for example a member signature or declared return type.
    /// It is not a natural-language explanation.
    /// </summary>
    public string Detail { get; init; } = string.Empty;

    /// <summary>
    /// Declared overload identity such as <c>Display(string)</c> or
    /// <c>Display()</c>. Empty for nodes whose target cannot be called.
    /// </summary>
    public string Signature { get; init; } = string.Empty;

    /// <summary>
    /// Direct, source-grounded facts owned by this node. These are stated
    /// without inference and travel with the serialized record.
    /// </summary>
    public IReadOnlyList<string> Facts { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Technology evidence owned by this node. It is empty unless a
    /// deterministic local fact proves a stack or category membership.
    /// </summary>
    public IReadOnlyList<global::NorlaRix.Core.Stacks.TechnologyFact> Technologies { get; init; } =
        Array.Empty<global::NorlaRix.Core.Stacks.TechnologyFact>();

    /// <summary>
    /// Declarative structure within this node's own slice, such as
    /// solution/project containment or class/interface members.
    /// </summary>
    public NodeStructure Structure { get; init; }

    /// <summary>Whether this node is an external/ambiguous target stub.</summary>
    public bool IsExternal
    {
        // The check is an ordinal, case-sensitive match on Kind, so "external" gives true while
        // "External" or "external " give false; a null Kind gives false without throwing. The flag
        // has no backing field, so it always follows Kind: a with-expression that changes Kind
        // changes it too, and it plays no separate part in record equality. System.Text.Json
        // writes it out but ignores it when reading back, because it has no setter.
        get { return Kind == "external"; }
    }

    /// <summary>
    /// Change status. Optional — static graph models leave it unset.
    /// </summary>
    public ChangeStatus Change { get; init; }

    /// <summary>
    /// Optional one-line change summary ("why this changed"). Empty until set.
    /// </summary>
    public string ChangeLabel { get; init; } = string.Empty;
}

/// <summary>
/// A directed relationship between two stable IDs — the edge unit; arrow = dependency direction.
/// </summary>
public sealed record RelEdge
{
    /// <summary>ID of the node the edge starts at.</summary>
    public required string SourceId { get; init; }

    /// <summary>ID of the node the edge points to.</summary>
    public required string TargetId { get; init; }

    /// <summary>Kind of relationship.</summary>
    public required RelationKind Kind { get; init; }

    /// <summary>
    /// Optional local fact carried from the source relationship, for example
    /// a constant startup target.
    /// </summary>
    public string Label { get; init; } = string.Empty;

    /// <summary>
    /// The proven call conditions summarised onto this edge. Empty (not null)
    /// for an unconditional dependency.
    /// </summary>
    public IReadOnlyList<CallCondition> Conditions { get; init; } = Array.Empty<CallCondition>();

    /// <summary>
    /// Corresponding change status for the edge between these IDs (see <see cref="RelNode.Change"/>).
    /// </summary>
    public ChangeStatus Change { get; init; }
}
