/*
 * Builds the feedback form once in code, with every changing value bound by name to the data
 * context rather than read from it. The same controls therefore serve whichever FeedbackViewModel
 * is set later. Three kind buttons send a FeedbackKind through one shared command and highlight
 * from the matching flag, and the message box writes back two-way. The signed-in and signed-out
 * flags swap the sender line and note, and show Send or Sign in. The window closes only when the
 * view model raises CloseRequested, passing on its sent flag as the result.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using NorlaRix.Core.Feedback;
using NorlaRix.Desktop.ViewModels;

using static NorlaRix.Desktop.Views.ViewParts;

namespace NorlaRix.Desktop.Views.Dialogs;

/// <summary>
/// The Feedback dialog over a <see cref="FeedbackViewModel"/>: the kind, the message, what is sent
/// along, and Send; signed out, the sign-in note and button instead. It closes with whether a
/// report was sent.
/// </summary>
public sealed class FeedbackDialog : Window
{
    public FeedbackDialog()
    {
        Frame(this, 480, "Feedback_Title");
        Content = Build();
        DataContextChanged += (_, _) =>
        {
            // Each view model assigned here subscribes its CloseRequested, so the view model
            // decides when the window closes and with what result.
            if (DataContext is FeedbackViewModel vm) vm.CloseRequested += sent => Close(sent);
        };
    }

    private static Control Build()
    {
        var body = new StackPanel { Margin = new Thickness(24), Spacing = 12 };
        body.Children.Add(Text("Feedback_Title", "h2"));
        body.Children.Add(Text("Feedback_Subtitle", "muted"));

        var kinds = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        kinds.Children.Add(Kind("Feedback_Kind_Bug", FeedbackKind.Bug, "IsBug"));
        kinds.Children.Add(Kind("Feedback_Kind_Idea", FeedbackKind.Idea, "IsIdea"));
        kinds.Children.Add(Kind("Feedback_Kind_Other", FeedbackKind.Other, "IsOther"));
        body.Children.Add(kinds);

        var message = new TextBox { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Height = 140 };
        // Two-way, so typing updates Message on the view model.
        message.Bind(TextBox.TextProperty, new Binding("Message") { Mode = BindingMode.TwoWay });
        message[!TextBox.WatermarkProperty] = new DynamicResourceExtension("Feedback_Placeholder");
        body.Children.Add(message);

        body.Children.Add(Bound("Diagnostics", "muted"));
        body.Children.Add(Visible(Bound("SentAs", "muted"), "IsSignedIn"));
        body.Children.Add(Visible(Text("Feedback_SignedOut", "muted"), "IsSignedOut"));
        var error = Visible(Bound("Error"), "HasError");
        error[!TextBlock.ForegroundProperty] = new DynamicResourceExtension("ErrorBrush");
        body.Children.Add(error);

        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right };
        buttons.Children.Add(Action("Dialog_Cancel", "CancelCommand"));
        // Sign in and Send occupy the same place and follow opposite flags, so only one shows
        // while IsSignedIn and IsSignedOut disagree.
        buttons.Children.Add(Visible(Action("Feedback_SignIn", "SignInCommand", primary: true), "IsSignedOut"));
        buttons.Children.Add(Visible(Action("Feedback_Send", "SendCommand", primary: true), "IsSignedIn"));
        body.Children.Add(buttons);
        return body;
    }

    /// <summary>
    /// The kind travels as CommandParameter to the shared UseKindCommand, and the "active" class
    /// follows the given flag, for example IsBug for the Bug button.
    /// </summary>
    private static Button Kind(string key, FeedbackKind kind, string activePath)
    {
        var button = new Button { Classes = { "lang" }, CommandParameter = kind };
        button[!ContentControl.ContentProperty] = new DynamicResourceExtension(key);
        button.Bind(Button.CommandProperty, new Binding("UseKindCommand"));
        button.BindClass("active", new Binding(activePath), null);
        return button;
    }

}
