/*
 * Holds a project folder with its indexing counts, detected language and framework, and an
 * optional pinned branch. NewFor builds a fresh entry from a path alone and names it after that
 * path's last folder.
 */
namespace NorlaRix.Core.Models;

public sealed record Project
{
    public required Guid Id { get; init; }
    public required string Name { get; init; }
    public required string Path { get; init; }
    public DateTimeOffset CreatedAt { get; init; } = DateTimeOffset.UtcNow;
    public DateTimeOffset? LastOpenedAt { get; init; }
    public DateTimeOffset? LastIndexedAt { get; init; }
    public int FileCount { get; init; }
    public int SymbolCount { get; init; }
    public int ReferenceCount { get; init; }
    public string? Language { get; init; }
    public string? Framework { get; init; }
    public bool IsDemo { get; init; }

    // Null = follow whatever branch is checked out. Non-null = this project stays on this branch.
    public string? PinnedBranch { get; init; }

    /// <summary>
    /// Sets CreatedAt again here, so that CreatedAt holds the same moment as the new Guid.
    /// </summary>
    public static Project NewFor(string path) => new()
    {
        Id = Guid.NewGuid(),
        Name = FolderName(path),
        Path = path,
        CreatedAt = DateTimeOffset.UtcNow,
    };

    private static string FolderName(string path)
    {
        // Trailing separators are stripped first, since GetFileName("repo/") would return an empty
        // string.
        var trimmed = path.TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar);
        var name = System.IO.Path.GetFileName(trimmed);
        // On Windows, a drive root such as "C:\" trims to "C:", which has no file name, so "C:"
        // itself becomes the name.
        return string.IsNullOrEmpty(name) ? trimmed : name;
    }
}
