/*
 * Opens files, folders and terminals in external Windows programs by starting processes. Editor
 * actions use the code command only when the constructor's one-time PATH probe found it, file
 * reveal goes through Explorer, and terminals use Windows Terminal if it is on PATH, else cmd.
 * Every launch swallows start failures, so callers get no error or result.
 */
using NorlaRix.Core.Abstractions;
using NorlaRix.Core.Common;
using System.Diagnostics;

namespace NorlaRix.Core.Windows.Launching;

public sealed class WindowsExternalLauncher : IExternalLauncher
{
    public WindowsExternalLauncher()
    {
        // The probe runs once here, so an editor installed later stays unavailable until a new
        // instance is created.
        IsEditorAvailable = ExecutableProbe.IsOnPath("code.cmd", ["code.exe", "code"]);
    }

    public bool IsEditorAvailable { get; }

    public void OpenInEditor(string filePath, int line = 1)
    {
        if (IsEditorAvailable)
        {
            Run("code", $"-g \"{filePath}:{line}\"", useShell: true);
        }
    }

    public void OpenFolderInEditor(string directoryPath)
    {
        if (IsEditorAvailable)
        {
            Run("code", $"\"{directoryPath}\"", useShell: true);
        }
    }

    public void RevealInFileManager(string filePath)
    {
        Run("explorer.exe", $"/select,\"{filePath}\"", useShell: false);
    }

    public void OpenTerminal(string directoryPath)
    {
        // Prefer Windows Terminal, fall back to cmd; both honour -d/working dir.
        if (ExecutableProbe.IsOnPath("wt.exe"))
        {
            Run("wt.exe", $"-d \"{directoryPath}\"", useShell: true);
            return;
        }

        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = "cmd.exe",
                WorkingDirectory = directoryPath,
                UseShellExecute = true
            });
        }
        catch
        {
        }
    }

    private static void Run(string file, string args, bool useShell)
    {
        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = file,
                Arguments = args,
                UseShellExecute = useShell,
                CreateNoWindow = true
            });
        }
        catch
        {
        }
    }
}
