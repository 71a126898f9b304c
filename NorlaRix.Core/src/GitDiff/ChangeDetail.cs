using NorlaRix.Core.Models;

namespace NorlaRix.Core.GitDiff;

/// <summary>
/// File-level kinds come first, then function-level, then connection-level.
/// </summary>
public enum ChangeKind
{
    FileAdded,
    FileDeleted,
    FileModified,
    FunctionAdded,
    FunctionDeleted,
    FunctionModified,
    ConnectionAdded,
    ConnectionRemoved,
}

/// <summary>
/// One line of a unified diff, already classified. Classifying here rather
/// than in each consumer keeps the diff view and the commit message from
/// disagreeing about what counts as an added line.
/// </summary>
public enum DiffLineKind
{
    /// <summary>Unchanged line kept for context.</summary>
    Context,
    /// <summary>
    /// Added and Removed are the only lines that count as change.
    /// </summary>
    Added,
    Removed,
}

/// <summary>One classified line of a unified diff: its text without the marker, and its number in the old and the new file.</summary>
public sealed record DiffLine(DiffLineKind Kind, string Text, int? OldLine = null, int? NewLine = null);
