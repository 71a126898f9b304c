/*
 * Reports that no editors are installed by always returning an empty list.
 */
using NorlaRix.Core.Abstractions;
using NorlaRix.Core.Models;

namespace NorlaRix.Core.Common;

public sealed class NoopEditorCatalog : IEditorCatalog
{
	public IReadOnlyList<InstalledEditor> DiscoverInstalled() => Array.Empty<InstalledEditor>();
}
