namespace NorlaRix.Core.Abstractions;

public interface IFeatureGate
{
    /// Null = unlimited.
    int? MaxProjects { get; }

    /// The app allowance; null = unlimited.
    int? MaxApps { get; }

    /// <summary>
    /// True when one more project fits within MaxProjects, always true when it is null.
    /// </summary>
    bool CanAddProject(int currentCount);
    bool IsPro { get; }
    event EventHandler? Changed;
}
