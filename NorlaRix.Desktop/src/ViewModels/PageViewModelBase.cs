using CommunityToolkit.Mvvm.ComponentModel;

namespace NorlaRix.Desktop.ViewModels;

/// <summary>
/// Base for the tabbed pages in the main window. Inherits property-changed
/// notification from CommunityToolkit.Mvvm.
/// </summary>
public abstract class PageViewModelBase : ObservableObject;
