using System.Diagnostics;
using NorlaRix.Core.Abstractions;
using NorlaRix.Core.Common;

namespace NorlaRix.Core.Mac.Launching;

/// <summary>
/// macOS implementation of <see cref="IExternalLauncher"/>. Editors are launched through the
/// <c>open -a</c> / <c>-g</c> / <c>subl</c> command lines.
/// </summary>
public sealed class MacExternalLauncher : IExternalLauncher
{
    /// <summary>
    /// How the line number is passed: DashG sends "-g path:line", PathColonLine appends ":line" to
    /// the path alone.
    /// </summary>
    private enum GotoStyle { DashG, PathColonLine }

    /// <summary>Known editors: app bundle plus its shell-command line relative to the bundle.</summary>
    private sealed record EditorCli(string Bundle, string CliRelativePath, GotoStyle Goto);

    /// <summary>
    /// Bundle is null when the editor came from PATH; Cli is null when the bundle has no shell
    /// command, so only "open -a" is possible.
    /// </summary>
    private sealed record EditorTarget(string? Bundle, string? Cli, GotoStyle Goto);

    private static readonly EditorCli[] KnownEditors =
    {
        new("/Applications/Visual Studio Code.app", "Contents/Resources/app/bin/code", GotoStyle.DashG),
        new("/Applications/VSCodium.app", "Contents/Resources/app/bin/codium", GotoStyle.DashG),
        new("/Applications/Cursor.app", "Contents/Resources/app/bin/cursor", GotoStyle.DashG),
        new("/Applications/Sublime Text.app", "Contents/SharedSupport/bin/subl", GotoStyle.PathColonLine),
    };

    /// <summary>
    /// Discovery touches the file system, so it runs once on first use and its result, including
    /// null, is kept for the instance's lifetime.
    /// </summary>
    private readonly Lazy<EditorTarget?> _editor = new(Discover);

    public bool IsEditorAvailable => _editor.Value is not null;

    public void OpenFolderInEditor(string directoryPath)
    {
        var ed = _editor.Value;
        // The shell command is preferred; "open -a" is used only when no command was found.
        if (ed?.Cli is { } cli)
        {
            Run(cli, directoryPath);
            return;
        }

        if (ed?.Bundle is { } bundle)
            Run("open", "-a", bundle, directoryPath);
    }

    public void OpenInEditor(string filePath, int line = 1)
    {
        var ed = _editor.Value;
        if (ed?.Cli is { } cli)
        {
            // With only a bundle, the file opens without a line, so the line argument is ignored.
            switch (ed.Goto)
            {
                case GotoStyle.DashG:
                    // For example "a.cs" at line 12 becomes "-g a.cs:12".
                    Run(cli, "-g", $"{filePath}:{line}");
                    return;
                case GotoStyle.PathColonLine:
                    Run(cli, $"{filePath}:{line}");
                    return;
            }
        }

        if (ed?.Bundle is { } bundle)
            Run("open", "-a", bundle, filePath);
    }

    public void RevealInFileManager(string filePath) => Run("open", "-R", filePath);

    public void OpenTerminal(string directoryPath) => Run("open", "-a", "Terminal", directoryPath);

    private static EditorTarget? Discover()
    {
        // Use the first installed bundle; its shell command is used only when present.
        foreach (var editor in KnownEditors)
        {
            // The order of KnownEditors is the priority; the first bundle present wins even if a
            // later one has a shell command.
            if (!Directory.Exists(editor.Bundle))
                continue;
            var cliPath = Path.Combine(editor.Bundle, editor.CliRelativePath);
            return new EditorTarget(editor.Bundle, File.Exists(cliPath) ? cliPath : null, editor.Goto);
        }

        // No editor bundle at all — fall back to a `code` shell command on PATH.
        var code = ExecutableProbe.Resolve("code");
        // A PATH "code" is assumed to take the "-g" form.
        return code is null ? null : new EditorTarget(null, code, GotoStyle.DashG);
    }

    /// <summary>
    /// Arguments go through ArgumentList without a shell, so paths with spaces need no quoting. A
    /// null argument is passed as empty.
    /// </summary>
    private static void Run(string file, params string[] args)
    {
        try
        {
            var psi = new ProcessStartInfo
            {
                FileName = file,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            foreach (var arg in args)
                psi.ArgumentList.Add(arg ?? string.Empty);
            // The process is neither awaited nor disposed, and its exit status is never checked.
            Process.Start(psi);
        }
        catch
        {
            // Launching is best-effort; a failure must not crash the caller's UI flow.
        }
    }
}
