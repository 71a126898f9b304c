namespace NorlaRix.Core.Semantic;

/// <summary>
/// Where what the user has told us about a project lives.
///
/// One file per project, merged over the project's store before anything reads it:
/// everything lands on the same consumers, because none of them ever sees where a fact
/// came from. What was left out of the merge is the reason the file exists — the store
/// is rebuilt wholesale on every index, so anything the user said that only lived there
/// was said again on every run.
/// </summary>
public interface ISemanticStore
{
    /// <summary>
    /// Loads are per repository path; Changed passes the path whose file was written.
    /// </summary>
    SemanticCatalogue Load(string repositoryPath);
    void Save(string repositoryPath, SemanticCatalogue catalogue);
    /// <summary>
    /// Delete drops everything the user said about that repository.
    /// </summary>
    void Delete(string repositoryPath);
    event Action<string>? Changed;
}
