/*
 * Loads and saves advice dismissals, keyed by repository path.
 */
namespace NorlaRix.Core.Advice;

public interface IAdviceDismissalStore
{
    AdviceDismissals Load(string repositoryPath);
    void Save(string repositoryPath, AdviceDismissals dismissals);
}
