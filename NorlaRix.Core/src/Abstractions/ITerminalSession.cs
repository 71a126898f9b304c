/*
 * Declares a disposable running terminal: bytes are written in, it can be resized, output and exit
 * arrive as events, and it exposes a nullable exit code.
 */
namespace NorlaRix.Core.Abstractions;

public interface ITerminalSession : IDisposable
{
    bool IsRunning { get; }
    int? ExitCode { get; }
    void Write(ReadOnlySpan<byte> data);
    void Resize(int columns, int rows);
    event EventHandler<TerminalOutputEventArgs>? Output;
    event EventHandler? Exited;
}
