/*
 * Describes one shell that can be launched, with its executable, default arguments and icon glyph,
 * plus string constants for common shell names.
 */
namespace NorlaRix.Core.Models;

public sealed record InstalledShell(
    string Id,
    string DisplayName,
    string ExecutablePath,
    IReadOnlyList<string> DefaultArgs,
    string IconGlyph)
{
    /// <summary>
    /// Plain strings shared by every instance, such as "pwsh" or "cmd".
    /// </summary>
    public const string GitBash = "git-bash";
    public const string PowerShell7 = "pwsh";
    public const string WindowsPowerShell = "powershell";
    public const string Cmd = "cmd";
    public const string Bash = "bash";
    public const string Zsh = "zsh";
}
