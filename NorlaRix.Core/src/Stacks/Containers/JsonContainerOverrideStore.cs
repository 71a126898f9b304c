using System.Text.Json;
using NorlaRix.Core.Common;

namespace NorlaRix.Core.Stacks.Containers;

/// <summary>Persists merges per repository as JSON files under <c>AppPaths.ContainerOverrideRoot</c>.</summary>
public sealed class JsonContainerOverrideStore : IContainerOverrideStore
{
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true, PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
    private readonly object _gate = new();

    public ContainerOverrides Load(string repositoryPath)
    {
        // Reads share the gate with writes, so within one store instance a load never sees a
        // half-written file.
        lock (_gate)
        {
            try
            {
                var path = AppPaths.ContainerOverrideFileFor(repositoryPath);
                // A file holding JSON null deserializes to null and is read as no merges.
                return File.Exists(path) ? JsonSerializer.Deserialize<ContainerOverrides>(File.ReadAllText(path), Options) ?? ContainerOverrides.Empty : ContainerOverrides.Empty;
            }
            // An unreadable record is discarded as a whole.
            catch { return ContainerOverrides.Empty; }
        }
    }

    public void Save(string repositoryPath, ContainerOverrides overrides)
    {
        lock (_gate)
        {
            try
            {
                // An empty record removes the file instead of writing one, so a later Load sees no
                // file.
                if (overrides.IsEmpty) { ClearCore(repositoryPath); return; }
                Directory.CreateDirectory(AppPaths.ContainerOverrideRoot);
                // The record stores the repository root as the path it was saved under.
                File.WriteAllText(AppPaths.ContainerOverrideFileFor(repositoryPath), JsonSerializer.Serialize(overrides with { RepositoryRoot = repositoryPath }, Options));
            }
            catch { /* Saving is best effort. */ }
        }
    }

    public void Clear(string repositoryPath)
    {
        // This takes the same gate as Save, so a clear and a save never interleave.
        lock (_gate)
        {
            try { ClearCore(repositoryPath); } catch { }
        }
    }

    private static void ClearCore(string repositoryPath)
    {
        var path = AppPaths.ContainerOverrideFileFor(repositoryPath);
        if (File.Exists(path)) File.Delete(path);
    }
}
