/*
 * Code-behind for a user control that adds no behavior beyond loading its markup-defined layout.
 */
using System.Diagnostics.CodeAnalysis;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Projektanker.Icons.Avalonia;

namespace NorlaRix.Desktop.Views.Pages.Dashboard;

public partial class ProjectsAndRecentGrid : UserControl {
    public ProjectsAndRecentGrid() {
        // Builds the layout from markup; controls declared there exist only after this call.
        InitializeComponent();
    }
}
