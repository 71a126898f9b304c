using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NorlaRix.Core.Abstractions;
using NorlaRix.Core.Common;
using NorlaRix.Core.Feedback;
using NorlaRix.Desktop.Localization;

namespace NorlaRix.Desktop.ViewModels;

/// <summary>
/// The Feedback dialog: a kind (bug, idea, other) and a message, sent under the signed-in person;
/// signed out, it says so and offers to sign in instead.
/// </summary>
public sealed partial class FeedbackViewModel : PageViewModelBase
{
    private readonly IFeedbackService _feedback;
    private readonly IAuthService _auth;
    private readonly ILicenseService _license;
    private readonly ISystemInfoProvider _system;

    public FeedbackViewModel(IFeedbackService feedback, IAuthService auth, ILicenseService license, ISystemInfoProvider system)
    {
        _feedback = feedback;
        _auth = auth;
        _license = license;
        _system = system;
    }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsBug), nameof(IsIdea), nameof(IsOther))]
    private FeedbackKind _kind = FeedbackKind.Bug;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SendCommand))]
    private string _message = string.Empty;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SendCommand))]
    private bool _isSending;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasError))]
    private string _error = string.Empty;

    public bool IsBug => Kind == FeedbackKind.Bug;
    public bool IsIdea => Kind == FeedbackKind.Idea;
    public bool IsOther => Kind == FeedbackKind.Other;
    public bool HasError => Error.Length > 0;

    public bool IsSignedIn => _auth.IsAuthenticated;
    public bool IsSignedOut => !IsSignedIn;

    public string SentAs => Loc.Format("Feedback_SentAs", _auth.AccountEmail ?? string.Empty);

    public string Diagnostics => Loc.Format("Feedback_Diagnostics", BuildInfo.Version, Os, Plan);

    private string Os => _system.Get() is var info ? $"{info.OsName} {info.OsVersion}" : string.Empty;

    private string Plan => _license.IsPro ? "Pro" : "Free";

    /// <summary>The user asked to sign in from the dialog.</summary>
    public event EventHandler? SignInRequested;

    /// <summary>The dialog should close: true when a report was sent.</summary>
    public event Action<bool>? CloseRequested;

    [RelayCommand]
    private void UseKind(FeedbackKind kind) => Kind = kind;

    private bool CanSend => !IsSending && IsSignedIn && !string.IsNullOrWhiteSpace(Message);

    [RelayCommand(CanExecute = nameof(CanSend))]
    private async Task SendAsync()
    {
        IsSending = true;
        Error = string.Empty;
        try
        {
            var result = await _feedback.SendAsync(new FeedbackReport(Kind, Message.Trim(), BuildInfo.Version, Os, Plan));
            if (result.Ok)
            {
                CloseRequested?.Invoke(true);
                return;
            }
            Error = Loc.Get(result.Failure switch
            {
                FeedbackFailure.NotSignedIn => "Feedback_Error_SignedOut",
                FeedbackFailure.Network => "Feedback_Error_Network",
                _ => "Feedback_Error_Rejected",
            });
        }
        finally
        {
            IsSending = false;
        }
    }

    [RelayCommand]
    private void SignIn()
    {
        SignInRequested?.Invoke(this, EventArgs.Empty);
        CloseRequested?.Invoke(false);
    }

    [RelayCommand]
    private void Cancel() => CloseRequested?.Invoke(false);
}
