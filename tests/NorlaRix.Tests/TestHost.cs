using Microsoft.Extensions.DependencyInjection;
using NorlaRix.Core.DependencyInjection;
using NorlaRix.Core.Linux.DependencyInjection;

namespace NorlaRix.Tests;

/// <summary>The services as a Linux program composes them, and throwaway repositories to point them at.</summary>
internal static class TestHost
{
    /// <summary>Every per-user store (projects, settings, indexes, worktrees) goes to a fresh folder.</summary>
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void IsolateDataRoot() =>
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("norlarix-data-").FullName);

    public static IServiceCollection Collection() =>
        new ServiceCollection().AddDallazoCore().AddDallazoFileLogging("tests").AddDallazoLinux();

    public static ServiceProvider Services() => Collection().BuildServiceProvider();

    public static string Repo(Dictionary<string, string> files)
    {
        var root = Directory.CreateTempSubdirectory("norlarix-").FullName;
        foreach (var (name, text) in files)
        {
            var path = Path.Combine(root, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, text);
        }
        return root;
    }
}
