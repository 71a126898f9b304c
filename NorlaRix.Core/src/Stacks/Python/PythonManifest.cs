using System.Text;

namespace NorlaRix.Core.Stacks.Python;

/// <summary>The reading of a project's manifest, one entry per shape of the ecosystem —
/// requirements files and the manifests that carry their own list. Text reading, never
/// import resolution; a missing file reads as empty.</summary>
internal static class PythonManifest
{
    public static string Read(RepoScan scan)
    {
        // Every file's text is joined with a newline, so the result is a single blob for substring
        // matching and an absent file adds only a blank line.
        var sb = new StringBuilder();
        foreach (var glob in Globs)
            sb.Append(scan.Read(glob, cap: 16)).Append('\n');
        // Split requirement names are read the same way as whole manifests, so they match in any
        // folder the scan reaches, each capped at 16 files.
        foreach (var name in SplitNames)
            sb.Append(scan.Read(name, cap: 16)).Append('\n');
        return sb.ToString();
    }

    private static readonly string[] Globs =
        { "requirements.txt", "requirements-dev.txt", "pyproject.toml", "setup.py",
          "setup.cfg", "Pipfile" };

    private static readonly string[] SplitNames =
        { "base.txt", "production.txt", "prod.txt", "development.txt", "dev.txt", "test.txt",
          "local.txt", "common.txt" };
}
