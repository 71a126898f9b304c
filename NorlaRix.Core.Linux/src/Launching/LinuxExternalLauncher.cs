/*
 * Opens folders, files and terminals on Linux by starting external programs without a shell. VS
 * Code is used when "code" was on PATH at construction, and xdg-open is used otherwise. Terminals
 * are tried in a fixed order. Every path goes through Quote and every start goes through Run,
 * which swallows failures, so callers never learn whether a launch worked.
 */
using System.Diagnostics;
using System.Text;
using NorlaRix.Core.Abstractions;
using NorlaRix.Core.Common;

namespace NorlaRix.Core.Linux.Launching;

public sealed class LinuxExternalLauncher : IExternalLauncher
{
    /// <summary>
    /// Args is glued directly before the quoted path. A trailing space makes a separate argument,
    /// "=" joins them, and an empty value passes no directory, relying only on the working
    /// directory.
    /// </summary>
    private static readonly (string File, string Args)[] Terminals =
    {
        ("x-terminal-emulator", ""),
        ("gnome-terminal", "--working-directory="),
        ("konsole", "--workdir "),
        ("xfce4-terminal", "--working-directory="),
        ("tilix", "--working-directory="),
        ("alacritty", "--working-directory "),
        ("kitty", "--directory "),
        ("xterm", "")
    };

    public bool IsEditorAvailable { get; }

    public LinuxExternalLauncher()
    {
        // Checked once per instance, so later changes to PATH are not seen.
        IsEditorAvailable = ExecutableProbe.IsOnPath("code");
    }

    public void OpenFolderInEditor(string directoryPath)
    {
        // VS Code opens a folder directly; otherwise fall back to the default file opener.
        if (IsEditorAvailable) Run("code", Quote(directoryPath));
        else Run("xdg-open", Quote(directoryPath));
    }

    public void OpenInEditor(string filePath, int line = 1)
    {
        if (IsEditorAvailable) Run("code", $"-g {Quote($"{filePath}:{line}")}");
        else Run("xdg-open", Quote(filePath));
    }

    public void RevealInFileManager(string filePath)
    {
        // There's no portable "select file" on Linux — open the containing folder.
        var directory = Path.GetDirectoryName(filePath) ?? filePath;
        // GetDirectoryName returns null for a root path, in which case the path itself is opened.
        Run("xdg-open", Quote(directory));
    }

    public void OpenTerminal(string directoryPath)
    {
        foreach (var (file, arg) in Terminals)
        {
            // The first terminal found on PATH is launched and the loop ends. If none is found,
            // nothing happens.
            if (!ExecutableProbe.IsOnPath(file)) continue;
            var args = string.IsNullOrEmpty(arg) ? string.Empty : $"{arg}{Quote(directoryPath)}";
            Run(file, args, workingDirectory: directoryPath);
            return;
        }
    }

    // Wraps a value in quotes so that it is always passed as a single argument.
    private static string Quote(string? value)
    {
        var builder = new StringBuilder("\"");
        var backslashes = 0;

        foreach (var c in value ?? string.Empty)
        {
            if (c == '\\')
            {
                backslashes++;
                continue;
            }

            // Backslashes before a quote are doubled, plus one more to escape the quote; elsewhere
            // they stay literal. So a\"b becomes "a\\\"b".
            builder.Append('\\', c == '"' ? backslashes * 2 + 1 : backslashes);
            backslashes = 0;
            builder.Append(c);
        }

        // Trailing backslashes are doubled so the closing quote stays unescaped, so a\ becomes
        // "a\\".
        builder.Append('\\', backslashes * 2);
        return builder.Append('"').ToString();
    }

    private static void Run(string file, string args, string? workingDirectory = null)
    {
        try
        {
            var psi = new ProcessStartInfo
            {
                FileName = file,
                Arguments = args,
                UseShellExecute = false,
                CreateNoWindow = true
            };

            if (workingDirectory is not null)
                psi.WorkingDirectory = workingDirectory;

            // Any exception from starting the process is swallowed by the catch below.
            Process.Start(psi);
        }
        catch
        {
        }
    }
}
