namespace NorlaRix.Semantic.Agents.Runtime;

/// <summary>Finds an agent's executable: PATH first, then the agent's conventional install folders.</summary>
public static class AgentExecutableResolver
{
    public static ResolvedExecutable Resolve(
        string stem, bool isWindows, IReadOnlyList<string> roots, IExecutableEnvironment environment)
    {
        // npm installs a .cmd shim on Windows; the native installers ship an .exe.
        IReadOnlyList<string> names = isWindows ? [stem + ".exe", stem + ".cmd"] : [stem];

        if (environment.FindOnPath(names) is { } onPath)
            return new ResolvedExecutable(AgentResolution.Path, onPath, []);

        foreach (var root in roots)
        {
            // "~/" roots are under the user's home folder.
            var folder = root.StartsWith("~/", StringComparison.Ordinal)
                ? Path.Combine(environment.HomeDirectory, root[2..])
                : root;
            foreach (var name in names)
            {
                var candidate = Path.Combine(folder, name);
                if (environment.FileExists(candidate))
                    return new ResolvedExecutable(AgentResolution.ConventionalRoot, candidate, []);
            }
        }

        return ResolvedExecutable.None;
    }
}
