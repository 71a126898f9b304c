/*
 * Builds the add-project form once in code, binding every value and action by name to the data
 * context, which is cast to ProjectEditorViewModel. Two segment buttons switch between a
 * local-folder panel and a Git panel, and each panel shows only while its flag is true. The name
 * box, detection badge and branch picker below are shared by both panels. Text inputs write back
 * two-way, and buttons route to view-model commands. The window closes only when the view model
 * raises CloseRequested, and the draft it passes becomes the dialog result.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using NorlaRix.Desktop.Services;
using NorlaRix.Desktop.ViewModels;

using static NorlaRix.Desktop.Views.ViewParts;

namespace NorlaRix.Desktop.Views.Dialogs;

/// <summary>
/// The add-project dialog over a <see cref="ProjectEditorViewModel"/>: a local folder (typed or
/// browsed) or a Git URL to clone, the name, the detected stack and the branch. It closes with the
/// <see cref="ProjectDraft"/> the view model saves, or null when cancelled.
/// </summary>
public sealed class ProjectEditorDialog : Window
{
    public ProjectEditorDialog()
    {
        Frame(this, 520, "Dialog_AddProject_Title");
        Content = Build();
        DataContextChanged += (_, _) =>
        {
            // Whatever draft the view model passes, null included, becomes the result of the
            // dialog.
            if (DataContext is ProjectEditorViewModel vm) vm.CloseRequested += draft => Close(draft);
        };
    }

    private static Control Build()
    {
        var body = new StackPanel { Margin = new Thickness(24), Spacing = 12 };
        body.Children.Add(Text("Dialog_AddProject_Title", "h2"));

        var source = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        // Each segment runs its own command and shows as active from its own flag, so the pair
        // acts as a toggle driven entirely by the view model.
        source.Children.Add(Segment("Dialog_SourceLocal", "IsLocalSource", "UseLocalSourceCommand"));
        source.Children.Add(Segment("Dialog_SourceGit", "IsGitSource", "UseGitSourceCommand"));
        body.Children.Add(source);

        var local = new StackPanel { Spacing = 6 };
        local.Bind(IsVisibleProperty, new Binding("IsLocalSource"));
        local.Children.Add(Text("Dialog_Location", "label"));
        // The path box stretches while Browse keeps its natural width beside it.
        local.Children.Add(Row(Input("Path", "Dialog_PickHint"), Action("Dialog_Browse", "BrowseCommand")));
        local.Children.Add(Error("PickError", "HasPickError"));
        body.Children.Add(local);

        var git = new StackPanel { Spacing = 6 };
        git.Bind(IsVisibleProperty, new Binding("IsGitSource"));
        git.Children.Add(Text("Dialog_SourceGit", "label"));
        git.Children.Add(Row(Input("GitUrl", "Dialog_GitUrlHint"), Action("Dialog_Clone", "CloneCommand", primary: true)));
        git.Children.Add(Row(Input("GitDestination", "Dialog_GitDestHint"), Action("Dialog_Browse", "BrowseGitDestinationCommand")));
        var status = new TextBlock { Classes = { "muted" } };
        status.Bind(TextBlock.TextProperty, new Binding("CloneStatus"));
        // The clone status line shows only while IsCloning is true; CloneError is shown separately
        // under HasCloneError.
        status.Bind(IsVisibleProperty, new Binding("IsCloning"));
        git.Children.Add(status);
        git.Children.Add(Error("CloneError", "HasCloneError"));
        body.Children.Add(git);

        body.Children.Add(Text("Dialog_Name", "label"));
        // The name key doubles as the watermark, so an empty box repeats the label text.
        body.Children.Add(Input("Name", "Dialog_Name"));

        body.Children.Add(Text("Dialog_Detected", "label"));
        var detected = new Border { CornerRadius = new CornerRadius(8), Padding = new Thickness(10, 6), HorizontalAlignment = HorizontalAlignment.Left };
        // Colours come from the view model as brushes, not theme keys, so they change with
        // whatever it detected.
        detected.Bind(Border.BackgroundProperty, new Binding("DetectedSoftBrush"));
        detected.Bind(IsVisibleProperty, new Binding("HasDetection"));
        var summary = new TextBlock { FontWeight = FontWeight.SemiBold };
        summary.Bind(TextBlock.TextProperty, new Binding("DetectedSummary"));
        summary.Bind(TextBlock.ForegroundProperty, new Binding("DetectedBrush"));
        detected.Child = summary;
        body.Children.Add(detected);
        var none = Text("Dialog_NoDetection", "muted");
        // The leading "!" negates HasDetection, so the badge and this fallback text are never
        // shown together.
        none.Bind(IsVisibleProperty, new Binding("!HasDetection"));
        body.Children.Add(none);

        var branch = new StackPanel { Spacing = 6 };
        branch.Bind(IsVisibleProperty, new Binding("HasBranches"));
        branch.Children.Add(Text("Branch_Dialog_Label", "label"));
        var branches = new ComboBox { MinWidth = 240 };
        branches.Bind(ItemsControl.ItemsSourceProperty, new Binding("Branches"));
        // Two-way, so picking a branch sets SelectedBranch, and a value the view model sets shows
        // as selected.
        branches.Bind(Avalonia.Controls.Primitives.SelectingItemsControl.SelectedItemProperty, new Binding("SelectedBranch") { Mode = BindingMode.TwoWay });
        branch.Children.Add(branches);
        branch.Children.Add(Text("Branch_Dialog_Hint", "muted"));
        body.Children.Add(branch);

        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 8, 0, 0) };
        buttons.Children.Add(Action("Dialog_Cancel", "CancelCommand"));
        buttons.Children.Add(Action("Dialog_Create", "SaveCommand", primary: true));
        body.Children.Add(buttons);
        return body;
    }

    /// <summary>
    /// Text is two-way bound to path, and the watermark is looked up as a dynamic resource key, so
    /// it updates if that resource changes.
    /// </summary>
    private static TextBox Input(string path, string watermarkKey)
    {
        var box = new TextBox();
        box.Bind(TextBox.TextProperty, new Binding(path) { Mode = BindingMode.TwoWay });
        box[!TextBox.WatermarkProperty] = new DynamicResourceExtension(watermarkKey);
        return box;
    }

    /// <summary>
    /// Starts from the shared action button, then adds the "lang" class plus an "active" class that
    /// tracks the flag at activePath.
    /// </summary>
    private static Button Segment(string key, string activePath, string command)
    {
        var button = Action(key, command);
        button.Classes.Add("lang");
        button.BindClass("active", new Binding(activePath), null);
        return button;
    }

    /// <summary>
    /// A wrapping line bound to path, shown only while visiblePath is true and coloured with the
    /// ErrorBrush resource.
    /// </summary>
    private static TextBlock Error(string path, string visiblePath)
    {
        var text = new TextBlock { TextWrapping = TextWrapping.Wrap };
        text.Bind(TextBlock.TextProperty, new Binding(path));
        text.Bind(IsVisibleProperty, new Binding(visiblePath));
        text[!TextBlock.ForegroundProperty] = new DynamicResourceExtension("ErrorBrush");
        return text;
    }

    /// <summary>
    /// Puts main in star column 0 and side in Auto column 1 with an 8px left gap; side's column and
    /// margin are overwritten, so any margin it had is lost.
    /// </summary>
    private static Grid Row(Control main, Control side)
    {
        Grid.SetColumn(side, 1);
        side.Margin = new Thickness(8, 0, 0, 0);
        return new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Children = { main, side } };
    }
}
