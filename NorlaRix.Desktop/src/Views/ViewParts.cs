using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;

namespace NorlaRix.Desktop.Views;

/// <summary>
/// The small pieces the code-built pages and dialogs share: text from a resource (so it follows the
/// language), text from a binding, a command button, a visibility binding and the dialog frame.
/// </summary>
internal static class ViewParts
{
    public static TextBlock Text(string key, string? styleClass = null)
    {
        var text = new TextBlock { TextWrapping = TextWrapping.Wrap };
        if (styleClass is not null) text.Classes.Add(styleClass);
        text[!TextBlock.TextProperty] = new DynamicResourceExtension(key);
        return text;
    }

    public static TextBlock Bound(string path, string? styleClass = null)
    {
        var text = new TextBlock { TextWrapping = TextWrapping.Wrap };
        if (styleClass is not null) text.Classes.Add(styleClass);
        text.Bind(TextBlock.TextProperty, new Binding(path));
        return text;
    }

    public static Button Action(string key, string command, bool primary = false)
    {
        var button = new Button { MinWidth = 88 };
        if (primary) button.Classes.Add("primary");
        button[!ContentControl.ContentProperty] = new DynamicResourceExtension(key);
        button.Bind(Button.CommandProperty, new Binding(command));
        return button;
    }

    public static T Visible<T>(T control, string path) where T : Control
    {
        control.Bind(Visual.IsVisibleProperty, new Binding(path));
        return control;
    }

    /// <summary>A fixed-width, content-high dialog centred on its owner, on the card background.</summary>
    public static void Frame(Window dialog, double width, string? titleKey)
    {
        dialog.Width = width;
        dialog.SizeToContent = SizeToContent.Height;
        dialog.CanResize = false;
        dialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        if (titleKey is not null) dialog[!Window.TitleProperty] = new DynamicResourceExtension(titleKey);
        dialog[!TemplatedControl.BackgroundProperty] = new DynamicResourceExtension("CardBackgroundBrush");
    }
}
