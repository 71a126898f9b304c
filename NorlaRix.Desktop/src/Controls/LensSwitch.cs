using Avalonia.Controls;
using Avalonia.Layout;

namespace NorlaRix.Desktop.Controls;

/// <summary>A segmented switch: its segments (buttons) side by side on one track.</summary>
public sealed class LensSwitch : Border
{
    private readonly StackPanel _strip = new() { Orientation = Orientation.Horizontal, Spacing = 2 };

    public LensSwitch()
    {
        Classes.Add("ptabtrack");
        VerticalAlignment = VerticalAlignment.Center;
        Child = _strip;
    }

    /// <summary>The segments, in order.</summary>
    public Avalonia.Controls.Controls Segments => _strip.Children;
}
