using System.Text.Json;
using NorlaRix.Core.Abstractions;
using NorlaRix.Core.Common;
using NorlaRix.Core.Models;

namespace NorlaRix.Core.Projects;

/// <summary>
/// Single-file JSON persistence in the app data folder. Synchronous file IO is
/// deliberate: this app manages a handful of paths, writes are tiny, and the caller
/// serializes access.
/// </summary>
public sealed class JsonProjectStore : IProjectStore
{
    /// <summary>
    /// Path is fixed once per instance, so every instance reads and writes the same file.
    /// </summary>
    private readonly string _path = Path.Combine(AppPaths.DataRoot, "projects.json");
    /// <summary>
    /// The lock only serialises calls on this instance; separate instances or processes are not
    /// coordinated.
    /// </summary>
    private readonly object _gate = new();

    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    public IReadOnlyList<Project> Load()
    {
        lock (_gate)
        {
            try
            {
                // A missing file is a first run and yields an empty list.
                if (!File.Exists(_path)) return [];
                // A file containing JSON null deserialises to null, which becomes empty.
                return JsonSerializer.Deserialize<List<Project>>(File.ReadAllText(_path), Options) ?? [];
            }
            catch
            {
                // An unreadable or malformed file also yields empty, so a later Save overwrites
                // it.
                return [];
            }
        }
    }

    public void Save(IReadOnlyList<Project> projects)
    {
        lock (_gate)
        {
            try
            {
                // Creates the folder on first save; this does nothing if it already exists.
                Directory.CreateDirectory(AppPaths.DataRoot);
                // The whole file is replaced each save, so the list passed in must be complete.
                File.WriteAllText(_path, JsonSerializer.Serialize(projects, Options));
            }
            catch
            {
                // Persistence is best-effort; losing a write beats crashing the UI.
            }
        }
    }
}
