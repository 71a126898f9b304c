/*
 * Builds the Overview tab in code, with every field bound by name to the data context, mostly
 * under its Overview object, all inside a scroll viewer.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using NorlaRix.Desktop.ViewModels;
using NorlaRix.Desktop.ViewModels.Pages;
using Projektanker.Icons.Avalonia;

using static NorlaRix.Desktop.Views.ViewParts;

namespace NorlaRix.Desktop.Views.Pages.ProjectExplorer;

/// <summary>The Overview tab, built in code: the project header, its counts, languages, git history, role evidence and AI actions.</summary>
public partial class OverviewTab
{
    private void InitializeComponent()
    {
        var root = new StackPanel { Margin = new Thickness(24, 12, 24, 24), Spacing = 16 };
        root.Children.Add(Visible(Text("Overview_Loading", "muted"), "IsLoading"));

        var header = new StackPanel { Spacing = 4 };
        header.Children.Add(Bound("Overview.Name", "h1"));
        header.Children.Add(Bound("Overview.DomainName", "muted"));
        header.Children.Add(Bound("Overview.Path", "muted"));
        var language = new Border { Classes = { "tag" }, HorizontalAlignment = HorizontalAlignment.Left };
        language.Bind(Border.BackgroundProperty, new Binding("Overview.LanguageSoftBrush"));
        var languageText = Bound("Overview.Language", null);
        languageText.Bind(TextBlock.ForegroundProperty, new Binding("Overview.LanguageBrush"));
        language.Child = languageText;
        header.Children.Add(language);
        root.Children.Add(header);

        var metrics = new ItemsControl
        {
            ItemsPanel = new FuncTemplate<Panel?>(() => new Avalonia.Controls.Primitives.UniformGrid { Rows = 1 }),
            ItemTemplate = new FuncDataTemplate<MetricTileViewModel>((_, _) =>
            {
                var icon = new Icon { FontSize = 14 };
                icon.Bind(Icon.ValueProperty, new Binding("Icon"));
                icon.Bind(ForegroundProperty, new Binding("Accent"));
                var value = Bound("Value", "h2");
                value.Bind(TextBlock.ForegroundProperty, new Binding("Accent"));
                return new Border { Classes = { "card" }, Margin = new Thickness(0, 0, 10, 0), Child = new StackPanel { Spacing = 4, Children = { icon, value, Bound("Label", "muted") } } };
            }),
        };
        metrics.Bind(ItemsControl.ItemsSourceProperty, new Binding("Overview.Metrics"));
        root.Children.Add(metrics);

        var languages = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<LanguageStatRowViewModel>((_, _) =>
            {
                var share = Bound("SharePct", "muted");
                Grid.SetColumn(share, 1);
                var files = Bound("FilesText", "muted");
                Grid.SetColumn(files, 2);
                return new Grid { ColumnDefinitions = new ColumnDefinitions("*,80,80"), Margin = new Thickness(0, 2), Children = { Bound("Language", null), share, files } };
            }),
        };
        languages.Bind(ItemsControl.ItemsSourceProperty, new Binding("Overview.Languages"));
        root.Children.Add(Card(Text("Overview_Languages", "label"), languages));

        var git = Visible(new StackPanel { Spacing = 4 }, "Overview.GitTracked");
        git.Children.Add(Bound("Overview.Branch", "h3"));
        git.Children.Add(Bound("Overview.CommitCountText", null));
        git.Children.Add(Bound("Overview.ContributorsText", "muted"));
        git.Children.Add(Bound("Overview.LastMessage", null));
        git.Children.Add(Bound("Overview.LastWhen", "muted"));
        var noGit = Visible(Text("Overview_NoGit", "muted"), "!Overview.GitTracked");
        root.Children.Add(Card(Text("Overview_Git", "label"), git, noGit));

        var evidence = new ItemsControl { ItemTemplate = new FuncDataTemplate<RoleEvidenceRow>((_, _) => BuildLevelRow()) };
        evidence.Bind(ItemsControl.ItemsSourceProperty, new Binding("RoleEvidence"));
        root.Children.Add(Card(Text("Overview_RoleEvidence", "label"), evidence));

        var identify = Action("Identify_Action", "IdentifyCommand", primary: true);
        var features = Action("Features_Create", "GroupFeaturesCommand", primary: true);
        var actions = Visible(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { identify, features } }, "CanAskAgent");
        var noAgent = Visible(Text("Identify_NoAgentHint", "muted"), "!CanAskAgent");
        root.Children.Add(Card(Text("Identify_Title", "label"), actions, noAgent, Bound("SemanticStatus", "muted")));

        Content = new ScrollViewer { Content = root };
    }

    /// <summary>
    /// Stacks any number of controls 8px apart inside a "card" border.
    /// </summary>
    private static Border Card(params Control[] children)
    {
        var body = new StackPanel { Spacing = 8 };
        foreach (var child in children) body.Children.Add(child);
        return new Border { Classes = { "card" }, Child = body };
    }

}
