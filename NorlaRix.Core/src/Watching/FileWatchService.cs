/*
 * Watches a directory tree for file and folder changes and raises ChangesDetected once a burst of
 * activity has gone quiet. FileSystemWatcher events are dropped when a path segment matches a
 * common build, dependency or VCS folder name, and each remaining event restarts a one-shot 900 ms
 * timer. _gate guards the watcher, timer, root and enabled flag. Watch and the Enabled setter stop
 * any existing watcher before starting a new one, and Stop clears the root.
 */
using System.IO;

namespace NorlaRix.Core.Watching;

public sealed class FileWatchService : IFileWatcher, IDisposable
{
    private const int DebounceMs = 900;
    private static readonly HashSet<string> IgnoredDirs = new(StringComparer.OrdinalIgnoreCase)
    {
        ".git", ".hg", ".svn", "node_modules", "bin", "obj", "dist", "out", "build", "target",
        ".vs", ".idea", ".vscode", "coverage", "__pycache__", "vendor", ".next", ".nuxt",
        ".svelte-kit", ".gradle", ".angular", ".venv", "venv"
    };

    private readonly object _gate = new();
    private FileSystemWatcher? _watcher;
    private Timer? _debounce;
    private string? _root;
    private bool _enabled = true;

    public event EventHandler? ChangesDetected;
    public event EventHandler? EnabledChanged;

    public bool Enabled
    {
        get => _enabled;
        set
        {
            lock (_gate)
            {
                if (_enabled == value)
                {
                    return;
                }
                _enabled = value;
                if (_enabled)
                {
                    StartLocked();
                }
                else
                {
                    StopLocked();
                }
            }
            // Raised outside the lock, and only when the value actually changed.
            EnabledChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public void Watch(string rootPath)
    {
        lock (_gate)
        {
            _root = rootPath;
            StopLocked();
            if (_enabled)
            {
                StartLocked();
            }
        }
    }

    public void Stop()
    {
        lock (_gate)
        {
            _root = null;
            StopLocked();
        }
    }

    private void StartLocked()
    {
        StopLocked();
        // A missing root leaves no watcher and reports nothing; a later Watch call is needed to
        // try again.
        if (_root is null || !Directory.Exists(_root))
        {
            return;
        }

        try
        {
            var watcher = new FileSystemWatcher(_root)
            {
                IncludeSubdirectories = true,
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastWrite,
                InternalBufferSize = 64 * 1024
            };
            watcher.Changed += OnChanged;
            watcher.Created += OnChanged;
            watcher.Deleted += OnChanged;
            watcher.Renamed += OnRenamed;
            watcher.Error += OnError;
            watcher.EnableRaisingEvents = true;
            _watcher = watcher;
        }
        catch
        {
            // Watching is a convenience feature; the absence of it must not
            // surface as a failure to the user.
            _watcher = null;
        }
    }

    private void StopLocked()
    {
        var watcher = _watcher;
        if (watcher is not null)
        {
            try
            {
                watcher.EnableRaisingEvents = false;
                watcher.Dispose();
            }
            catch
            {
                // Best-effort teardown.
            }
            _watcher = null;
        }
        // Disposing the timer also drops any notification still waiting to fire.
        _debounce?.Dispose();
        _debounce = null;
    }

    private void OnChanged(object sender, FileSystemEventArgs e)
    {
        if (IsIgnored(e.FullPath))
        {
            return;
        }
        Bump();
    }

    private void OnRenamed(object sender, RenamedEventArgs e)
    {
        // A rename counts unless both the old and new paths are ignored, so moving a file out of
        // node_modules into src still triggers a refresh.
        if (IsIgnored(e.FullPath) && IsIgnored(e.OldFullPath))
        {
            return;
        }
        Bump();
    }

    private void OnError(object sender, ErrorEventArgs e)
    {
        // A dropped-buffer error still means "something changed"; refresh rather
        // than leaving the user with a silently stale tree.
        Bump();
    }

    private void Bump()
    {
        lock (_gate)
        {
            if (!_enabled)
            {
                return;
            }
            _debounce?.Dispose();
            // One-shot trailing debounce: events arriving 100 ms apart keep replacing the timer,
            // and one notification fires 900 ms after the last of them.
            _debounce = new Timer(_ => Fire(), null, DebounceMs, Timeout.Infinite);
        }
    }

    /// <summary>
    /// Runs on a timer thread outside the lock, so ChangesDetected handlers are called off the
    /// watcher's threads.
    /// </summary>
    private void Fire()
    {
        if (_enabled)
        {
            ChangesDetected?.Invoke(this, EventArgs.Empty);
        }
    }

    private static bool IsIgnored(string fullPath)
    {
        // Any segment counts, including the file name itself, compared without regard to case; for
        // example, a file named "build" or a path through "Bin" is ignored.
        foreach (var part in fullPath.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar))
        {
            if (IgnoredDirs.Contains(part))
            {
                return true;
            }
        }
        return false;
    }

    public void Dispose()
    {
        lock (_gate)
        {
            StopLocked();
        }
    }
}
