namespace NorlaRix.Core.Stacks.Node;

/// <summary>One framework pass of the Node reader: it decides whether it applies to a repo and,
/// if so, writes its facts into the shared <see cref="NodeModuleResult"/>. Every vocabulary member
/// defaults to empty so a pass declares only what it owns.</summary>
internal interface INodeModule
{
    /// <summary>
    /// Decides applicability alone; Contribute is called only when this returns true.
    /// </summary>
    bool Matches(NodeContext ctx);

    void Contribute(NodeContext ctx, NodeModuleResult result);

    /// <summary>
    /// Default interface members: a pass that does not override one contributes nothing to the
    /// merged vocabulary.
    /// </summary>
    public IReadOnlyCollection<string> DispatchedMarkers => Array.Empty<string>();

    public InfraSeams Seams => InfraSeams.None;

    public IReadOnlyList<FileRoleRule> RoleFiles => Array.Empty<FileRoleRule>();

    public IReadOnlyCollection<string> StdlibMethods => Array.Empty<string>();

    public IReadOnlyCollection<string> NonPivotMethods => Array.Empty<string>();

    public FrameworkEntryPoints EntryPoints => FrameworkEntryPoints.None;

    public MarkupVocabulary Markup => MarkupVocabulary.None;

    public ReferenceVocabulary References => ReferenceVocabulary.None;
}
