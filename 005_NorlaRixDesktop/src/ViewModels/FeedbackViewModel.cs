namespace NorlaRix.Desktop.ViewModels;

/// <summary>The Feedback dialog. Its dialog's issue fills it.</summary>
public sealed class FeedbackViewModel : PageViewModelBase
{
    /// <summary>The user asked to sign in from the dialog.</summary>
    public event EventHandler? SignInRequested;

    internal void RequestSignIn() => SignInRequested?.Invoke(this, EventArgs.Empty);
}
