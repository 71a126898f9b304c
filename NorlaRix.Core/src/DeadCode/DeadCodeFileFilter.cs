using NorlaRix.Core.Stacks;

namespace NorlaRix.Core.DeadCode;

/// <summary>
/// Decides whether a file is a legitimate home for a dead declaration — test scaffolding,
/// configuration, or generated output — rather than a place one was forgotten.
/// </summary>
internal sealed class DeadCodeFileFilter
{
    private readonly Func<string, string?> _readHead;
    /// <summary>
    /// Caches both results per path, so each file's head is read at most once.
    /// </summary>
    private readonly Dictionary<string, bool> _byPath = new(StringComparer.OrdinalIgnoreCase);

    public DeadCodeFileFilter(Func<string, string?>? readHead = null)
    {
        _readHead = readHead ?? GeneratedFiles.ReadHead;
    }

    public int ExcludedFileCount { get; private set; }

    public bool IsExcluded(string path)
    {
        // An empty path is treated as not excluded and is not cached.
        if (string.IsNullOrEmpty(path)) return false;
        if (_byPath.TryGetValue(path, out var cached)) return cached;

        var excluded = TestFiles.IsTest(path)
            || ConfigFiles.IsConfig(path)
            || GeneratedFiles.IsGenerated(path, _readHead);
        _byPath[path] = excluded;
        // The count is incremented only on the first lookup of a path, so it counts distinct
        // excluded files, not calls.
        if (excluded) ExcludedFileCount++;
        return excluded;
    }
}
