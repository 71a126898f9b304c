/*
 * Tallies a list of code changes into one counter per change kind, and Total adds all eight
 * counters together. GraphDiff carries one of these as its Summary.
 */
namespace NorlaRix.Core.GitDiff;

public sealed record DiffSummary
{
    public int FilesAdded { get; init; }
    public int FilesDeleted { get; init; }
    public int FilesModified { get; init; }
    public int FunctionsAdded { get; init; }
    public int FunctionsDeleted { get; init; }
    public int FunctionsModified { get; init; }
    public int ConnectionsAdded { get; init; }
    public int ConnectionsRemoved { get; init; }
    /// <summary>
    /// For example, a list holding two FileAdded changes and one FunctionModified change gives
    /// FilesAdded 2, FunctionsModified 1 and Total 3.
    /// </summary>
    public int Total => FilesAdded + FilesDeleted + FilesModified + FunctionsAdded + FunctionsDeleted
                        + FunctionsModified + ConnectionsAdded + ConnectionsRemoved;
    /// <summary>
    /// Walks the list once per kind, so eight passes in all. A change whose Kind is none of these
    /// eight values is not counted, and Total can then be less than changes.Count. An empty list
    /// gives all zeros.
    /// </summary>
    public static DiffSummary From(IReadOnlyList<CodeChange> changes) => new()
    {
        FilesAdded = changes.Count(c => c.Kind == ChangeKind.FileAdded),
        FilesDeleted = changes.Count(c => c.Kind == ChangeKind.FileDeleted),
        FilesModified = changes.Count(c => c.Kind == ChangeKind.FileModified),
        FunctionsAdded = changes.Count(c => c.Kind == ChangeKind.FunctionAdded),
        FunctionsDeleted = changes.Count(c => c.Kind == ChangeKind.FunctionDeleted),
        FunctionsModified = changes.Count(c => c.Kind == ChangeKind.FunctionModified),
        ConnectionsAdded = changes.Count(c => c.Kind == ChangeKind.ConnectionAdded),
        ConnectionsRemoved = changes.Count(c => c.Kind == ChangeKind.ConnectionRemoved),
    };
}
