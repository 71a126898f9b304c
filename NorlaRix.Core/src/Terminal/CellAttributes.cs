/*
 * Per-cell terminal text attributes as bit flags stored in a ushort, each a distinct power of two
 * so they combine with bitwise OR.
 */
using NorlaRix.Core.Terminal;

namespace NorlaRix.Core.Terminal;

[Flags]
public enum CellAttributes : ushort
{
    None = 0,
    Bold = 1,
    Dim = 2,
    Italic = 4,
    Underline = 8,
    Blink = 16,
    Inverse = 32,
    Hidden = 64,
    Strikethrough = 128,
    WideTrailer = 256,
}
