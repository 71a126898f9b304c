namespace NorlaRix.Core.Terminal;

/// <summary>
/// Terminal column width of a code point.
/// </summary>
/// <remarks>
/// Approximates the wcwidth fixed tables rather than carrying the whole
/// Unicode database: CJK, kana, hangul, fullwidth forms, and the emoji blocks
/// take two columns, combining marks and format controls take none, and
/// everything else takes one.
/// </remarks>
public static class CharWidth
{
    /// <summary>
    /// Columns consumed by a code point: 0, 1, or 2. Control characters are 0.
    /// </summary>
    public static int Of(int rune)
    {
        if (rune == 0)
        {
            return 0;
        }
        // C0 and C1 control ranges take no columns, since they are executed rather than printed.
        if (rune < 0x20 || (rune >= 0x7F && rune < 0xA0))
        {
            return 0;
        }
        // Combining checks come before width so zero-width code points never reach the wide table.
        if (IsCombining(rune))
        {
            return 0;
        }
        return IsWide(rune) ? 2 : 1;
    }

    /// <summary>
    /// Includes zero-width space and joiners, variation selectors and the supplementary variation
    /// selectors, all of which attach to the preceding cell.
    /// </summary>
    private static bool IsCombining(int r) =>
        (r is >= 0x0300 and <= 0x036F)
        || (r is >= 0x0483 and <= 0x0489)
        || (r is >= 0x0591 and <= 0x05BD)
        || (r is >= 0x0610 and <= 0x061A)
        || (r is >= 0x064B and <= 0x065F)
        || (r is >= 0x0E31 and <= 0x0E3A)
        || (r is >= 0x1AB0 and <= 0x1AFF)
        || (r is >= 0x1DC0 and <= 0x1DFF)
        || (r is >= 0x20D0 and <= 0x20F0)
        || (r is >= 0xFE00 and <= 0xFE0F)
        || (r is >= 0xFE20 and <= 0xFE2F)
        || (r is 0x200B or 0x200C or 0x200D)
        || (r is >= 0xE0100 and <= 0xE01EF);

    /// <summary>
    /// The supplementary ranges cover emoji and the ideograph planes; any code point not listed
    /// counts as one column.
    /// </summary>
    private static bool IsWide(int r) =>
        (r is >= 0x1100 and <= 0x115F)
        || r is 0x2329 or 0x232A
        || (r is >= 0x2E80 and <= 0x303E)
        || (r is >= 0x3041 and <= 0x33FF)
        || (r is >= 0x3400 and <= 0x4DBF)
        || (r is >= 0x4E00 and <= 0x9FFF)
        || (r is >= 0xA000 and <= 0xA4CF)
        || (r is >= 0xAC00 and <= 0xD7A3)
        || (r is >= 0xF900 and <= 0xFAFF)
        || (r is >= 0xFE10 and <= 0xFE19)
        || (r is >= 0xFE30 and <= 0xFE6F)
        || (r is >= 0xFF00 and <= 0xFF60)
        || (r is >= 0xFFE0 and <= 0xFFE6)
        || (r is >= 0x1F300 and <= 0x1F64F)
        || (r is >= 0x1F900 and <= 0x1F9FF)
        || (r is >= 0x1FA70 and <= 0x1FAFF)
        || (r is >= 0x1F680 and <= 0x1F6FF)
        || (r is >= 0x20000 and <= 0x3FFFD);
}
