using NorlaRix.Core.Abstractions;
using NorlaRix.Core.Common;

namespace NorlaRix.Core.Storage;

/// <summary>
/// Opens the persisted symbol index kept for a repository.
/// </summary>
public sealed class SqliteSymbolStoreFactory : ISymbolStoreFactory
{
    public string ResolveStorePath(string repositoryPath) => AppPaths.IndexFileForRepository(repositoryPath);

    /// <summary>
    /// Every open touches the index path first, and only then builds the store on it.
    /// </summary>
    public ISymbolStore Open(string storePath)
    {
        IndexMaintenance.Touch(storePath);
        return new SqliteSymbolStore(storePath);
    }
}
