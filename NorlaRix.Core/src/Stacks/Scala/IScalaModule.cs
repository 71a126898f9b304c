namespace NorlaRix.Core.Stacks.Scala;

/// <summary>
/// One Scala library's detection module. <see cref="Matches"/> answers whether
/// this module applies at all; <see cref="Contribute"/> records what it found.
/// </summary>
internal interface IScalaModule
{
    /// <summary>
    /// Called for every module, before Contribute; a module that returns false contributes nothing
    /// and its dispatched markers are not collected.
    /// </summary>
    bool Matches(ScalaContext ctx);
    /// <summary>
    /// Writes into the result shared by all modules, so entries added here may be shadowed by an
    /// earlier module's duplicates.
    /// </summary>
    void Contribute(ScalaContext ctx, ScalaModuleResult result);

    /// <summary>
    /// Library functions this module classifies through its own rules. The
    /// detector collects them from every matching module into the report.
    /// </summary>
    public IReadOnlyCollection<string> DispatchedMarkers => [];

    /// <summary>Call sites this module settles itself.</summary>
    public InfraSeams Seams => InfraSeams.None;

    /// <summary>Entry-point shapes this module recognises.</summary>
    public FrameworkEntryPoints EntryPoints => FrameworkEntryPoints.None;

    /// <summary>Cross-reference names this module answers to.</summary>
    public ReferenceVocabulary References => ReferenceVocabulary.None;

    /// <summary>Markup conventions this module recognises.</summary>
    public MarkupVocabulary Markup => MarkupVocabulary.None;
}
