using System.Collections.Generic;

namespace NorlaRix.Core.Stacks.Containers;

/// <summary>
/// One reviewed grouping: several app paths forming one logical project.
/// </summary>
/// <param name="MergedInto">
/// Root-relative path of the member that carries the base container identity.
/// </param>
/// <param name="Members">
/// Root-relative paths of every member, including <paramref name="MergedInto"/>.
/// </param>
public sealed record ContainerMerge(
    string MergedInto,
    IReadOnlyList<string> Members);
