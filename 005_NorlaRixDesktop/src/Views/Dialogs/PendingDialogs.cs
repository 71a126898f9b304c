using Avalonia.Controls;

namespace NorlaRix.Desktop.Views.Dialogs;

// The dialogs the services open whose content is not built yet; each one's issue fills it.

/// <summary>The themed confirmation dialog; it closes with a <see cref="Services.ConfirmAnswer"/>.</summary>
public sealed class ConfirmDialog : Window;

/// <summary>The Feedback dialog; it closes with whether a report was sent.</summary>
public sealed class FeedbackDialog : Window;

/// <summary>The add-project dialog; it closes with a <see cref="Services.ProjectDraft"/>.</summary>
public sealed class ProjectEditorDialog : Window;
