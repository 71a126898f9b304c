using System.IO;
using System.Text.Json;
using NorlaRix.Core.Common;

namespace NorlaRix.Core.Advice;

/// <summary>
/// JSON-file-backed implementation of <see cref="IAdviceDismissalStore"/>.
/// One file per repository, stored under the data folder, with a filename
/// derived from the repository path.
///
/// File location   : AppPaths.AdviceRoot/&lt;filename&gt;   (see AppPaths.AdviceFileFor)
/// Missing file    : an empty <see cref="AdviceDismissals"/> is returned
/// Corrupt JSON    : an empty <see cref="AdviceDismissals"/> is returned (fail-safe)
/// Empty dismissals: the file is deleted, keeping the store tidy
/// </summary>
public sealed class JsonAdviceDismissalStore : IAdviceDismissalStore
{
    // Coarse lock so a concurrent Load() can never observe a
    // half-written file while Save() is mid-write.
    private readonly object _gate = new();

    // Indented, camel-cased JSON.
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    /// <summary>
    /// Never throws: a missing file, bad JSON or any read error all come back as an empty set of
    /// dismissals.
    /// </summary>
    public AdviceDismissals Load(string repositoryPath)
    {
        lock (_gate)
        {
            try
            {
                var path = AppPaths.AdviceFileFor(repositoryPath);
                if (!File.Exists(path))
                {
                    return AdviceDismissals.Empty;
                }

                var json = File.ReadAllText(path);
                // A JSON "null" literal deserializes to null, so it is mapped to the empty value
                // rather than returned.
                var loaded = JsonSerializer.Deserialize<AdviceDismissals>(json, Options)
                             ?? AdviceDismissals.Empty;

                // Reconcile the loaded dismissals before handing them out.
                return loaded.Reconcile();
            }
            catch
            {
                // Corrupt or unreadable — treat as a clean slate rather than crashing.
                return AdviceDismissals.Empty;
            }
        }
    }

    /// <summary>
    /// Failures are swallowed, so a caller cannot tell whether the write happened.
    /// </summary>
    public void Save(string repositoryPath, AdviceDismissals dismissals)
    {
        lock (_gate)
        {
            try
            {
                var path = AppPaths.AdviceFileFor(repositoryPath);
                // Saving an empty set deletes the file, so a later Load sees the same empty result
                // as for a repository never saved.
                if (dismissals.IsEmpty)
                {
                    // An empty ledger isn't worth storing; deleting the file keeps the folder tidy.
                    if (File.Exists(path))
                    {
                        File.Delete(path);
                    }
                    return;
                }

                // The advice folder may not exist yet on first save; creating it is a no-op when
                // it does.
                Directory.CreateDirectory(AppPaths.AdviceRoot);
                // The stored copy always records the path it was saved under, whatever
                // RepositoryRoot the caller passed.
                var stamped = dismissals with { RepositoryRoot = repositoryPath };
                var json = JsonSerializer.Serialize(stamped, Options);
                // Written under the same lock as Load, so a reader in this instance never sees a
                // partial file.
                File.WriteAllText(path, json);
            }
            catch
            {
                // Best-effort persistence — advice dismissals are a convenience, not critical data.
            }
        }
    }
}
