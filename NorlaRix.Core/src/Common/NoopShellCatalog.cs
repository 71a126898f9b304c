/*
 * Finds no shells: discovery returns an empty list and resolving any preferred id returns null.
 */
using NorlaRix.Core.Abstractions;
using NorlaRix.Core.Models;

namespace NorlaRix.Core.Common;

public sealed class NoopShellCatalog : IShellCatalog
{
	public IReadOnlyList<InstalledShell> DiscoverInstalled() => Array.Empty<InstalledShell>();
	public InstalledShell? Resolve(string preferredId) => null;
}
