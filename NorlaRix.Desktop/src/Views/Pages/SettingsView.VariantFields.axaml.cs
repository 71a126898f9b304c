/*
 * Declares nullable control fields for the settings page's stats and update sections, shared
 * across the partial SettingsView class.
 */
namespace NorlaRix.Desktop.Views.Pages;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using NorlaRix.Desktop.ViewModels.Pages;
using NorlaRix.Desktop.Shell;
using NorlaRix.Desktop.Services.Git;


public partial class SettingsView : UserControl {
    // Stats inner (editable JSON stats)
    private Button? _savedStatsToggle;

    // Update inner (app/patch update)
    private TextBlock? _lastUpdateText;
    private TextBlock? _githubStatusText;
    /// <summary>
    /// Nullable, so any use of these controls must handle null.
    /// </summary>
    private Button? _checkUpdateButton;
}
