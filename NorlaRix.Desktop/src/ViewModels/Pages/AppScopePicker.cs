using System.Collections.ObjectModel;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using CommunityToolkit.Mvvm.ComponentModel;
using NorlaRix.Core.Semantic;
using NorlaRix.Core.Stacks.Containers;

namespace NorlaRix.Desktop.ViewModels.Pages;

/// <summary>One entry of the app dropdown: the whole project (no key) or one detected app.</summary>
public sealed partial class AppChoice(string? key, string name, string detail, IBrush colorBrush, bool isLocked) : ObservableObject
{
    /// <summary>The app's container id, as <see cref="ContainerSet.AppOf"/> reports it; null for the whole project.</summary>
    public string? Key { get; } = key;
    public string Name { get; } = name;
    public string Detail { get; } = detail;
    public IBrush ColorBrush { get; } = colorBrush;

    [ObservableProperty]
    private bool _isLocked = isLocked;

    public bool IsWholeProject => Key is null;

    public override string ToString() => Name;
}

/// <summary>
/// The app dropdown's state: the whole project first, then each detected app. A change of
/// selection made by the user raises <see cref="Picked"/>; a refill or a revert does not.
/// </summary>
public sealed partial class AppScopePicker : ObservableObject
{
    private static readonly IBrush WholeBrush = new ImmutableSolidColorBrush(Color.Parse("#90A4AE"));
    private bool _quiet;

    public ObservableCollection<AppChoice> Choices { get; } = new();

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SelectedApp), nameof(SelectedKey))]
    private AppChoice? _selectedChoice;

    public AppChoice? SelectedApp => SelectedChoice;

    /// <summary>The chosen app's key; null for the whole project or no choice.</summary>
    public string? SelectedKey => SelectedChoice?.Key;

    /// <summary>Two apps or more: one alone is the whole project under another name.</summary>
    public bool HasAppChoices => Choices.Count(c => !c.IsWholeProject) >= 2;

    public event Action<AppChoice?>? Picked;

    /// <summary>
    /// The whole project, then (when the apps level is shown) every real container, locked when
    /// <paramref name="lockNonWhole"/>.
    /// </summary>
    public static IReadOnlyList<AppChoice> Rows(ContainerSet? set, bool showAppsLevel, int wholeFiles, string wholeLabel, bool lockNonWhole)
    {
        var rows = new List<AppChoice> { new(null, wholeLabel, wholeFiles.ToString("N0"), WholeBrush, false) };
        if (set is null || !showAppsLevel) return rows;
        foreach (var (container, i) in set.Real.Where(c => c.Key is not null).Select((c, i) => (c, i)))
        {
            var color = Color.Parse(FeaturePalette.At(i).Dark);
            rows.Add(new AppChoice(container.Key, container.Name, container.FileCount.ToString("N0"),
                new ImmutableSolidColorBrush(color), lockNonWhole));
        }
        return rows;
    }

    /// <summary>Replaces the rows, keeping <paramref name="keepKey"/> selected when it is still there.</summary>
    public void Refill(IReadOnlyList<AppChoice> rows, string? keepKey)
    {
        Quietly(() =>
        {
            Choices.Clear();
            foreach (var row in rows) Choices.Add(row);
            SelectedChoice = rows.FirstOrDefault(r => r.Key == keepKey) ?? rows.FirstOrDefault();
        });
        OnPropertyChanged(nameof(HasAppChoices));
    }

    public void RevertToWholeProject() => Quietly(() => SelectedChoice = Choices.FirstOrDefault(c => c.IsWholeProject));

    public void RestampLocks(bool locked)
    {
        foreach (var choice in Choices.Where(c => !c.IsWholeProject)) choice.IsLocked = locked;
    }

    public void Clear()
    {
        Quietly(() =>
        {
            Choices.Clear();
            SelectedChoice = null;
        });
        OnPropertyChanged(nameof(HasAppChoices));
    }

    partial void OnSelectedChoiceChanged(AppChoice? value)
    {
        if (!_quiet) Picked?.Invoke(value);
    }

    private void Quietly(Action change)
    {
        _quiet = true;
        try { change(); }
        finally { _quiet = false; }
    }
}
