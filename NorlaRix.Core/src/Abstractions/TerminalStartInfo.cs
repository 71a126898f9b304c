namespace NorlaRix.Core.Abstractions;

/// <summary>Parameters for starting a terminal process, decoupled from any specific PTY library.</summary>
/// <param name="Executable">The executable path, e.g. bash, cmd.exe.</param>
/// <param name="Args">Arguments to pass in to Executable.</param>
/// <param name="WorkingDirectory">The directory to start the process in.</param>
/// <param name="Columns">The number of character columns.</param>
/// <param name="Rows">The number of character rows.</param>
/// <param name="Environment">Optional environment variables for the process; null when none are given.</param>
public sealed record TerminalStartInfo(
    string Executable,
    IReadOnlyList<string> Args,
    string WorkingDirectory,
    int Columns,
    int Rows,
    IReadOnlyDictionary<string, string>? Environment = null);
