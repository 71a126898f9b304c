using NorlaRix.Core.Models;

namespace NorlaRix.Core.Relationships;

/// <summary>
/// Whether a node also changed between the two commits being compared, and how.
/// Orthogonal to "new" / "was absent": a changed node is by definition present at
/// the newer commit, and a deleted one is compared through its old line range.
/// </summary>
public enum ChangeStatus
{
    None,
    Added,
    Removed,
    Modified,
}

/// <summary>
/// Zoom levels of the flow view, from the overview down to single features.
/// </summary>
public enum FlowLevel
{
    Overview,
    App,
    RoleFocus,
    BoundaryFocus,
    RoleFiles,
    Apps,
    Features,
    FeatureFocus,
}

/// <summary>
/// Kinds of node the flow view draws.
/// </summary>
public enum FlowNodeKind
{
    User,
    App,
    Boundary,
    RoleCluster,
    Member,
    Feature,
}

/// <summary>
/// Shape a node is drawn with.
/// </summary>
public enum NodeSilhouette
{
    Card,
    Stadium,
    Circle,
    Cylinder,
    Hexagon,
    Shield,
    External,
}

/// <summary>
/// Auto lets the graph pick its granularity; the others force files, classes or functions.
/// </summary>
public enum ProjectGraphScope
{
    Auto,
    Files,
    Classes,
    Functions,
}

/// <summary>
/// Kinds of edge between two symbols.
/// </summary>
public enum RelationKind
{
    Calls,
    InheritsFrom,
    Contains,
    UsesType,
    Touches,
}

/// <summary>
/// Declared is the strongest evidence for a role, Convention the weakest.
/// </summary>
public enum RoleEvidence
{
    Declared,
    FileIdentity,
    Structural,
    Convention,
}
