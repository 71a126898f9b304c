/*
 * Starts an ITerminalSession, taking the output handler at start, and reports whether starting is
 * supported.
 */
namespace NorlaRix.Core.Abstractions;

public interface ITerminalSessionFactory
{
    bool IsSupported { get; }
    ITerminalSession Start(TerminalStartInfo info, EventHandler<TerminalOutputEventArgs> onOutput);
}
