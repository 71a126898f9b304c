using Microsoft.Extensions.Logging;

namespace NorlaRix.Core.Diagnostics;

/// <summary>
/// One log file per program (<c>{tag}.log</c> under the log root), shared by every category and
/// disposed with the service provider. Never writes to stdout.
/// </summary>
public sealed class FileLogSink : IDisposable
{
    private readonly object _gate = new();
    private StreamWriter? _writer;

    public FileLogSink(string root, string tag)
    {
        Directory.CreateDirectory(root);
        Path = System.IO.Path.Combine(root, tag + ".log");
        _writer = new StreamWriter(new FileStream(Path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite)) { AutoFlush = true };
    }

    public string Path { get; }

    public void Write(LogLevel level, string category, string message, Exception? exception)
    {
        lock (_gate)
        {
            if (_writer is null) return;
            _writer.WriteLine($"{DateTime.UtcNow:O} [{level}] {category}: {message}");
            if (exception is not null) _writer.WriteLine(exception);
        }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            _writer?.Dispose();
            _writer = null;
        }
    }
}

/// <summary>An <see cref="ILogger{T}"/> that writes to the program's one <see cref="FileLogSink"/>.</summary>
public sealed class FileLogger<T>(FileLogSink sink) : ILogger<T>
{
    private static readonly string Category = typeof(T).Name;

    public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

    public bool IsEnabled(LogLevel logLevel) => logLevel >= LogLevel.Information;

    public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
    {
        if (IsEnabled(logLevel)) sink.Write(logLevel, Category, formatter(state, exception), exception);
    }
}
