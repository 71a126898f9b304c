using NorlaRix.Core.Common;

namespace NorlaRix.Semantic.Agents.Runtime;

/// <summary>What executable lookup reads of the machine: PATH, the home folder and the file system.</summary>
public interface IExecutableEnvironment
{
    /// <summary>The full path of the first of <paramref name="names"/> found on PATH, or null.</summary>
    string? FindOnPath(IReadOnlyList<string> names);

    string HomeDirectory { get; }

    bool FileExists(string path);
}

/// <summary>The running process's own environment.</summary>
public sealed class SystemExecutableEnvironment : IExecutableEnvironment
{
    public static SystemExecutableEnvironment Instance { get; } = new();

    private SystemExecutableEnvironment() { }

    public string? FindOnPath(IReadOnlyList<string> names) => ExecutableProbe.Resolve(names[0], names.Skip(1));

    public string HomeDirectory => Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

    public bool FileExists(string path) => File.Exists(path);
}
