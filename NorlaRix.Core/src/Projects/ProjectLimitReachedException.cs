namespace NorlaRix.Core.Projects;

/// <summary>
/// Thrown when registering a project would exceed the plan's project limit.
/// </summary>
public sealed class ProjectLimitReachedException : InvalidOperationException
{
    public ProjectLimitReachedException(int limit) : base($"The Free plan covers {limit} project. Upgrade to Pro to register more.")
    {
        Limit = limit;
    }

    /// <summary>
    /// The limit the message quotes; when thrown from ProjectManager.Add with no maximum set, this
    /// is 0.
    /// </summary>
    public int Limit { get; }
}
