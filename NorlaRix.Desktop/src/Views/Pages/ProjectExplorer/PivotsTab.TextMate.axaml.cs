/*
 * Tracks whichever data context is current and, when that context reports a change to its
 * ActiveTab property, calls ViewHelper.ApplyTheme on this control. The property-change
 * subscription moves to each new context as DataContext changes.
 */
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using NorlaRix.Core.Abstractions.ViewModels.Base;
using NorlaRix.Desktop.ViewModels.Pages.Base;
using NorlaRix.Desktop.ViewModels.Pages.Group.ProjectExplorer;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using AvaloniaEdit;
using AvaloniaEdit.TextMate;
using TextMateSharp.Grammars;

namespace NorlaRix.Desktop.Views.Pages.ProjectExplorer;

[UnconditionalSuppressMessage("AOT", "IL2026:RequiresUnreferencedCode",
    Justification = "XAML source-generated InitializeComponent; Avalonia handles type discovery")]
public partial class PivotsTab : UserControl
{
    /// <summary>
    /// Remembers the subscribed context so its handler can be detached later.
    /// </summary>
    private INotifyPropertyChanged? _currentContent;

    public PivotsTab()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object? sender, System.EventArgs e)
    {
        // Detaching first stops a replaced context from still triggering theme updates here.
        if (_currentContent != null)
            _currentContent.PropertyChanged -= OnContentChanged;

        // A context without INotifyPropertyChanged gives null, leaving nothing subscribed.
        _currentContent = DataContext as INotifyPropertyChanged;

        if (_currentContent != null)
            _currentContent.PropertyChanged += OnContentChanged;
    }

    private void OnContentChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(BaseTabsItemsControlViewModel.ActiveTab))
            _ = ViewHelper.ApplyTheme(this);
    }
}
