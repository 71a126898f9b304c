/*
 * Opens the feedback dialog modally over Owner with a fresh view model from the factory, then acts
 * on how the dialog closed. A sign-in request raised by the view model takes priority: the shell
 * navigates to the license page and no thanks message follows. Otherwise, a true result from the
 * dialog leads to a thank-you prompt. With no Owner set, nothing is shown.
 */
using NorlaRix.Desktop.Localization;
using NorlaRix.Desktop.ViewModels;
using NorlaRix.Desktop.ViewModels.Pages;
using NorlaRix.Desktop.Views.Dialogs;
using Avalonia.Controls;

namespace NorlaRix.Desktop.Services;

/// <summary>The desktop take on <see cref="IFeedbackPrompt"/>.</summary>
public sealed class FeedbackPromptService : IFeedbackPrompt
{
    private readonly Func<FeedbackViewModel> _factory;
    private readonly IConfirmationService _dialogs;
    private readonly INavigationService _navigation;
    private readonly LicenseViewModel _licensePage;

    public Window? Owner { get; set; }

    public FeedbackPromptService(
        Func<FeedbackViewModel> factory,
        IConfirmationService dialogs,
        INavigationService navigation,
        LicenseViewModel licensePage)
    {
        _factory = factory;
        _dialogs = dialogs;
        _navigation = navigation;
        _licensePage = licensePage;
    }

    public async Task ShowAsync()
    {
        if (Owner is null)
        {
            return;
        }

        var vm = _factory();
        var wantsSignIn = false;
        // The flag is read only after the dialog closes, so a request made while the dialog is
        // open takes effect afterwards.
        vm.SignInRequested += (_, _) => wantsSignIn = true;

        var sent = await new FeedbackDialog { DataContext = vm }.ShowDialog<bool>(Owner);

        if (wantsSignIn)
        {
            _navigation.NavigateTo(_licensePage);
            return;
        }

        if (sent)
        {
            // The answer is discarded, because this prompt only acknowledges the feedback.
            await _dialogs.ConfirmAsync(
                Loc.Get("Feedback_Thanks_Title"),
                Loc.Get("Feedback_Thanks_Body"),
                Loc.Get("Dialog_Ok"),
                icon: "fa-solid fa-circle-check",
                cancelText: string.Empty);
        }
    }
}
