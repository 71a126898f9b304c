namespace NorlaRix.Core.Common;

/// <summary>
/// Per-process session descriptors under %LocalAppData%\NorlaRix\sessions\. The GUI writes
/// one on startup, deletes it on exit, and the --git CLI path enumerates them to hand a
/// review request over when one is already running (doc/launching.md).
/// </summary>
public static class AppSessions {
    /// <summary>
    /// One descriptor per process id, so a restarted process reusing a pid overwrites the old file.
    /// </summary>
    public static string FileFor(int pid) => Path.Combine(AppPaths.SessionRoot, $"{pid}.json");

    /// <summary>Record this process's endpoint (atomic-ish overwrite of its own descriptor).</summary>
    public static void Write(int pid, int port, string token) {
        Directory.CreateDirectory(AppPaths.SessionRoot);
        // The anonymous object's property names must match AppSession's so All can deserialize it
        // back with the same options.
        File.WriteAllText(FileFor(pid), PayloadJson.Serialize(new { Pid = pid, Port = port, Token = token, StartedUtc = DateTime.UtcNow }));
    }

    public static void Delete(int pid) {
        // Failure to delete is ignored; a leftover file is pruned later by All once the pid is
        // dead.
        try {
            string file = FileFor(pid);
            if (File.Exists(file)) {
                File.Delete(file);
            }
        } catch {
        }
    }

    /// <summary>Live sessions only; stale descriptors (dead pids, corrupt files) are pruned.</summary>
    public static IReadOnlyList<AppSession> All() {
        if (!Directory.Exists(AppPaths.SessionRoot)) {
            return Array.Empty<AppSession>();
        }

        List<AppSession> result = new();
        foreach (string file in SafeFiles()) {
            AppSession? session = null;
            try {
                session = System.Text.Json.JsonSerializer.Deserialize<AppSession>(File.ReadAllText(file), PayloadJson.Options);
            } catch {
            }

            // Unreadable files and descriptors without a usable port or token are skipped but left
            // on disk.
            if (session is null || session.Port <= 0 || string.IsNullOrEmpty(session.Token)) {
                continue;
            }

            if (!IsAlive(session.Pid)) {
                TryDelete(file); // stale: the app died without cleaning up
                continue;
            }

            result.Add(session);
        }

        // Most recently started session first.
        return result.OrderByDescending(s => s.StartedUtc).ToList();
    }

    /// <summary>Prune stale descriptors without returning them (idempotent).</summary>
    public static void Prune() => All();

    private static IEnumerable<string> SafeFiles() {
        try {
            return Directory.EnumerateFiles(AppPaths.SessionRoot, "*.json").ToList();
        } catch {
            return Array.Empty<string>();
        }
    }

    private static bool IsAlive(int pid) {
        if (pid <= 0) {
            return false;
        }

        try {
            using System.Diagnostics.Process process = System.Diagnostics.Process.GetProcessById(pid);
            return !process.HasExited;
        } catch (ArgumentException) {
            return false; // no such process
        } catch {
            // Only a missing process prunes a descriptor; any other failure keeps it.
            return true; // cannot tell (permissions): treat as alive rather than pruning live work
        }
    }

    private static void TryDelete(string file) {
        try {
            File.Delete(file);
        } catch {
        }
    }
}
