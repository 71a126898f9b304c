namespace NorlaRix.Desktop.ViewModels.Pages;

// The project explorer's tabs and panels whose views are not in the build yet. Each is registered by
// the composition root and holds only what is called so far; its page's issue fills it.

/// <summary>The Terminal card.</summary>
public sealed class TerminalPanelViewModel : PageViewModelBase;
