using CommunityToolkit.Mvvm.ComponentModel;
using NorlaRix.Core.Git;

namespace NorlaRix.Desktop.ViewModels.Pages;

/// <summary>One row of a branch chooser: the working tree (no name) or one branch.</summary>
public sealed record BranchChoice(string? Name, string Title, string Icon, bool IsLocked)
{
    public bool IsWorkingTree => Name is null;

    public override string ToString() => Title;
}

/// <summary>The rows of a branch chooser.</summary>
public static class BranchPicker
{
    /// <summary>
    /// "Follow my checkout" first, then every branch; the checked-out one says so. With
    /// <paramref name="lockNonCurrent"/> every branch row is locked, leaving only the checkout open.
    /// </summary>
    public static IEnumerable<BranchChoice> Rows(IReadOnlyList<GitBranch> branches, string workingTreeLabel, string currentLabel, bool lockNonCurrent)
    {
        yield return new BranchChoice(null, workingTreeLabel, "fa-solid fa-eye", false);
        foreach (var branch in branches)
            yield return new BranchChoice(
                branch.Name,
                branch.IsCurrent ? $"{branch.Name} · {currentLabel}" : branch.Name,
                branch.IsRemote ? "fa-solid fa-cloud" : "fa-solid fa-code-branch",
                lockNonCurrent);
    }
}

/// <summary>The title bar's branch chooser: its rows, the chosen one, and the user's picks.</summary>
public sealed partial class BranchSelection : ObservableObject
{
    private bool _quiet;

    [ObservableProperty]
    private IReadOnlyList<BranchChoice> _choices = [];

    [ObservableProperty]
    private BranchChoice? _selectedChoice;

    /// <summary>The project is a git repository, so there are branches to choose.</summary>
    [ObservableProperty]
    private bool _isAvailable;

    /// <summary>The user chose a row (not a change made by the program).</summary>
    public event Action<BranchChoice>? Picked;

    /// <summary>Sets the rows and the chosen one without raising <see cref="Picked"/>.</summary>
    public void Show(IReadOnlyList<BranchChoice> choices, BranchChoice? selected)
    {
        _quiet = true;
        Choices = choices;
        SelectedChoice = selected;
        _quiet = false;
    }

    partial void OnSelectedChoiceChanged(BranchChoice? value)
    {
        if (!_quiet && value is not null) Picked?.Invoke(value);
    }
}
