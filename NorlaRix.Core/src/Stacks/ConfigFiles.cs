/*
 * Classifies a source path as configuration or not. It normalises separators, then picks a rule by
 * the lower-cased extension, combining the directory test, a name-suffix test and fixed file
 * names; any other extension is never configuration.
 */
namespace NorlaRix.Core.Stacks;

/// <summary>
/// Which source files read configuration, decided by their extension together with where they sit
/// and what they are named.
/// </summary>
internal static class ConfigFiles
{
    public static bool IsConfig(string path)
    {
        if (string.IsNullOrEmpty(path)) return false;
        // Backslashes become slashes so that InDir, which splits only on '/', also sees the
        // directories of Windows paths.
        var p = path.Replace('\\', '/');
        var name = Path.GetFileName(p);
        var ext = Path.GetExtension(p).ToLowerInvariant();
        switch (ext)
        {
            case ".php":
                return InDir(p, "config") || InDir(p, "bootstrap");
            case ".js": case ".ts": case ".mjs": case ".mts": case ".cjs": case ".cts":
                // `vite.config.ts` passes on its stem, and `.eslintrc.js` passes as a dotfile
                // containing "rc".
                return InDir(p, "config") || StemEndsWith(name, ".config")
                    || (name.StartsWith(".", StringComparison.Ordinal) && name.Contains("rc", StringComparison.Ordinal));
            case ".py":
                return InDir(p, "migrations") || InDir(p, "alembic") || InDir(p, "config") || InDir(p, "settings")
                    || name is "settings.py" or "conftest.py" or "config.py" or "manage.py" or "wsgi.py" or "asgi.py"
                        or "apps.py" or "setup.py" or "gunicorn.conf.py" or "celeryconfig.py" or "env.py";
            case ".sbt": case ".sc": case ".scala":
                // Every `.sbt` counts, while `.scala` and `.sc` count only under a `project`
                // directory.
                return ext == ".sbt" || InDir(p, "project");
            case ".kts":
                return true;
            default:
                return false;
        }
    }

    private static bool InDir(string forwardSlashedPath, string segment)
    {
        var parts = forwardSlashedPath.Split('/', StringSplitOptions.RemoveEmptyEntries);
        // The last part, the file name, is skipped, so only directories match: `config/app.php`
        // splits into ["config","app.php"] and matches at index 0.
        for (var i = 0; i < parts.Length - 1; i++)
            if (string.Equals(parts[i], segment, StringComparison.OrdinalIgnoreCase))
                return true;
        return false;
    }

    private static bool StemEndsWith(string fileName, string suffix)
        => Path.GetFileNameWithoutExtension(fileName).EndsWith(suffix, StringComparison.OrdinalIgnoreCase);
}
