/*
 * Draws box-drawing and block runes as filled rectangles over one text cell, so lines and blocks
 * meet exactly at cell edges. TryDraw checks block runes first through TryDrawBlock, then, for
 * U+2500–U+254B, looks up which arms to draw and how heavy they are in Segments and passes them to
 * DrawArms. DrawArms fills one rectangle per arm, from the cell centre out to the cell edge. The
 * class holds no state, so each call depends only on its arguments.
 */
using Avalonia;
using Avalonia.Media;

namespace NorlaRix.Desktop.Controls;

/// <summary>
/// Box Drawing (U+2500–U+254B) and full-block glyphs (U+2588, U+2580, …) drawn as exact
/// geometry. A monospace font can only get close at these (TUI) cell boundaries — block
/// glyphs also underdraw the advance cell, leaving wallpaper-colored seams.
/// </summary>
internal static class BoxGlyphs
{
    /// <summary>
    /// Draws a box-drawing or block rune over <paramref name="cell"/> in
    /// <paramref name="brush"/>. Returns false when the rune isn't one drawn here.
    /// </summary>
    public static bool TryDraw(DrawingContext context, int rune, Rect cell, IBrush brush)
    {
        // Block runes lie outside U+2500–U+254B, so they have to be tried before the range check
        // below rejects them.
        if (TryDrawBlock(context, rune, cell, brush))
        {
            return true;
        }

        // Anything outside the box range returns false without drawing.
        if (rune < 0x2500 || rune > 0x254B)
        {
            return false;
        }

        // Stroke widths scale with cell height and have a floor. For a 16-unit cell, light is
        // max(1, round(1.14)) = 1 and heavy is max(2, round(2.29)) = 2. For a 20-unit cell, heavy
        // becomes round(2.86) = 3.
        var light = Math.Max(1, Math.Round(cell.Height / 14));
        var heavy = Math.Max(2, Math.Round(cell.Height / 7));

        var (up, right, down, left, weight, double_) = Segments(rune);
        // Weight 0 is the Segments fallback for runes in range that have no table entry, such as
        // U+2504. Those return false and nothing is drawn.
        if (weight == 0)
        {
            return false;
        }

        var thickness = weight == 2 ? heavy : light;
        // Rounding the centre keeps the line at the same whole-unit position in every cell of a
        // row or column, so adjacent glyphs line up.
        var cx = Math.Round(cell.X + cell.Width / 2);
        var cy = Math.Round(cell.Y + cell.Height / 2);

        if (double_)
        {
            var offset = Math.Max(1, Math.Round(cell.Height / 12));
            DrawArms(context, brush, cell, cx - offset, cy - offset, light, up, right, down, left);
            DrawArms(context, brush, cell, cx + offset, cy + offset, light, up, right, down, left);
            return true;
        }

        DrawArms(context, brush, cell, cx, cy, thickness, up, right, down, left);
        return true;
    }

    private static void DrawArms(DrawingContext context, IBrush brush, Rect cell,
        double cx, double cy, double thickness,
        bool up, bool right, bool down, bool left)
    {
        // Each arm reaches half a stroke past the centre, so arms of a corner or tee overlap there
        // and join without a notch.
        var half = thickness / 2;

        if (left)
        {
            // The left arm runs from the cell's left edge to cx + half. For example, with cell.X =
            // 0, cx = 5 and thickness 2, it spans x = 0 to 6.
            context.FillRectangle(brush, new Rect(cell.X, cy - half, cx - cell.X + half, thickness));
        }

        if (right)
        {
            context.FillRectangle(brush, new Rect(cx - half, cy - half, cell.Right - cx + half, thickness));
        }

        if (up)
        {
            context.FillRectangle(brush, new Rect(cx - half, cell.Y, thickness, cy - cell.Y + half));
        }

        if (down)
        {
            context.FillRectangle(brush, new Rect(cx - half, cy - half, thickness, cell.Bottom - cy + half));
        }
    }

    /// <summary>(up, right, down, left segments, weight, double)</summary>
    private static (bool Up, bool Right, bool Down, bool Left, int Weight, bool Double) Segments(int r) => r switch
    {
        0x2500 => (false, true, false, true, 1, false),
        0x2501 => (false, true, false, true, 2, false),
        0x2502 => (true, false, true, false, 1, false),
        0x2503 => (true, false, true, false, 2, false),
        0x250C => (false, true, true, false, 1, false),
        0x250F => (false, true, true, false, 2, false),
        0x2510 => (false, false, true, true, 1, false),
        0x2513 => (false, false, true, true, 2, false),
        0x2514 => (true, true, false, false, 1, false),
        0x2517 => (true, true, false, false, 2, false),
        0x2518 => (true, false, false, true, 1, false),
        0x251B => (true, false, false, true, 2, false),
        0x251C => (true, true, true, false, 1, false),
        0x2523 => (true, true, true, false, 2, false),
        0x2524 => (true, false, true, true, 1, false),
        0x252B => (true, false, true, true, 2, false),
        0x252C => (false, true, true, true, 1, false),
        0x2533 => (false, true, true, true, 2, false),
        0x2534 => (true, true, false, true, 1, false),
        0x253B => (true, true, false, true, 2, false),
        0x253C => (true, true, true, true, 1, false),
        0x254B => (true, true, true, true, 2, false),
        _ => (false, false, false, false, 0, false),
    };

    /// <summary>Full block U+2588, halves and lower eighths U+2580–U+2590, shades U+2591–U+2593.</summary>
    private static bool TryDrawBlock(DrawingContext context, int rune, Rect cell, IBrush brush)
    {
        // Each helper takes a fraction f of the cell. Bottom anchors at cell.Bottom and grows
        // upward, which gives the lower-eighth bars their heights.
        Rect Top(double f) => new(cell.X, cell.Y, cell.Width, cell.Height * f);
        Rect Bottom(double f) => new(cell.X, cell.Bottom - cell.Height * f, cell.Width, cell.Height * f);
        Rect Left(double f) => new(cell.X, cell.Y, cell.Width * f, cell.Height);
        Rect Right(double f) => new(cell.Right - cell.Width * f, cell.Y, cell.Width * f, cell.Height);

        bool Shade(double opacity)
        {
            // A shade is the whole cell drawn at partial opacity, not a dot pattern. The using
            // block pops the opacity, so later drawing on the context is not dimmed.
            using (context.PushOpacity(opacity))
            {
                context.FillRectangle(brush, cell);
            }
            return true;
        }

        switch (rune)
        {
            case 0x2588:
                context.FillRectangle(brush, cell);
                return true;
            case 0x2580: context.FillRectangle(brush, Top(0.5)); return true;
            case 0x2584: context.FillRectangle(brush, Bottom(0.5)); return true;
            case 0x258C: context.FillRectangle(brush, Left(0.5)); return true;
            case 0x2590: context.FillRectangle(brush, Right(0.5)); return true;
            // Bottom(0.125) is one eighth of the cell. For a 16-unit cell that is a 2-unit bar
            // resting on the bottom edge.
            case 0x2581: context.FillRectangle(brush, Bottom(0.125)); return true;
            case 0x2582: context.FillRectangle(brush, Bottom(0.25)); return true;
            case 0x2583: context.FillRectangle(brush, Bottom(0.375)); return true;
            case 0x2585: context.FillRectangle(brush, Bottom(0.625)); return true;
            case 0x2586: context.FillRectangle(brush, Bottom(0.75)); return true;
            case 0x2587: context.FillRectangle(brush, Bottom(0.875)); return true;
            case 0x2591: return Shade(0.25);
            case 0x2592: return Shade(0.5);
            case 0x2593: return Shade(0.75);
            // Any other rune draws nothing here, and TryDraw goes on to the box-drawing range.
            default: return false;
        }
    }
}
