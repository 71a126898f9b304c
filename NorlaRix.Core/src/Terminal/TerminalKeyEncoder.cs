/*
 * Converts key presses, typed text and pasted text into the bytes written to a shell's input.
 * Encode maps named keys to fixed control bytes or escape sequences, folding Shift, Alt and
 * Control into one modifier number that the Cursor, Ss3 and Tilde helpers insert into the sequence
 * only when it is above 1. EncodeText turns a single Control character into its control byte and
 * prefixes ESC for Alt; EncodePaste normalizes line endings and optionally wraps the text in
 * bracketed-paste markers. An unknown key or empty text yields an empty array.
 */
namespace NorlaRix.Core.Terminal;

/// <summary>
/// Translates UI key events into the byte sequences the shell expects
/// on its stdin (xterm/ANSI conventions).
/// </summary>
public static class TerminalKeyEncoder
{
    public static byte[] Encode(
        TerminalKey key,
        TerminalModifiers modifiers,
        bool applicationCursorKeys)
    {
        // The modifier number is computed for every key, although Enter, Backspace, Tab and Escape
        // never use it.
        int modifier = ModifierParameter(modifiers);

        switch (key)
        {
            case TerminalKey.Enter:
                return [0x0D];
            case TerminalKey.Backspace:
                return [0x7F];
            case TerminalKey.Tab:
                // Shift+Tab becomes the back-tab sequence CSI Z; with any other modifiers, a plain
                // HT byte is sent.
                if (modifiers.HasFlag(TerminalModifiers.Shift))
                {
                    return Ascii("\x1B[Z");
                }
                return [0x09];
            case TerminalKey.Escape:
                return [0x1B];

            case TerminalKey.Up:
                // For example, Control+Up gives modifier 5 and ESC [1;5A, while unmodified Up
                // gives ESC O A in application cursor mode and ESC [ A otherwise.
                return Cursor('A', modifier, applicationCursorKeys);
            case TerminalKey.Down:
                return Cursor('B', modifier, applicationCursorKeys);
            case TerminalKey.Right:
                return Cursor('C', modifier, applicationCursorKeys);
            case TerminalKey.Left:
                return Cursor('D', modifier, applicationCursorKeys);

            case TerminalKey.Home:
                return Cursor('H', modifier, applicationCursorKeys);
            case TerminalKey.End:
                return Cursor('F', modifier, applicationCursorKeys);
            case TerminalKey.Insert:
                return Tilde(2, modifier);
            case TerminalKey.Delete:
                return Tilde(3, modifier);
            case TerminalKey.PageUp:
                return Tilde(5, modifier);
            case TerminalKey.PageDown:
                return Tilde(6, modifier);

            case TerminalKey.F1:
                // F1 to F4 use SS3 finals P to S when unmodified and switch to the CSI 1;m form
                // once a modifier is held.
                return Ss3('P', modifier);
            case TerminalKey.F2:
                return Ss3('Q', modifier);
            case TerminalKey.F3:
                return Ss3('R', modifier);
            case TerminalKey.F4:
                return Ss3('S', modifier);
            case TerminalKey.F5:
                // The tilde codes skip 16 and 22, so F6 is 17 and F11 is 23.
                return Tilde(15, modifier);
            case TerminalKey.F6:
                return Tilde(17, modifier);
            case TerminalKey.F7:
                return Tilde(18, modifier);
            case TerminalKey.F8:
                return Tilde(19, modifier);
            case TerminalKey.F9:
                return Tilde(20, modifier);
            case TerminalKey.F10:
                return Tilde(21, modifier);
            case TerminalKey.F11:
                return Tilde(23, modifier);
            case TerminalKey.F12:
                return Tilde(24, modifier);

            default:
                // Keys not listed produce no bytes, so the result can be written out without a
                // check.
                return [];
        }
    }

    /// <summary>
    /// Encodes typed text as UTF-8. A single character typed with Control
    /// becomes its control byte; Alt prefixes the result with ESC.
    /// </summary>
    public static byte[] EncodeText(string text, TerminalModifiers modifiers)
    {
        if (string.IsNullOrEmpty(text))
        {
            return [];
        }

        // Control only affects one-character text; longer text with Control falls through to plain
        // UTF-8.
        if (modifiers.HasFlag(TerminalModifiers.Control) && text.Length == 1)
        {
            char c = char.ToUpperInvariant(text[0]);

            if (c is >= 'A' and <= 'Z')
            {
                // Upper-casing first makes Ctrl+a and Ctrl+A both give 1; for example, 'C' - 'A' +
                // 1 = 3, the byte for Ctrl+C.
                byte ctrl = (byte)(c - 'A' + 1);
                return modifiers.HasFlag(TerminalModifiers.Alt)
                    ? Prefix(0x1B, [ctrl])
                    : [ctrl];
            }

            byte controlChar = c switch
            {
                '[' => 0x1B,
                '\\' => 0x1C,
                ']' => 0x1D,
                '^' => 0x1E,
                '_' => 0x1F,
                ' ' => 0x00,
                _ => 0x00,
            };

            // Unmatched characters map to 0 and fall through to UTF-8 unless the key was space,
            // which sends NUL; these punctuation bytes are returned without the ESC prefix that
            // Alt adds in the letter branch.
            if (controlChar != 0 || c == ' ')
            {
                return [controlChar];
            }
        }

        byte[] utf8 = System.Text.Encoding.UTF8.GetBytes(text);
        return modifiers.HasFlag(TerminalModifiers.Alt)
            ? Prefix(0x1B, utf8)
            : utf8;
    }

    /// <summary>
    /// Encodes clipboard text for pasting. Uses bracketed paste mode when
    /// the program asked for it so editors can tell a paste from typing.
    /// </summary>
    public static byte[] EncodePaste(string text, bool bracketed)
    {
        if (string.IsNullOrEmpty(text))
        {
            return [];
        }

        // CRLF is collapsed to CR first so it does not become two CRs; any remaining LF then
        // becomes CR, the same byte Enter sends.
        string normalized = text.Replace("\r\n", "\r").Replace('\n', '\r');
        if (bracketed)
        {
            // ESC is dropped inside a bracketed paste so the text cannot close the paste region early.
            normalized = normalized.Replace("\u001B", string.Empty);
        }
        byte[] body = System.Text.Encoding.UTF8.GetBytes(normalized);

        if (!bracketed)
        {
            return body;
        }

        byte[] open = Ascii("\x1B[200~");
        byte[] close = Ascii("\x1B[201~");

        // For example, pasting "ab" gives 6 marker bytes + 2 + 6 = 14 bytes.
        byte[] result = new byte[open.Length + body.Length + close.Length];
        open.CopyTo(result, 0);
        body.CopyTo(result, open.Length);
        close.CopyTo(result, open.Length + body.Length);
        return result;
    }

    private static int ModifierParameter(TerminalModifiers modifiers)
    {
        // Starts at 1 and adds Shift 1, Alt 2 and Control 4, so Shift+Control gives 6 and no
        // modifiers gives 1.
        int value = 1;
        if (modifiers.HasFlag(TerminalModifiers.Shift)) value += 1;
        if (modifiers.HasFlag(TerminalModifiers.Alt)) value += 2;
        if (modifiers.HasFlag(TerminalModifiers.Control)) value += 4;
        return value;
    }

    private static byte[] Cursor(char final, int modifier, bool applicationMode)
    {
        if (modifier > 1)
        {
            // Once modified, cursor keys always use the CSI form, whatever the application cursor
            // mode.
            return Ascii($"\x1B[1;{modifier}{final}");
        }
        return Ascii(applicationMode ? $"\x1BO{final}" : $"\x1B[{final}");
    }

    private static byte[] Ss3(char final, int modifier)
    {
        if (modifier > 1)
        {
            return Ascii($"\x1B[1;{modifier}{final}");
        }
        return Ascii($"\x1BO{final}");
    }

    private static byte[] Tilde(int number, int modifier)
    {
        if (modifier > 1)
        {
            return Ascii($"\x1B[{number};{modifier}~");
        }
        return Ascii($"\x1B[{number}~");
    }

    private static byte[] Ascii(string s)
    {
        return System.Text.Encoding.ASCII.GetBytes(s);
    }

    private static byte[] Prefix(byte prefix, byte[] rest)
    {
        byte[] result = new byte[rest.Length + 1];
        result[0] = prefix;
        rest.CopyTo(result, 1);
        return result;
    }
}
