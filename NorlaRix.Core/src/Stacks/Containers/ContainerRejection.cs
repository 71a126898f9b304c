namespace NorlaRix.Core.Stacks.Containers;

/// <summary>
/// A directory that looked like a container but was rejected, with the reason.
/// This is the "show skips with a reason" path for containers.
/// </summary>
public sealed record ContainerRejection(string Root, string Verdict, string Reason);
