namespace NorlaRix.Core.Terminal;

/// <summary>A terminal color: the terminal default, a palette index (0-255), or RGB. No alpha (cells are
/// opaque).</summary>
public readonly struct TerminalColor : IEquatable<TerminalColor>
{
    /// <summary>
    /// Default is the zero member, so default(TerminalColor) equals TerminalColor.Default.
    /// </summary>
    private enum ColorKind : byte { Default, Indexed, Rgb }

    private readonly ColorKind _kind;
    private readonly byte _r, _g, _b;

    private TerminalColor(ColorKind kind, byte r, byte g, byte b)
    {
        _kind = kind;
        _r = r;
        _g = g;
        _b = b;
    }

    public static TerminalColor Default => new(ColorKind.Default, 0, 0, 0);

    /// <summary>
    /// Out-of-range indices are clamped, not rejected: -5 becomes 0 and 300 becomes 255.
    /// </summary>
    public static TerminalColor Indexed(int index) => new(ColorKind.Indexed, (byte)Math.Clamp(index, 0, 255), 0, 0);

    public static TerminalColor Rgb(byte r, byte g, byte b) => new(ColorKind.Rgb, r, g, b);

    public bool IsDefault => _kind == ColorKind.Default;

    public bool IsIndexed => _kind == ColorKind.Indexed;

    public bool IsRgb => _kind == ColorKind.Rgb;

    /// <summary>The palette index (indexed) — meaningless for Default/Rgb.</summary>
    public int Index => _r; // indexed kind stores the index in _r

    /// <summary>The RGB channels (rgb) — convenience for consumers; meaningless otherwise.</summary>
    public byte R => _r;
    public byte G => _g;
    public byte B => _b;

    /// <summary>
    /// The kind is compared as well, so Indexed(0), Rgb(0, 0, 0) and Default are all unequal even
    /// though their channel bytes are all zero.
    /// </summary>
    public bool Equals(TerminalColor other) => _kind == other._kind && _r == other._r && _g == other._g && _b == other._b;

    public override bool Equals(object? obj) => obj is TerminalColor other && Equals(other);

    public override int GetHashCode() => HashCode.Combine((byte)_kind, _r, _g, _b);

    public static bool operator ==(TerminalColor a, TerminalColor b) => a.Equals(b);

    public static bool operator !=(TerminalColor a, TerminalColor b) => !a.Equals(b);
}
