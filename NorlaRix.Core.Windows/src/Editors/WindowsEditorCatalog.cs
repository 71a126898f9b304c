/*
 * Finds installed editors by checking a fixed list of known executable paths under the user's
 * local app data folder and Program Files. It returns at most one entry per display name, in list
 * order.
 */
using NorlaRix.Core.Abstractions;
using NorlaRix.Core.Models;

namespace NorlaRix.Core.Windows.Editors;

public sealed class WindowsEditorCatalog : IEditorCatalog
{
    public IReadOnlyList<InstalledEditor> DiscoverInstalled()
    {
        var localAppData = System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData);
        var programFiles = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFiles);

        // Order decides which candidate wins when two share a display name. If both the per-user
        // and system-wide VS Code exist, only the "vscode" entry is reported, because it comes
        // first.
        var candidates = new (string Id, string Name, string ExePath)[]
        {
            ("vscode", "Visual Studio Code", Path.Combine(localAppData, "Programs", "Microsoft VS Code", "Code.exe")),
            ("vscode-system", "Visual Studio Code", Path.Combine(programFiles, "Microsoft VS Code", "Code.exe")),
            ("vscode-insiders", "VS Code Insiders", Path.Combine(localAppData, "Programs", "Microsoft VS Code Insiders", "Code - Insiders.exe")),
            ("sublime", "Sublime Text", Path.Combine(programFiles, "Sublime Text", "sublime_text.exe")),
            ("notepadpp", "Notepad++", Path.Combine(programFiles, "Notepad++", "notepad++.exe")),
        };

        var results = new List<InstalledEditor>();
        var seenNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (id, name, exe) in candidates)
        {
            if (!File.Exists(exe)) continue;
            // The name set ignores case, so a later candidate whose name differs only in letter
            // case is skipped too.
            if (!seenNames.Add(name)) continue;
            results.Add(new InstalledEditor(id, name, exe));
        }
        // When no candidate exists on disk, the result is an empty list rather than null.
        return results;
    }
}
