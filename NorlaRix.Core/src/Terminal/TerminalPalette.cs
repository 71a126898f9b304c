using System;

namespace NorlaRix.Core.Terminal;

/// <summary>
/// Resolves <see cref="TerminalColor"/> values to packed 0xRRGGBB values.
/// </summary>
public static class TerminalPalette
{
    /// <summary>The classic 16-color ANSI palette.</summary>
    private static readonly int[] Ansi16 =
    [
        0x0C0C0C, // black
        0xC50F1F, // red
        0x13A10E, // green
        0xC19C00, // yellow
        0x0037DA, // blue
        0x881798, // magenta
        0x3A96DD, // cyan
        0xCCCCCC, // white
        0x767676, // bright black
        0xE74856, // bright red
        0x16C60C, // bright green
        0xF9F1A5, // bright yellow
        0x3B78FF, // bright blue
        0xB4009E, // bright magenta
        0x61D6D6, // bright cyan
        0xF2F2F2, // bright white
    ];

    /// <summary>Ansi16 tuned for a light terminal background.</summary>
    private static readonly int[] Ansi16Light =
    [
        0x000000,
        0xCD3131,
        0x00BC00,
        0x949800,
        0x0451A5,
        0xBC05BC,
        0x0598BC,
        0x555555,
        0x666666,
        0xCD3131,
        0x14CE14,
        0xB5BA00,
        0x0451A5,
        0xBC05BC,
        0x0598BC,
        0xA5A5A5,
    ];

    /// <summary>
    /// Resolves a color. <paramref name="defaultRgb"/> is used for
    /// <see cref="TerminalColor.Default"/>.
    /// </summary>
    public static int Resolve(
        TerminalColor color,
        int defaultRgb,
        bool bold = false,
        bool light = false)
    {
        if (color.IsDefault)
        {
            return defaultRgb;
        }

        if (color.IsRgb)
        {
            return (color.R << 16) | (color.G << 8) | color.B;
        }

        int index = color.Index;

        // Many terminals render bold ANSI colors in their bright variant.
        if (bold && index < 8)
        {
            index += 8;
        }

        return FromIndex(index, light);
    }

    public static int FromIndex(int index, bool light = false)
    {
        // Out-of-range indexes are clamped, so a bad index never throws.
        index = Math.Clamp(index, 0, 255);

        if (index < 16)
        {
            return light ? Ansi16Light[index] : Ansi16[index];
        }

        if (index < 232)
        {
            // 6x6x6 color cube.
            int i = index - 16;
            // Cube axes from an offset i: b = i%6, g = (i/6)%6, r = i/36; e.g. index 196 gives i
            // 180, so r=5, g=0, b=0.
            int b = Level(i % 6);
            int g = Level((i / 6) % 6);
            int r = Level(i / 36);
            return (r << 16) | (g << 8) | b;
        }

        // Grayscale ramp.
        int shade = 8 + ((index - 232) * 10);
        return (shade << 16) | (shade << 8) | shade;

        static int Level(int step)
        {
            // Cube levels are 0, 95, 135, 175, 215 and 255.
            return step == 0 ? 0 : 55 + (step * 40);
        }
    }
}
