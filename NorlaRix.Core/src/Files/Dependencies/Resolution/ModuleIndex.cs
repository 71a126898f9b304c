using NorlaRix.Core.Relationships;
using NorlaRix.Core.Stacks;

namespace NorlaRix.Core.Files.Dependencies.Resolution;

/// <summary>
/// Maps project modules by NAME — the file stem, plus the component aliases the stack report
/// names — to the project files that define them.
/// </summary>
internal static class ModuleIndex
{
    /// <summary>Module name → candidate project files: every file under its bare stem, and every
    /// component alias under the file it names.</summary>
    public static Dictionary<string, List<string>> Build(HashSet<string> files, StackReport? stack)
    {
        var byName = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        foreach (var file in files)
        {
            // Same-named files in different folders all stay candidates under the stem; the list
            // keeps them all.
            Add(Path.GetFileNameWithoutExtension(file), file);
        }

        // Component aliases reach the project file they name, matched by normalised path.
        var byRepoPath = new Dictionary<string, string>(files.Count, StringComparer.OrdinalIgnoreCase);
        foreach (var file in files)
        {
            // If two files normalise to one key, the last one wins the alias.
            byRepoPath[RoleMap.Norm(file)] = file;
        }
        foreach (var alias in stack?.ComponentAliases ?? [])
        {
            // An alias whose file is outside the set is skipped.
            if (byRepoPath.TryGetValue(RoleMap.Norm(alias.File), out var owner))
            {
                Add(alias.Alias, owner);
            }
        }

        return byName;

        void Add(string name, string path)
        {
            if (!byName.TryGetValue(name, out var list))
            {
                byName[name] = list = [];
            }

            // A file is listed once per name even when the stem and an alias coincide.
            if (!list.Contains(path, StringComparer.OrdinalIgnoreCase))
            {
                list.Add(path);
            }
        }
    }
}
