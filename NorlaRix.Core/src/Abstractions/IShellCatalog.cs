/*
 * Lists installed shells and resolves a preferred shell id to an InstalledShell.
 */
using NorlaRix.Core.Models;

namespace NorlaRix.Core.Abstractions;

public interface IShellCatalog
{
    IReadOnlyList<InstalledShell> DiscoverInstalled();

    InstalledShell Resolve(string preferredId);
}
