using System;
using System.Collections.Generic;
using NorlaRix.Core.Models;
using NorlaRix.Core.Stacks;

namespace NorlaRix.Core.Relationships;

/// <summary>
/// One node in a flow graph. Id is a stable, human-citable token an agent
/// can give back to drill in - not a claim that it names a file path.
/// </summary>
public sealed record FlowNode
{
    /// <summary>
    /// Id, Label and Kind are required, so an object initializer that omits any of them does not
    /// compile.
    /// </summary>
    public required string Id { get; init; }
    public required string Label { get; init; }
    public required FlowNodeKind Kind { get; init; }

    /// <summary>
    /// The node's role in the trace, judged against its declared subject.
    /// How far it can be trusted is stated by <see cref="RoleEvidence"/>.
    /// </summary>
    public SymbolRole Role { get; init; }
    /// <summary>
    /// Defaults to Structural rather than Unknown, so a node built without setting this is
    /// presented as observed fact; any guessed or pattern-derived role has to set its evidence
    /// explicitly.
    /// </summary>
    public RoleEvidence RoleEvidence { get; init; } = RoleEvidence.Structural;
    /// <summary>
    /// Stays empty unless set, so a role can reach the consumer without any stated reason behind
    /// it.
    /// </summary>
    public string RoleReason { get; init; } = string.Empty;
    public string BoundaryKind { get; init; } = string.Empty;

    /// <summary>
    /// Collapsed count for this node - how many real nodes were folded into
    /// it rather than drawn individually. The scale concern is the whole
    /// reason for this field at all; any flow precise enough to be useful can
    /// easily be hundreds of nodes without it.
    /// </summary>
    public int Count { get; init; } = 1;
    public int Layer { get; init; }
    public int Lane { get; init; }
    public string File { get; init; } = string.Empty;
    public int Line { get; init; }

    /// <summary>
    /// False only for a definite external boundary with no breadcrumb competing.
    /// A dependency endpoint is exportable; it is not recursable code.
    /// </summary>
    public bool CanDrill { get; init; } = true;
    public bool IsSubject { get; init; }
    /// <summary>
    /// Record equality compares this list by reference, so two nodes with equal facts held in
    /// different list instances are not equal, and a with-expression shares the same list instance.
    /// </summary>
    public IReadOnlyList<string> Facts { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Inferred backend stacks found on this node. Like role, this is an
    /// explicit inference with evidence, never a schema claim.
    /// </summary>
    public IReadOnlyList<TechnologyFact> Technologies { get; init; } = Array.Empty<TechnologyFact>();

    /// <summary>
    /// How the node declared itself - see NodeStructure. Stated on its own so
    /// a consumer can tell a source's attribute from Flow's interpretation
    /// of it, instead of both being folded into a single label.
    /// </summary>
    public NodeStructure? Structure { get; init; }
    public string Detail { get; init; } = string.Empty;
}

public sealed record FlowEdge
{
    /// <summary>
    /// Both ends are required, so an edge cannot be created with either side left unnamed.
    /// </summary>
    public required string SourceId { get; init; }
    public required string TargetId { get; init; }
    public string Label { get; init; } = string.Empty;
    /// <summary>
    /// Compared by reference under record equality, the same as FlowNode.Facts.
    /// </summary>
    public IReadOnlyList<string> Facts { get; init; } = Array.Empty<string>();
}
