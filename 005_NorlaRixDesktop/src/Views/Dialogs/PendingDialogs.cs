using Avalonia.Controls;

namespace NorlaRix.Desktop.Views.Dialogs;

// The dialogs the services open whose content is not built yet; each one's issue fills it.

/// <summary>The Feedback dialog; it closes with whether a report was sent.</summary>
public sealed class FeedbackDialog : Window;
