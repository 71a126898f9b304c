/*
 * How a file changed between two commits: added, deleted, modified or renamed.
 */
namespace NorlaRix.Core.Git;

public enum GitFileChangeKind
{
    Added,
    Deleted,
    Modified,
    Renamed,
}
