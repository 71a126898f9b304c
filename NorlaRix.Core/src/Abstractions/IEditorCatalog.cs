/*
 * Declares discovery of installed editors, returned as a read-only list.
 */
using NorlaRix.Core.Models;

namespace NorlaRix.Core.Abstractions;

public interface IEditorCatalog
{
    IReadOnlyList<InstalledEditor> DiscoverInstalled();
}
