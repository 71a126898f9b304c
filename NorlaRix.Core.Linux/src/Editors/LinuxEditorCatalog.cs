/*
 * Checks a fixed list of known editors against the machine and returns each one whose executable
 * can be resolved, together with its resolved path.
 */
using NorlaRix.Core.Abstractions;
using NorlaRix.Core.Common;
using NorlaRix.Core.Models;

namespace NorlaRix.Core.Linux.Editors;

public sealed class LinuxEditorCatalog : IEditorCatalog
{
    /// <summary>
    /// The order of this array is the order of the returned list.
    /// </summary>
    private static readonly (string Id, string DisplayName, string Executable)[] Candidates = new[]
    {
        ("vscode", "Visual Studio Code", "code"),
        ("sublime", "Sublime Text", "subl"),
        ("zed", "Zed", "zed"),
        ("gnome-text-editor", "GNOME Text Editor", "gnome-text-editor"),
        ("vim", "Vim", "vim"),
        ("nano", "Nano", "nano")
    };

    public IReadOnlyList<InstalledEditor> DiscoverInstalled()
    {
        var found = new List<InstalledEditor>();

        foreach (var candidate in Candidates)
        {
            var executablePath = ExecutableProbe.Resolve(candidate.Executable);
            // Candidates for which Resolve returns null are skipped, so the result can be empty.
            if (executablePath is null) continue;
            found.Add(new InstalledEditor(candidate.Id, candidate.DisplayName, executablePath));
        }

        return found;
    }
}
