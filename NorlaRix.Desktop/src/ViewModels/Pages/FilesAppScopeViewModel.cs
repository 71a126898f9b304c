using System;
using System.Linq;
using System.Threading.Tasks;
using NorlaRix.Core.Stacks.Containers;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;

namespace NorlaRix.Desktop.ViewModels.Pages;

public sealed class FilesAppScopeViewModel : ObservableObject
{
    private readonly Services.AppScopeGate _gate;
    private string? _lastKey;

    public AppScopePicker Picker { get; } = new();

    public FilesAppScopeViewModel(Services.AppScopeGate gate)
    {
        _gate = gate;
        _gate.Changed += OnTierChanged;
        Picker.Picked += OnPicked;
    }

    public event Func<string?, Task>? ScopeChanged;
    public int AppsDetectedCount { get; private set; }
    public bool IsUnlocked => _gate.IsUnlocked(AppsDetectedCount);

    // The app dropdown is shown only when the chosen folder is a
    // workspace/monorepo (≥ 2 real containers). Picking a single container
    // project ("0 app stacks") collapses and locks it — same
    // as no subfolders at all.
    public bool HasAppChoices => Picker.HasAppChoices;

    /// <summary>
    /// The scope key that actually drives the list + chips. null = the whole
    /// project - what a locked installation pins itself to. A locked
    /// user's stored selection is simply never consulted here, so their
    /// scope reads as whole-project without rewriting anything.
    /// </summary>
    public string? ScopeKey => IsUnlocked ? Picker.SelectedKey : null;

    private void OnPicked(AppChoice? value)
    {
        if (value is not null && !value.IsWholeProject && !IsUnlocked)
        {
            // Posted so the revert runs after the picker finishes its own selection change rather
            // than inside it.
            Dispatcher.UIThread.Post(() =>
            {
                Picker.RevertToWholeProject();
                // Offer it - a locked refusal means nothing if the project
                // overshoots and lets the user move somewhere smaller instead.
                _ = _gate.OfferAsync(AppsDetectedCount);
            });
            // Returning here means a refused pick never raises ScopeChanged, so the list stays on
            // the whole project.
            return;
        }

        ScopeChanged?.Invoke(value?.Key);
    }

    public void Apply(ContainerOutcome? containers, int wholeFiles, string wholeLabel)
    {
        // The app count comes from the detected containers, which span the whole tree - a subfolder
        // scope doesn't narrow where apps live. Zero when nothing was detected.
        AppsDetectedCount = containers?.Set.Real.Count() ?? 0;

        var apps = AppScopePicker.Rows(
            containers?.Set,
            containers?.ShowAppsLevel ?? false,
            wholeFiles,
            wholeLabel,
            lockNonWhole: !IsUnlocked);

        // Keep the chosen app across a re-scan if it's still present; otherwise Refill
        // just falls back to "Whole project".
        Picker.Refill(apps, _lastKey);
        // Remembers what Refill actually chose, which is null when the old app vanished.
        _lastKey = Picker.SelectedKey;

        // IsUnlocked depends on AppsDetectedCount, so it is re-announced whenever the count
        // changes.
        OnPropertyChanged(nameof(HasAppChoices));
        OnPropertyChanged(nameof(AppsDetectedCount));
        OnPropertyChanged(nameof(IsUnlocked));
    }

    /// <summary>
    /// Alt+0's action - straight back to the whole project, from wherever
    /// the dropdown was drilled down to. Returns the actual switch, so
    /// the shortcut gesture and a dropdown pick are indistinguishable once
    /// it completes. No-op when the project is already at the whole-project
    /// level, so Alt+0 is safe to mash.
    /// </summary>
    public Task SelectWholeProjectAsync()
    {
        // A null selection counts as already whole-project, so no event is raised.
        if (Picker.SelectedApp is null || Picker.SelectedApp.IsWholeProject)
        {
            return Task.CompletedTask;
        }

        Picker.RevertToWholeProject();
        // Cleared so the next Apply does not restore the app just left.
        _lastKey = null;
        return ScopeChanged?.Invoke(null) ?? Task.CompletedTask;
    }

    public void Clear()
    {
        // Keeps the previous key when nothing is selected, so a later Apply can restore the app
        // after a clear.
        _lastKey = Picker.SelectedKey ?? _lastKey;
        Picker.Clear();
        AppsDetectedCount = 0;
        OnPropertyChanged(nameof(HasAppChoices));
        OnPropertyChanged(nameof(AppsDetectedCount));
        OnPropertyChanged(nameof(IsUnlocked));
    }

    private void OnTierChanged(object? sender, EventArgs e)
    {
        // Tier changes can arrive off the UI thread; picker and property notifications must run on
        // it.
        Dispatcher.UIThread.Post(() =>
        {
            // Read once before any change so both the lock restamp and the reset below use the
            // same tier.
            bool unlocked = IsUnlocked;
            // Captured before RestampLocks, which may alter the selected entry's state.
            bool hadSub = Picker.SelectedApp is { IsWholeProject: false };

            // Lock (or unlock) every non-whole entry.
            Picker.RestampLocks(!unlocked);
            OnPropertyChanged(nameof(IsUnlocked));

            // Dropping back to a locked tier silently resets a stored subfolder scope to
            // the whole project — no error.
            if (!unlocked && hadSub)
            {
                Picker.RevertToWholeProject();
                _lastKey = null;
                // Fire-and-forget; the returned task is not awaited on the UI thread.
                ScopeChanged?.Invoke(null);
            }
        });
    }
}
