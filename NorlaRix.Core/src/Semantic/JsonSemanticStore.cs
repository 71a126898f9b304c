using System.Text.Json;
using NorlaRix.Core.Common;

namespace NorlaRix.Core.Semantic;

/// <summary>
/// JSON-file-backed <see cref="ISemanticStore"/>: one file per repository at
/// <see cref="AppPaths.SemanticFileFor"/>. A missing or corrupt file loads as an empty catalogue.
/// </summary>
public sealed class JsonSemanticStore : ISemanticStore
{
    // A Load never observes a half-written file.
    private readonly object _gate = new();

    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    public event Action<string>? Changed;

    public SemanticCatalogue Load(string repositoryPath)
    {
        lock (_gate)
        {
            try
            {
                var path = AppPaths.SemanticFileFor(repositoryPath);
                return File.Exists(path)
                    ? JsonSerializer.Deserialize<SemanticCatalogue>(File.ReadAllText(path), Options) ?? new SemanticCatalogue()
                    : new SemanticCatalogue();
            }
            catch
            {
                return new SemanticCatalogue();
            }
        }
    }

    public void Save(string repositoryPath, SemanticCatalogue catalogue)
    {
        lock (_gate)
        {
            var path = AppPaths.SemanticFileFor(repositoryPath);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, JsonSerializer.Serialize(catalogue with { RepositoryRoot = repositoryPath }, Options));
        }
        Changed?.Invoke(repositoryPath);
    }

    public void Delete(string repositoryPath)
    {
        lock (_gate)
        {
            var path = AppPaths.SemanticFileFor(repositoryPath);
            if (!File.Exists(path)) return;
            File.Delete(path);
        }
        Changed?.Invoke(repositoryPath);
    }
}
