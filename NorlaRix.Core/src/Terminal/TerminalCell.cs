namespace NorlaRix.Core.Terminal;

/// <summary>One screen cell. An empty cell uses <see cref="TerminalColor.Default"/> for foreground and
/// background; a <see cref="CellAttributes.WideTrailer"/> cell is the placeholder behind a wide rune.</summary>
public struct TerminalCell : IEquatable<TerminalCell>
{
    /// <summary>
    /// Holds a code point as an int, so values above 0xFFFF fit in one cell.
    /// </summary>
    public int Rune;

    public TerminalColor Foreground;

    public TerminalColor Background;

    public CellAttributes Attributes;

    /// <summary>A default-colored empty cell (space, default fg/bg, no attributes).</summary>
    public static TerminalCell Empty => new()
    {
        Rune = ' ',
        Foreground = TerminalColor.Default,
        Background = TerminalColor.Default,
        Attributes = CellAttributes.None,
    };

    /// <summary>
    /// This is a bit test, so a cell still counts as a trailer when other attributes are set with
    /// it.
    /// </summary>
    public readonly bool IsWideTrailer => (Attributes & CellAttributes.WideTrailer) != 0;

    /// <summary>
    /// default(TerminalCell) has Rune 0, so it is not equal to Empty, whose rune is a space.
    /// </summary>
    public readonly bool Equals(TerminalCell other)
        => Rune == other.Rune && Foreground == other.Foreground && Background == other.Background && Attributes == other.Attributes;

    public override readonly bool Equals(object? obj) => obj is TerminalCell other && Equals(other);

    public override readonly int GetHashCode() => HashCode.Combine(Rune, Foreground, Background, Attributes);
}
