/*
 * Reports which of a fixed list of editors are installed, by checking whether each editor's app
 * bundle directory exists under /Applications.
 */
using NorlaRix.Core.Abstractions;
using NorlaRix.Core.Models;

namespace NorlaRix.Core.Mac.Editors;

/// <summary>
/// macOS implementation of <see cref="IEditorCatalog"/>: well-known app bundles under
/// <c>/Applications</c>.
/// </summary>
public sealed class MacEditorCatalog : IEditorCatalog
{
    /// <summary>
    /// The result keeps the candidate order and is empty when no bundle exists; only the
    /// directory's existence is checked, not its contents.
    /// </summary>
    public IReadOnlyList<InstalledEditor> DiscoverInstalled()
    {
        (string id, string name, string bundle)[] candidates =
        {
            ("vscode", "Visual Studio Code", "/Applications/Visual Studio Code.app"),
            ("sublime", "Sublime Text", "/Applications/Sublime Text.app"),
            ("zed", "Zed", "/Applications/Zed.app"),
            ("rider", "JetBrains Rider", "/Applications/Rider.app"),
        };

        var found = new List<InstalledEditor>();
        foreach (var (id, name, bundle) in candidates)
        {
            if (Directory.Exists(bundle))
                found.Add(new InstalledEditor(id, name, bundle));
        }

        return found;
    }
}
