namespace NorlaRix.Core.Watching;

public interface IFileWatcher : IDisposable
{
    /// <summary>
    /// When disabled, incoming filesystem events are dropped (never debounced into
    /// a pending <see cref="ChangesDetected"/> edge).
    /// </summary>
    bool Enabled { get; set; }

    /// <summary>
    /// Watches one root at a time; call Stop to end it.
    /// </summary>
    void Watch(string rootPath);
    void Stop();
    /// <summary>
    /// Fired after events are debounced, not once per filesystem event.
    /// </summary>
    event EventHandler? ChangesDetected;
    event EventHandler? EnabledChanged;
}
