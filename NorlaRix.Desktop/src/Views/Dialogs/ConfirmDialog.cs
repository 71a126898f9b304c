/*
 * Shows a yes/no confirmation built in code from whatever ConfirmPrompt is set as the data
 * context. The whole content is rebuilt each time that context changes. The prompt decides the
 * icon colour, whether Confirm is painted as destructive and whether a phrase must be typed before
 * Confirm enables. It also decides whether the option box shows and whether a Cancel button
 * exists. Confirm closes with an accepted answer carrying the option box state; Cancel closes with
 * ConfirmAnswer.Declined.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using NorlaRix.Desktop.Services;
using Projektanker.Icons.Avalonia;

using static NorlaRix.Desktop.Views.ViewParts;

namespace NorlaRix.Desktop.Views.Dialogs;

/// <summary>
/// The themed confirmation over a <see cref="ConfirmPrompt"/>: its icon, title and message, the
/// phrase to type when it asks for one, its option box, and Cancel / Confirm. It closes with a
/// <see cref="ConfirmAnswer"/>; closing it any other way is a decline.
/// </summary>
public sealed class ConfirmDialog : Window
{
    public ConfirmDialog()
    {
        Frame(this, 460, null);
        // Any other data context, null included, empties the window; because each change builds
        // fresh controls, the old buttons and their handlers go away with the old content.
        DataContextChanged += (_, _) => Content = DataContext is ConfirmPrompt prompt ? Build(prompt) : null;
    }

    private Control Build(ConfirmPrompt prompt)
    {
        Title = prompt.Title;
        var body = new StackPanel { Margin = new Thickness(24), Spacing = 14 };

        var icon = new Icon { Value = prompt.Icon, FontSize = 22, HorizontalAlignment = HorizontalAlignment.Left };
        // Bound as a dynamic resource under the prompt's key, so the icon colour follows a later
        // change to that resource.
        icon[!TemplatedControl.ForegroundProperty] = new DynamicResourceExtension(prompt.ConfirmBrushKey);
        body.Children.Add(icon);
        body.Children.Add(new TextBlock { Text = prompt.Title, Classes = { "h2" }, TextWrapping = TextWrapping.Wrap });
        body.Children.Add(new TextBlock { Text = prompt.Message, TextWrapping = TextWrapping.Wrap });

        var confirm = new Button { Content = prompt.ConfirmText, Classes = { "primary" }, MinWidth = 96 };
        if (prompt.IsDestructive) confirm[!BackgroundProperty] = new DynamicResourceExtension("ErrorBrush");

        if (prompt.RequiresTyping)
        {
            var typed = new TextBox { Watermark = prompt.TypeHint ?? prompt.RequiredPhrase };
            confirm.IsEnabled = false;
            // Confirm enables only on an exact, case-sensitive match after trimming: with phrase
            // "delete", typing "  delete " enables it but "Delete" does not.
            typed.TextChanged += (_, _) => confirm.IsEnabled = string.Equals(typed.Text?.Trim(), prompt.RequiredPhrase, StringComparison.Ordinal);
            body.Children.Add(typed);
        }
        if (prompt.HasNudge)
            body.Children.Add(new TextBlock { Text = prompt.Nudge, Classes = { "muted" }, FontSize = 11.5 });

        // Added even when hidden, so with HasOption false the answer still carries OptionDefault.
        var option = new CheckBox { Content = prompt.OptionText, IsChecked = prompt.OptionDefault, IsVisible = prompt.HasOption };
        body.Children.Add(option);

        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right };
        // With no cancel text there is no Cancel button, and declining is left to closing the
        // window.
        if (!string.IsNullOrEmpty(prompt.CancelText))
        {
            var cancel = new Button { Content = prompt.CancelText, MinWidth = 96 };
            cancel.Click += (_, _) => Close(ConfirmAnswer.Declined);
            buttons.Children.Add(cancel);
        }
        // An indeterminate check box counts as false.
        confirm.Click += (_, _) => Close(new ConfirmAnswer(true, option.IsChecked == true));
        buttons.Children.Add(confirm);
        body.Children.Add(buttons);
        return body;
    }
}
