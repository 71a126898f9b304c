/*
 * Declares the callbacks a VT parser drives: printed code points, control bytes, and CSI, ESC and
 * OSC dispatches. It also defines the key and modifier values the UI sends in.
 */
using System.Buffers;

namespace NorlaRix.Core.Terminal;

public interface IVtPerformer
{
    void Print(int rune);
    void Execute(byte control);
    void CsiDispatch(char final, ReadOnlySpan<int> parameters, ReadOnlySpan<char> intermediates, char prefix);
    void EscDispatch(char final, ReadOnlySpan<char> intermediates);
    void OscDispatch(int command, ReadOnlySpan<char> data);
}

/// <summary>Keys the UI layer can send, after platform symbol mapping.</summary>
public enum TerminalKey
{
    None,
    Enter, Escape, Backspace, Tab,
    Up, Down, Right, Left,
    Home, End, Insert, Delete, PageUp, PageDown,
    F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
}

/// <summary>
/// Modifiers are bit flags, so Shift with Control is 1 | 4 = 5.
/// </summary>
[Flags]
public enum TerminalModifiers
{
    None = 0,
    Shift = 1,
    Alt = 2,
    Control = 4,
}
