// Stand-in for the Projektanker.Icons.Avalonia library (NuGet serves only its Font Awesome pack, which
// needs it). Just what the desktop uses: the Icon control with Value ("fa-solid fa-xmark"), Foreground
// and FontSize, drawing the named Font Awesome Free glyph. The outlines come from the npm package
// @fortawesome/fontawesome-free, fetched by the build (fetch-glyphs.sh).
using System.Globalization;
using Avalonia;
using Avalonia.Controls.Primitives;
using Avalonia.Media;
using Avalonia.Metadata;

[assembly: XmlnsDefinition("https://github.com/projektanker/icons.avalonia", "Projektanker.Icons.Avalonia")]

namespace Projektanker.Icons.Avalonia;

/// <summary>One Font Awesome glyph, one em high, in the control's foreground.</summary>
public class Icon : TemplatedControl
{
    public static readonly StyledProperty<string?> ValueProperty =
        AvaloniaProperty.Register<Icon, string?>(nameof(Value));

    static Icon()
    {
        AffectsRender<Icon>(ValueProperty, ForegroundProperty, FontSizeProperty);
        AffectsMeasure<Icon>(ValueProperty, FontSizeProperty);
    }

    /// <summary>"fa-solid fa-xmark", "fa-regular fa-copy", "fa-brands fa-github"; solid when no style is named.</summary>
    public string? Value
    {
        get => GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }

    protected override Size MeasureOverride(Size availableSize) =>
        Glyphs.Find(Value) is { } glyph ? new Size(glyph.Width * FontSize / glyph.Height, FontSize) : default;

    public override void Render(DrawingContext context)
    {
        if (Glyphs.Find(Value) is not { } glyph || Foreground is not { } brush) return;
        var scale = FontSize / glyph.Height;
        var x = (Bounds.Width - glyph.Width * scale) / 2;
        var y = (Bounds.Height - FontSize) / 2;
        using (context.PushTransform(Matrix.CreateScale(scale, scale) * Matrix.CreateTranslation(x, y)))
            context.DrawGeometry(brush, null, glyph.Outline);
    }

    private sealed record Glyph(double Width, double Height, Geometry Outline);

    /// <summary>The glyph table embedded at build, read once; outlines are parsed on first use.</summary>
    private static class Glyphs
    {
        private static readonly Dictionary<string, string> Lines = Load();
        private static readonly Dictionary<string, Glyph?> Parsed = new();

        private static Dictionary<string, string> Load()
        {
            var lines = new Dictionary<string, string>(StringComparer.Ordinal);
            using var stream = typeof(Icon).Assembly.GetManifestResourceStream("glyphs.txt");
            if (stream is null) return lines;
            using var reader = new StreamReader(stream);
            while (reader.ReadLine() is { } line)
                if (line.IndexOf(' ') is > 0 and var space) lines[line[..space]] = line[(space + 1)..];
            return lines;
        }

        public static Glyph? Find(string? value)
        {
            if (string.IsNullOrWhiteSpace(value)) return null;
            var style = "solid";
            string? name = null;
            foreach (var token in value.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                if (token is "fa-solid" or "fas") style = "solid";
                else if (token is "fa-regular" or "far") style = "regular";
                else if (token is "fa-brands" or "fab") style = "brands";
                else if (token.StartsWith("fa-", StringComparison.Ordinal)) name = token[3..];
            }
            if (name is null) return null;
            var key = style + "/" + name;
            lock (Parsed)
            {
                if (Parsed.TryGetValue(key, out var known)) return known;
                Glyph? glyph = null;
                if (Lines.TryGetValue(key, out var line) && line.Split(' ', 3) is [var width, var height, var path])
                    glyph = new Glyph(double.Parse(width, CultureInfo.InvariantCulture), double.Parse(height, CultureInfo.InvariantCulture), StreamGeometry.Parse(path));
                return Parsed[key] = glyph;
            }
        }
    }
}
