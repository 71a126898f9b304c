using System.Text;
using NorlaRix.Core.Terminal;

namespace NorlaRix.Tests;

public class TerminalTests
{
    private static string Row(TerminalScreen screen, int row) =>
        string.Concat(screen.Line(row).Select(c => char.ConvertFromUtf32(c.Rune))).TrimEnd();

    [Fact]
    public void TheEmulatorPlaysTheTitleColoursCursorMovesClearsAndQueriesAShellSends()
    {
        var screen = new TerminalScreen(20, 4);
        var replies = new List<string>();
        var emulator = new TerminalEmulator(screen, bytes => replies.Add(Encoding.ASCII.GetString(bytes)));
        string? title = null;
        emulator.TitleChanged += (_, t) => title = t;

        // A prompt: the window title (OSC 0), bold green text (SGR 1;32), a reset, a new line.
        emulator.Feed("\u001b]0;bash: ~/shop\u0007\u001b[1;32mok\u001b[0m done\r\n$ "u8);
        Assert.Equal("bash: ~/shop", title);
        Assert.Equal("ok done", Row(screen, 0));
        Assert.Equal(TerminalColor.Indexed(2), screen.Line(0)[0].Foreground);
        Assert.True(screen.Line(0)[0].Attributes.HasFlag(CellAttributes.Bold));
        Assert.True(screen.Line(0)[3].Foreground.IsDefault);
        Assert.Equal((1, 2), (screen.CursorRow, screen.CursorCol));

        // Line editing: back up two columns and erase to the end of the line; then ask where the cursor is.
        emulator.Feed("ls\u001b[2D\u001b[K\u001b[6n"u8);
        Assert.Equal("$", Row(screen, 1));
        Assert.Equal(["\u001b[2;3R"], replies);

        // clear: erase the display and home the cursor.
        emulator.Feed("\u001b[H\u001b[2J"u8);
        Assert.All(Enumerable.Range(0, screen.Rows), r => Assert.Equal(string.Empty, Row(screen, r)));
        Assert.Equal((0, 0), (screen.CursorRow, screen.CursorCol));

        // A title in UTF-8, with a character whose last byte is 0x9C (the 8-bit string terminator).
        emulator.Feed("\u001b]0;café “x”\u0007"u8);
        Assert.Equal("café “x”", title);

        // Growing the window pulls lines back out of the scrollback; the cursor stays on its line.
        emulator.Feed("a\r\nb\r\nc\r\nd\r\ne\r\nf"u8);
        screen.Resize(20, 6);
        emulator.Feed("!"u8);
        Assert.Contains("f!", Enumerable.Range(0, screen.Rows).Select(r => Row(screen, r)));
    }
}
