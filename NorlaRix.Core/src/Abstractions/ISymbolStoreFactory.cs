/*
 * Open takes a store path, such as the one ResolveStorePath returns for a repository.
 */
namespace NorlaRix.Core.Abstractions;

public interface ISymbolStoreFactory
{
    string ResolveStorePath(string repositoryPath);
    ISymbolStore Open(string storePath);
}
