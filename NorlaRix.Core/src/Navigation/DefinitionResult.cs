namespace NorlaRix.Core.Navigation;

/// <summary>Every candidate the resolver produced, plus how strong the trace was.</summary>
public sealed record DefinitionResult(IReadOnlyList<DefinitionTarget> Targets, DefinitionEvidence Evidence)
{
    /// <summary>
    /// Shared instance with no targets and evidence None, so NoticeFor on it gives "No definition
    /// found".
    /// </summary>
    public static readonly DefinitionResult Empty = new([], DefinitionEvidence.None);

    /// <summary>
    /// With several targets this is true while IsSettled is false. Single stays null and the user
    /// must choose.
    /// </summary>
    public bool Found => Targets.Count > 0;

    /// <summary>True when exactly one place can be offered. Several candidates need a human choice.</summary>
    public bool IsSettled => Targets.Count == 1;

    /// <summary>
    /// Null for zero targets as well as for several.
    /// </summary>
    public DefinitionTarget? Single => IsSettled ? Targets[0] : null;

    /// <summary>
    /// The plain-language explanation to show when nothing can be opened, or null when there is
    /// something to open.
    ///
    /// Keyed on what the index can and cannot see, not on failure of effort: a symbol can lack a
    /// definition for an honest reason (it comes from a package) as well as for a mundane one (a
    /// local variable, a typo), and the right copy differs.
    /// </summary>
    public DefinitionNotice? NoticeFor(string word) => Evidence switch
    {
        DefinitionEvidence.External => new DefinitionNotice(
            "Not in this project",
            word,
            "It comes from a package or the framework. This index holds one repository's own files, so there is no declaration here to open.",
            Evidence: "This repository uses the name but never declares it.",
            true),

        DefinitionEvidence.None when Targets.Count == 0 => new DefinitionNotice(
            "No definition found",
            word,
            "Nothing in this repository declares this name, and nothing here refers to it either.",
            Evidence: "It may be a local variable, a keyword, or a typo.",
            false),

        _ => null,
    };
}
