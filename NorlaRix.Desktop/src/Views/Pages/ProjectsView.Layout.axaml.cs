/*
 * Builds the projects page entirely in code and attaches it to the view. A width-capped vertical
 * stack inside a ScrollViewer holds, in order, a header with an add button, a search and status
 * filter bar, a demo notice, the project list, a no-results card and an empty-state card. Labels,
 * icons' colours and card backgrounds come from dynamic resources, while data, commands and the
 * visibility of each section come from bindings resolved against the view's DataContext. The view
 * model's flags HasProjects, IsDemoOnly, ShowNoResults and IsEmpty decide which of these sections
 * are shown at any moment.
 */
namespace NorlaRix.Desktop.Views.Pages
{
    using System;
    using NorlaRix.Desktop.ViewModels;
    using Avalonia;
    using Avalonia.Controls;
    using Avalonia.Controls.Primitives;
    using Avalonia.Data;
    using Avalonia.Layout;
    using Avalonia.Markup.Xaml.MarkupExtensions;
    using Avalonia.Markup.Xaml.Templates;
    using Avalonia.Markup.Xaml.XamlIl.Runtime;
    using Avalonia.Media;
    using Projektanker.Icons.Avalonia;

    public partial class ProjectsView : Avalonia.Controls.UserControl
    {
        /// <summary>
        /// Runs the whole build on this instance. The service provider passed here is null, and
        /// Populate hands that same value to every card the item template builds.
        /// </summary>
        private void InitializeComponent() => Populate(null!, this);

        /// <summary>
        /// Creates every control, wires its bindings and resource lookups, and finally gives the
        /// view an empty, completed name scope. Sections are added to the root stack in
        /// top-to-bottom display order, so moving an Add call moves that section on screen.
        /// </summary>
        private static void Populate(System.IServiceProvider serviceProvider, ProjectsView view)
        {
            // The stack stretches with the available width but stops growing at 1100 pixels; the
            // 32 and 28 pixel margins keep the content away from the edges.
            var root = new StackPanel
            {
                Margin = new Thickness(32, 28, 32, 28),
                Spacing = 18,
                MaxWidth = 1100,
                HorizontalAlignment = HorizontalAlignment.Stretch
            };
            // The ScrollViewer lets the stack grow taller than the window, for example with many
            // project cards, and scroll instead of being clipped.
            view.Content = new ScrollViewer { Content = root };

            // Header: title, subtitle and the add button
            var header = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
            // The Auto column is sized to the add button first and the star column gives the title
            // panel whatever width is left, so the button keeps its full size at the right edge.
            root.Children.Add(header);

            var titlePanel = new StackPanel { Spacing = 3 };
            Grid.SetColumn(titlePanel, 0);
            header.Children.Add(titlePanel);

            var title = new TextBlock();
            // DynamicResourceExtension keeps the text linked to the resource key, so replacing
            // that resource at runtime updates the label without rebuilding the page.
            title.Bind(TextBlock.TextProperty, new DynamicResourceExtension("Projects_Title"));
            title.Classes.Add("h1");
            titlePanel.Children.Add(title);

            var subtitle = new TextBlock();
            subtitle.Bind(TextBlock.TextProperty, new DynamicResourceExtension("Projects_Subtitle"));
            subtitle.Classes.Add("muted");
            titlePanel.Children.Add(subtitle);

            var addButton = new Button
            {
                VerticalAlignment = VerticalAlignment.Center,
                Padding = new Thickness(14, 8, 14, 8)
            };
            Grid.SetColumn(addButton, 1);
            addButton.Classes.Add("primary");
            // This button and the one in the empty state bind to the same AddProjectCommand, so
            // both run the same action, and the command's CanExecute decides whether each one is
            // enabled.
            addButton.Bind(Button.CommandProperty, new Binding("AddProjectCommand"));
            header.Children.Add(addButton);

            var addButtonContent = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            addButton.Content = addButtonContent;
            addButtonContent.Children.Add(new Icon { Value = "fa-solid fa-plus", FontSize = 12 });
            var addButtonText = new TextBlock();
            addButtonText.Bind(TextBlock.TextProperty, new DynamicResourceExtension("Action_AddProject"));
            addButtonContent.Children.Add(addButtonText);

            // Search and status filter
            var filterBar = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
            // The whole filter bar is hidden while HasProjects is false, since there is nothing to
            // search or filter.
            filterBar.Bind(Visual.IsVisibleProperty, new Binding("HasProjects"));
            root.Children.Add(filterBar);

            var searchBox = new TextBox { Padding = new Thickness(8, 8, 8, 8) };
            Grid.SetColumn(searchBox, 0);
            // TextBox.Text binds two-way by default, so each edit in the box is written back to
            // SearchText on the view model.
            searchBox.Bind(TextBox.TextProperty, new Binding("SearchText"));
            searchBox.Bind(TextBox.WatermarkProperty, new DynamicResourceExtension("Projects_Search"));
            filterBar.Children.Add(searchBox);

            var searchIcon = new Icon
            {
                Value = "fa-solid fa-magnifying-glass",
                FontSize = 12,
                Margin = new Thickness(10, 0, 4, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            searchIcon.Bind(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("TextMutedBrush"));
            // InnerLeftContent places the icon inside the text box frame, to the left of the typed
            // text; the 10 and 4 pixel margins space it from the border and from the text.
            searchBox.InnerLeftContent = searchIcon;

            // This border draws the visible frame of the status filter, which is why the ComboBox
            // inside it has no border and a transparent background.
            var filterBorder = new Border
            {
                Margin = new Thickness(12, 0, 0, 0),
                BorderThickness = new Thickness(1, 1, 1, 1),
                CornerRadius = new CornerRadius(8, 8, 8, 8),
                Padding = new Thickness(10, 0, 10, 0)
            };
            Grid.SetColumn(filterBorder, 1);
            filterBorder.Bind(Border.BackgroundProperty, new DynamicResourceExtension("InputBackgroundBrush"));
            filterBorder.Bind(Border.BorderBrushProperty, new DynamicResourceExtension("BorderSoftBrush"));
            filterBar.Children.Add(filterBorder);

            var filterPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                VerticalAlignment = VerticalAlignment.Center
            };
            filterBorder.Child = filterPanel;

            var filterIcon = new Icon
            {
                Value = "fa-solid fa-filter",
                FontSize = 11,
                VerticalAlignment = VerticalAlignment.Center
            };
            filterIcon.Bind(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("TextMutedBrush"));
            filterPanel.Children.Add(filterIcon);

            var statusComboBox = new ComboBox
            {
                MinWidth = 150,
                BorderThickness = new Thickness(0, 0, 0, 0),
                Background = Brushes.Transparent
            };
            statusComboBox.Bind(ItemsControl.ItemsSourceProperty, new Binding("BadgeStatuses"));
            // SelectedIndex is bound, so SelectedBadgeStatus holds a position in BadgeStatuses
            // rather than the status itself: picking the third entry sets it to 2. SelectedIndex
            // binds two-way by default, so the selection and the view model stay in step in both
            // directions.
            statusComboBox.Bind(SelectingItemsControl.SelectedIndexProperty, new Binding("SelectedBadgeStatus"));
            filterPanel.Children.Add(statusComboBox);

            // Demo-only notice
            var demoCard = new Border { Padding = new Thickness(26, 22, 26, 22) };
            demoCard.Classes.Add("statcard");
            // Shown only while IsDemoOnly is true; it sits between the filter bar and the project
            // list.
            demoCard.Bind(Visual.IsVisibleProperty, new Binding("IsDemoOnly"));
            root.Children.Add(demoCard);

            // The Auto column takes the icon's width plus its 14 pixel right margin, and the star
            // column gives the text panel the rest, which gives the wrapping hint below a bounded
            // width to wrap within.
            var demoGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
            demoCard.Child = demoGrid;

            var demoIcon = new Icon
            {
                Value = "fa-solid fa-flask",
                FontSize = 20,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 14, 0)
            };
            Grid.SetColumn(demoIcon, 0);
            demoIcon.Bind(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("AccentBrush"));
            demoGrid.Children.Add(demoIcon);

            var demoTextPanel = new StackPanel { Spacing = 3, VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(demoTextPanel, 1);
            demoGrid.Children.Add(demoTextPanel);

            var demoTitle = new TextBlock();
            demoTitle.Bind(TextBlock.TextProperty, new DynamicResourceExtension("Demo_OnlyDemo_Title"));
            demoTitle.Classes.Add("h2");
            demoTextPanel.Children.Add(demoTitle);

            var demoHint = new TextBlock { TextWrapping = TextWrapping.Wrap };
            demoHint.Bind(TextBlock.TextProperty, new DynamicResourceExtension("Demo_OnlyDemo_Hint"));
            demoHint.Classes.Add("muted");
            demoTextPanel.Children.Add(demoHint);

            // Project list
            var projectList = new ItemsControl();
            // Cards are generated from FilteredProjects, so search and status filtering happen in
            // the view model; this control only displays whatever that collection currently holds.
            projectList.Bind(ItemsControl.ItemsSourceProperty, new Binding("FilteredProjects"));
            root.Children.Add(projectList);

            // The card template builds each card's controls only when the ItemsControl realises an
            // item, not once here. It applies to ProjectCardViewModel items only.
            projectList.ItemTemplate = new Avalonia.Controls.Templates.FuncDataTemplate<ProjectCardViewModel>(
                (_, _) => (Control)Templates.BuildProjectCard(serviceProvider));

            // No search results
            var noResultsCard = new Border { Padding = new Thickness(30, 30, 30, 30) };
            noResultsCard.Classes.Add("statcard");
            // ShowNoResults and IsEmpty are separate flags, so the view model decides which card
            // explains an empty list; this view simply shows each card whose flag is true.
            noResultsCard.Bind(Visual.IsVisibleProperty, new Binding("ShowNoResults"));
            root.Children.Add(noResultsCard);

            var noResultsPanel = new StackPanel { Spacing = 8, HorizontalAlignment = HorizontalAlignment.Center };
            noResultsCard.Child = noResultsPanel;

            var noResultsIcon = new Icon
            {
                Value = "fa-solid fa-magnifying-glass",
                FontSize = 22,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            noResultsIcon.Bind(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("TextMutedBrush"));
            noResultsPanel.Children.Add(noResultsIcon);

            var noResultsText = new TextBlock { HorizontalAlignment = HorizontalAlignment.Center };
            noResultsText.Bind(TextBlock.TextProperty, new DynamicResourceExtension("Projects_NoResults"));
            noResultsText.Classes.Add("muted");
            noResultsPanel.Children.Add(noResultsText);

            // Empty state
            var emptyCard = new Border { Padding = new Thickness(40, 40, 40, 40) };
            emptyCard.Classes.Add("statcard");
            emptyCard.Bind(Visual.IsVisibleProperty, new Binding("IsEmpty"));
            root.Children.Add(emptyCard);

            var emptyPanel = new StackPanel { Spacing = 10, HorizontalAlignment = HorizontalAlignment.Center };
            emptyCard.Child = emptyPanel;

            var emptyIcon = new Icon
            {
                Value = "fa-solid fa-folder-open",
                FontSize = 28,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            emptyIcon.Bind(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("TextMutedBrush"));
            emptyPanel.Children.Add(emptyIcon);

            var emptyTitle = new TextBlock { HorizontalAlignment = HorizontalAlignment.Center };
            emptyTitle.Bind(TextBlock.TextProperty, new DynamicResourceExtension("Projects_Empty"));
            emptyTitle.Classes.Add("h2");
            emptyPanel.Children.Add(emptyTitle);

            var emptyHint = new TextBlock { HorizontalAlignment = HorizontalAlignment.Center };
            emptyHint.Bind(TextBlock.TextProperty, new DynamicResourceExtension("Projects_EmptyHint"));
            emptyHint.Classes.Add("muted");
            emptyPanel.Children.Add(emptyHint);

            var emptyAddButton = new Button
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 6, 0, 0)
            };
            emptyAddButton.Classes.Add("primary");
            emptyAddButton.Bind(Button.CommandProperty, new Binding("AddProjectCommand"));
            emptyPanel.Children.Add(emptyAddButton);

            var emptyAddButtonContent = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            emptyAddButton.Content = emptyAddButtonContent;
            emptyAddButtonContent.Children.Add(new Icon { Value = "fa-solid fa-plus", FontSize = 12 });
            var emptyAddButtonText = new TextBlock();
            emptyAddButtonText.Bind(TextBlock.TextProperty, new DynamicResourceExtension("Action_AddProject"));
            emptyAddButtonContent.Children.Add(emptyAddButtonText);

            // The view gets its own name scope even though no control built here is given a name;
            // Complete marks the scope as finished once the tree is in place.
            var nameScope = new NameScope();
            NameScope.SetNameScope(view, nameScope);
            nameScope.Complete();
        }
    }
}
