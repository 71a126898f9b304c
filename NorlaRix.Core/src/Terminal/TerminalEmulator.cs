/*
 * Turns raw pty output into screen changes: Feed runs the bytes through the VtParser under the
 * screen's lock, and the parser calls back into the Print, Execute and Dispatch methods here,
 * which map each control, escape, CSI and OSC sequence onto TerminalScreen calls. Query sequences
 * do not write to the pty directly; Reply encodes each answer and queues it in _pendingReplies.
 * Feed sends the queued answers through the respond callback once the lock is released, then
 * empties the queue. Sequences this class does not handle fall through their switches and are
 * ignored.
 */
using System.Text;

namespace NorlaRix.Core.Terminal;

/// <summary>
/// Standard-conformance adapter between <see cref="VtParser"/>'s neutral
/// callbacks and a <see cref="TerminalScreen"/>, plus the few query replies
/// (device attributes, cursor position) that need to write back to the pty.
/// </summary>
/// <remarks>
/// The screen is mutated under its own lock, and output produced as a side
/// effect (CPR/DA answers) is passed to the respond callback only after the
/// lock is released.
/// </remarks>
public sealed class TerminalEmulator : IVtPerformer
{
    private readonly VtParser _parser;
    private readonly Action<byte[]> _respond;
    /// <summary>
    /// Filled only from parser callbacks during Feed, and drained by the same Feed call once its
    /// lock is released.
    /// </summary>
    private readonly List<byte[]> _pendingReplies = [];

    public TerminalEmulator(TerminalScreen screen, Action<byte[]> respond)
    {
        Screen = screen;
        _respond = respond;
        // The parser is given this instance as its performer, so every sequence it recognises
        // comes back through the methods below.
        _parser = new VtParser(this);
    }

    public TerminalScreen Screen { get; }

    /// <summary>
    /// Apply PTY output. Replies the sequences request (CPR, DA) are written
    /// back through the constructor's respond callback.
    /// </summary>
    public void Feed(ReadOnlySpan<byte> data)
    {
        // Every parser callback, including TitleChanged and Bell handlers, runs while
        // Screen.SyncRoot is held.
        lock (Screen.SyncRoot)
        {
            _parser.Feed(data);
        }
        if (_pendingReplies.Count == 0)
        {
            return;
        }
        foreach (var reply in _pendingReplies)
        {
            _respond(reply);
        }
        _pendingReplies.Clear();
    }

    /// <summary>
    /// Both events are raised from inside Feed's lock, so handlers must not block on the screen.
    /// </summary>
    public event EventHandler<string?>? TitleChanged;
    public event EventHandler? Bell;

    public void Print(int rune) => Screen.Write(rune);

    public void Execute(byte control)
    {
        switch (control)
        {
            // BEL raises an event and changes no screen state; controls not listed here are
            // ignored.
            case 0x07: Bell?.Invoke(this, EventArgs.Empty); break;
            case 0x08: Screen.Backspace(); break;
            case 0x09: Screen.Tab(); break;
            // LF, VT and FF are all treated as a plain line feed.
            case 0x0A or 0x0B or 0x0C: Screen.LineFeed(); break;
            case 0x0D: Screen.CarriageReturn(); break;
        }
    }

    public void CsiDispatch(char final, ReadOnlySpan<int> parameters, ReadOnlySpan<char> intermediates, char prefix)
    {
        // Private-marker sequences are handled only for h, l and n, and the return keeps them from
        // reaching the plain switch below, where ?25h would otherwise be misread.
        if (prefix == '?')
        {
            switch (final)
            {
                case 'h': SetMode(parameters, true); break;
                case 'l': SetMode(parameters, false); break;
                case 'n': DeviceStatus(Param(parameters, 0, 0), privateMode: true); break;
            }
            return;
        }
        if (prefix is '>' or '=')
        {
            // Secondary and tertiary device attributes.
            if (final == 'c')
            {
                Reply("\x1b[>0;0;0c");
            }
            return;
        }
        // Any sequence that carries intermediate bytes is dropped whole rather than being mistaken
        // for its plain form.
        if (intermediates.Length > 0)
        {
            return;
        }
        switch (final)
        {
            // Param returns the default only when the parameter is missing or empty, so an
            // explicit 0 is passed through unchanged.
            case 'A': Screen.MoveCursor(-Param(parameters, 0, 1), 0); break;
            case 'B': Screen.MoveCursor(Param(parameters, 0, 1), 0); break;
            case 'C': Screen.MoveCursor(0, Param(parameters, 0, 1)); break;
            case 'D': Screen.MoveCursor(0, -Param(parameters, 0, 1)); break;
            // CNL and CPL move by whole lines and always land in column 0.
            case 'E': Screen.SetCursor(Screen.CursorRow + Param(parameters, 0, 1), 0); break;
            case 'F': Screen.SetCursor(Screen.CursorRow - Param(parameters, 0, 1), 0); break;
            case 'G': Screen.SetCursor(Screen.CursorRow, Param(parameters, 0, 1) - 1); break;
            case 'd': Screen.SetCursor(Param(parameters, 0, 1) - 1, Screen.CursorCol); break;
            // CUP parameters are 1-based, so CSI 3;7H places the cursor at row 2, column 6 in
            // zero-based screen terms.
            case 'H' or 'f': Screen.SetCursor(Param(parameters, 0, 1) - 1, Param(parameters, 1, 1) - 1); break;
            case 'J': Screen.EraseInDisplay(Param(parameters, 0, 0)); break;
            case 'K': Screen.EraseInLine(Param(parameters, 0, 0)); break;
            case 'X': Screen.EraseCharacters(Param(parameters, 0, 1)); break;
            case 'L': Screen.InsertLines(Param(parameters, 0, 1)); break;
            case 'M': Screen.DeleteLines(Param(parameters, 0, 1)); break;
            case 'P': Screen.DeleteCharacters(Param(parameters, 0, 1)); break;
            case '@': Screen.InsertCharacters(Param(parameters, 0, 1)); break;
            case 'S': Screen.ScrollUp(Param(parameters, 0, 1)); break;
            case 'T': Screen.ScrollDown(Param(parameters, 0, 1)); break;
            case 'g': Screen.ClearTab(Param(parameters, 0, 0)); break;
            // The bottom margin defaults to the last row: CSI r gives (0, Rows-1), and CSI 5;20r
            // gives (4, 19).
            case 'r': Screen.SetScrollRegion(Param(parameters, 0, 1) - 1, Param(parameters, 1, Screen.Rows) - 1); break;
            case 'm': Sgr(parameters); break;
            case 'n': DeviceStatus(Param(parameters, 0, 0), privateMode: false); break;
            case 'c': PrimaryDeviceAttributes(); break;
            case 's': Screen.SaveCursor(); break;
            case 'u': Screen.RestoreCursor(); break;
        }
    }

    /// <summary>
    /// The parser marks an absent or empty parameter with a negative value, so any negative entry,
    /// or an index beyond the list, yields the fallback.
    /// </summary>
    private static int Param(ReadOnlySpan<int> parameters, int index, int fallback)
    {
        if (index >= parameters.Length)
        {
            return fallback;
        }
        var value = parameters[index];
        return value < 0 ? fallback : value;
    }

    public void EscDispatch(char final, ReadOnlySpan<char> intermediates)
    {
        // ESC sequences with intermediates (such as charset selection) are ignored.
        if (intermediates.Length > 0)
        {
            return;
        }
        switch (final)
        {
            case '7': Screen.SaveCursor(); break;
            case '8': Screen.RestoreCursor(); break;
            case 'D': Screen.LineFeed(); break;
            case 'M': Screen.ReverseLineFeed(); break;
            case 'E': Screen.CarriageReturn(); Screen.LineFeed(); break;
            // RIS resets both the screen and the parser's own state.
            case 'c': Reset(); break;
            case '\\': break; // ST on its own is a no-op
        }
    }

    public void OscDispatch(int command, ReadOnlySpan<char> data)
    {
        // Only OSC 0 and 2 are handled; both set the title, and other OSC commands are discarded.
        if (command is 0 or 2)
        {
            var title = data.ToString();
            Screen.Title = title;
            TitleChanged?.Invoke(this, title);
        }
    }

    private void SetMode(ReadOnlySpan<int> parameters, bool enable)
    {
        // Every parameter is applied in turn, so CSI ?1;25h sets both modes; unknown or empty
        // entries match no case.
        foreach (var mode in parameters)
        {
            switch (mode)
            {
                case 1: Screen.ApplicationCursorKeys = enable; break;
                case 7: Screen.AutoWrap = enable; break;
                case 25: Screen.CursorVisible = enable; break;
                case 47 or 1047 or 1049:
                    // The cursor is saved before entering the alternate buffer and restored only
                    // after leaving it, so the saved position comes back on the main screen.
                    if (enable)
                    {
                        Screen.SaveCursor();
                        Screen.UseAlternateBuffer(true);
                    }
                    else
                    {
                        Screen.UseAlternateBuffer(false);
                        Screen.RestoreCursor();
                    }
                    break;
                // Mode 1048 only saves and restores the cursor and never switches buffers.
                case 1048:
                    if (enable)
                    {
                        Screen.SaveCursor();
                    }
                    else
                    {
                        Screen.RestoreCursor();
                    }
                    break;
                case 2004: Screen.BracketedPaste = enable; break;
            }
        }
    }

    private void Reset()
    {
        Screen.Reset();
        _parser.Reset();
    }

    private void PrimaryDeviceAttributes()
    {
        Reply("\x1b[?6c");
    }

    private void DeviceStatus(int request, bool privateMode)
    {
        switch (request)
        {
            // A private-form status request (?5n) gets no reply; only the plain form answers "OK".
            case 5:
                if (!privateMode)
                {
                    Reply("\x1b[0n");
                }
                break;
            case 6:
                // CPR is reported in 1-based coordinates.
                var row = Screen.CursorRow + 1;
                var col = Screen.CursorCol + 1;
                Reply(privateMode ? $"\x1b[?{row};{col}R" : $"\x1b[{row};{col}R");
                break;
        }
    }

    private void Reply(string sequence)
    {
        // Queued rather than sent, because the respond callback must not run while the screen lock
        // is held.
        _pendingReplies.Add(Encoding.ASCII.GetBytes(sequence));
    }

    private void Sgr(ReadOnlySpan<int> parameters)
    {
        // The local helpers set or clear flag bits on the current attributes without touching the
        // colours.
        void Add(CellAttributes flags) => Screen.Attributes |= flags;
        void Remove(CellAttributes flags) => Screen.Attributes &= ~flags;

        // A bare CSI m has no parameters and means reset.
        if (parameters.Length == 0)
        {
            ResetRendition();
            return;
        }
        for (var i = 0; i < parameters.Length; i++)
        {
            var p = parameters[i];
            if (p < 0)
            {
                p = 0; // empty parameter resets per spec
            }
            switch (p)
            {
                case 0:
                    ResetRendition();
                    break;
                case 1:
                    Add(CellAttributes.Bold);
                    break;
                case 2:
                    Add(CellAttributes.Dim);
                    break;
                case 3:
                    Add(CellAttributes.Italic);
                    break;
                case 4:
                    Add(CellAttributes.Underline);
                    break;
                case 5:
                    Add(CellAttributes.Blink);
                    break;
                case 7:
                    Add(CellAttributes.Inverse);
                    break;
                case 8:
                    Add(CellAttributes.Hidden);
                    break;
                case 9:
                    Add(CellAttributes.Strikethrough);
                    break;
                // 21 and 22 both clear bold and dim together.
                case 21 or 22:
                    Remove(CellAttributes.Bold | CellAttributes.Dim);
                    break;
                case 23:
                    Remove(CellAttributes.Italic);
                    break;
                case 24:
                    Remove(CellAttributes.Underline);
                    break;
                case 25:
                    Remove(CellAttributes.Blink);
                    break;
                case 27:
                    Remove(CellAttributes.Inverse);
                    break;
                case 28:
                    Remove(CellAttributes.Hidden);
                    break;
                case 29:
                    Remove(CellAttributes.Strikethrough);
                    break;
                case >= 30 and <= 37:
                    Screen.Foreground = TerminalColor.Indexed(p - 30);
                    break;
                case 39:
                    Screen.Foreground = TerminalColor.Default;
                    break;
                case >= 40 and <= 47:
                    Screen.Background = TerminalColor.Indexed(p - 40);
                    break;
                case 49:
                    Screen.Background = TerminalColor.Default;
                    break;
                case >= 90 and <= 97:
                    // Bright colours map to palette entries 8–15, for example 91 gives Indexed(9)
                    // and 104 gives background Indexed(12).
                    Screen.Foreground = TerminalColor.Indexed(p - 90 + 8);
                    break;
                case >= 100 and <= 107:
                    Screen.Background = TerminalColor.Indexed(p - 100 + 8);
                    break;
                case 38:
                    // ExtendedColor moves i past the sub-parameters it reads, so the loop resumes
                    // after them; a null result leaves the current colour unchanged.
                    Screen.Foreground = ExtendedColor(parameters, ref i) ?? Screen.Foreground;
                    break;
                case 48:
                    Screen.Background = ExtendedColor(parameters, ref i) ?? Screen.Background;
                    break;
            }
        }
    }

    private void ResetRendition()
    {
        Screen.Foreground = TerminalColor.Default;
        Screen.Background = TerminalColor.Default;
        Screen.Attributes = CellAttributes.None;
    }

    /// <summary>
    /// Reads the 5;n or 2;r;g;b forms that follow 38 or 48. With [38,5,196], the mode is read at
    /// index 1 and the colour at index 2, giving Indexed(196). An invalid mode or a missing
    /// component yields null.
    /// </summary>
    private static TerminalColor? ExtendedColor(ReadOnlySpan<int> p, ref int index)
    {
        var mode = Next(p, ref index);
        switch (mode)
        {
            case 5:
            {
                var idx = Next(p, ref index);
                return idx < 0 ? null : TerminalColor.Indexed(idx);
            }
            case 2:
            {
                var r = Next(p, ref index);
                var g = Next(p, ref index);
                var b = Next(p, ref index);
                // Components are clamped rather than rejected, so 2;300;0;0 gives Rgb(255,0,0).
                return r < 0 || g < 0 || b < 0
                    ? null
                    : TerminalColor.Rgb((byte)Math.Clamp(r, 0, 255), (byte)Math.Clamp(g, 0, 255), (byte)Math.Clamp(b, 0, 255));
            }
            default:
                return null;
        }
    }

    /// <summary>
    /// Moves index forward one entry at a time and returns the first non-negative value, skipping
    /// empty entries. When the list runs out it returns -1 and leaves index on the last element, so
    /// the caller's loop ends.
    /// </summary>
    internal static int Next(ReadOnlySpan<int> p, ref int index)
    {
        while (index + 1 < p.Length)
        {
            var value = p[++index];
            if (value >= 0)
            {
                return value;
            }
        }
        return -1;
    }
}
