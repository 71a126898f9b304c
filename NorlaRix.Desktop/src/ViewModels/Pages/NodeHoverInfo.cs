/*
 * Holds the display data for one hovered graph node as an immutable record, with computed flags
 * that report whether each optional text, fact list or count is present so a view can show or hide
 * those parts.
 */
namespace NorlaRix.Desktop.ViewModels.Pages;

public sealed record NodeHoverInfo(
    string Title,
    string Glyph,
    string KindText,
    Avalonia.Media.IBrush KindBrush,
    Avalonia.Media.IBrush KindSoftBrush,
    string Technology,
    string RoleReason,
    Avalonia.Media.IBrush RoleToneBrush,
    string Signature,
    string RelativePath,
    string Structure,
    string PrimaryType,
    System.Collections.Generic.IReadOnlyList<NodeHoverFact> Facts,
    int MoreFactCount,
    string NodeId = "",
    string Detail = "",
    string Definition = "",
    string TechnologyName = "",
    string TechnologyDetail = "",
    bool CanShowCode = false)
{
    public bool HasTechnology => Technology.Length > 0;

    public bool HasDetail => Detail.Length > 0;

    public bool HasDefinition => Definition.Length > 0;

    public bool HasTechnologyName => TechnologyName.Length > 0;

    public bool HasTechnologyDetail => TechnologyDetail.Length > 0;

    /// <summary>
    /// Actions are offered only when a node id was supplied; the default empty id turns them off.
    /// </summary>
    public bool HasActions => NodeId.Length > 0;

    public bool HasCode => CanShowCode;

    public bool HasRoleReason => RoleReason.Length > 0;

    public bool HasSignature => Signature.Length > 0;

    public bool HasPath => RelativePath.Length > 0;

    public bool HasStructure => Structure.Length > 0;

    public bool HasPrimaryType => PrimaryType.Length > 0;

    public bool HasFacts => Facts.Count > 0;

    public bool HasMoreFacts => MoreFactCount > 0;

    /// <summary>
    /// N0 adds group separators without decimals, so a count of 1234 reads "…and 1,234 more" under
    /// an English culture.
    /// </summary>
    public string MoreFactsText => $"…and {MoreFactCount:N0} more";
}
