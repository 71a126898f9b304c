using NorlaRix.Core.Abstractions;
using NorlaRix.Core.Common;
using NorlaRix.Core.Models;
using Microsoft.Win32;
using System.Runtime.Versioning;
using IOPath = System.IO.Path;

namespace NorlaRix.Core.Windows.Shells;

using Environment = global::System.Environment;

// Shell discovery for Windows. Every candidate is checked against what the system actually
// reports (known install locations, the Git for Windows registry entries, PATH), and the
// shells are listed in preference order: Git Bash, PowerShell 7, Windows PowerShell, cmd.

/// <summary>Terminal-shell inventory for Windows, with defaults resolved per machine.</summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsShellCatalog : IShellCatalog
{
    /// <summary>
    /// ProgramW6432 gives the 64-bit Program Files even from a 32-bit process, where
    /// SpecialFolder.ProgramFiles would point at the x86 folder.
    /// </summary>
    private static string ProgramFiles =>
        Environment.GetEnvironmentVariable("ProgramW6432")
        ?? Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);

    /// <summary>
    /// The order of additions is the preference order that Resolve relies on, so new shells must be
    /// inserted where they should rank.
    /// </summary>
    public IReadOnlyList<InstalledShell> DiscoverInstalled()
    {
        var shells = new List<InstalledShell>();

        // Git Bash — the known absolute locations, then the install registry, then PATH.
        var gitBash = FindGitBash();
        if (gitBash != null)
        {
            shells.Add(new InstalledShell("git-bash", "Git Bash", gitBash, ["-i"], "fa-brands fa-git-alt"));
        }

        var pwsh = FindFirst("pwsh.exe",
            IOPath.Combine(ProgramFiles, "PowerShell", "7", "pwsh.exe"));
        if (pwsh != null)
        {
            shells.Add(new InstalledShell("pwsh", "PowerShell 7", pwsh, ["-NoLogo"], "fa-solid fa-terminal"));
        }

        var winPowerShell = IOPath.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.System), "WindowsPowerShell", "v1.0", "powershell.exe");
        if (File.Exists(winPowerShell))
        {
            shells.Add(new InstalledShell("powershell", "Windows PowerShell", winPowerShell, ["-NoLogo"], "fa-solid fa-terminal"));
        }

        var comSpec = Environment.GetEnvironmentVariable("ComSpec");
        if (!string.IsNullOrWhiteSpace(comSpec) && File.Exists(comSpec))
        {
            shells.Add(new InstalledShell("cmd", "Command Prompt", comSpec, [], "fa-solid fa-square-terminal"));
        }

        return shells;
    }

    /// <summary>
    /// Runs discovery again on every call, so shells installed or removed since the last call are
    /// seen.
    /// </summary>
    public InstalledShell? Resolve(string? preferredId)
    {
        var installed = DiscoverInstalled();
        if (installed.Count == 0)
        {
            return null;
        }

        if (!string.IsNullOrWhiteSpace(preferredId))
        {
            // An unknown or uninstalled preferred id falls through to the default and is not
            // reported as an error.
            var preferred = installed.FirstOrDefault(s => string.Equals(s.Id, preferredId, StringComparison.OrdinalIgnoreCase));
            if (preferred != null)
            {
                return preferred;
            }
        }

        // DiscoverInstalled emits the shells in preference order, so the first installed one wins.
        return installed[0];
    }

    private static string? FindGitBash()
    {
        var candidates = new List<string>
        {
            IOPath.Combine(ProgramFiles, "Git", "bin", "bash.exe"),
            IOPath.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Git", "bin", "bash.exe"),
            IOPath.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Programs", "Git", "bin", "bash.exe"),
        };

        // Registry paths are checked after the fixed locations, so a standard install wins over
        // the one recorded in the registry.
        foreach (var root in ReadGitInstallPaths())
        {
            candidates.Add(IOPath.Combine(root, "bin", "bash.exe"));
        }

        foreach (var candidate in candidates)
        {
            if (File.Exists(candidate))
            {
                return candidate;
            }
        }

        // Trust PATH only when it points at a Git install — a stray bash.exe elsewhere on PATH
        // (such as the WSL launcher) is not the tool.
        var onPath = ExecutableProbe.Resolve("bash.exe");
        // The check is a substring match on the whole resolved path, so any directory name
        // containing "Git" qualifies.
        return onPath != null && onPath.Contains("Git", StringComparison.OrdinalIgnoreCase)
            ? onPath
            : null;
    }

    private static IEnumerable<string> ReadGitInstallPaths()
    {
        // Both hives, both registry views: a 32-bit install lands under WOW6432Node,
        // so neither location may be assumed.
        foreach (var hive in new[] { RegistryHive.LocalMachine, RegistryHive.CurrentUser })
        {
            foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            {
                string? value = null;
                try
                {
                    using var baseKey = RegistryKey.OpenBaseKey(hive, view);
                    using var key = baseKey.OpenSubKey(@"SOFTWARE\GitForWindows");
                    value = key?.GetValue("InstallPath") as string;
                }
                catch
                {
                    // Registry access is best-effort discovery.
                }

                if (!string.IsNullOrWhiteSpace(value))
                {
                    yield return value;
                }
            }
        }
    }

    private static string? FindFirst(string onPath, params string[] absolute)
        => ExecutableProbe.Resolve(onPath) ?? absolute.FirstOrDefault(File.Exists);
}
