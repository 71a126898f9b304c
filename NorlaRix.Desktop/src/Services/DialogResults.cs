namespace NorlaRix.Desktop.Services;

/// <summary>
/// What the user answered in one of <see cref="IUiInteractions"/>'s confirm dialogs — whether they
/// confirmed, and whether the dialog's extra option was checked.
/// </summary>
/// <param name="Confirmed">True when the user confirmed.</param>
/// <param name="OptionChecked">True when the dialog's extra option was checked.</param>
public sealed record ConfirmAnswer(bool Confirmed, bool OptionChecked)
{
    /// <summary>
    /// One shared instance for a dialog left without confirming, with the extra option counted as
    /// unchecked whatever the box showed. Records compare by value, so any ConfirmAnswer(false,
    /// false) equals Declined, and callers can compare against it with == without needing this
    /// exact instance.
    /// </summary>
    public static ConfirmAnswer Declined { get; } = new(false, false);
}

/// <summary>
/// What a folder pick came back with — which the caller treats differently: <see cref="Cancelled"/>
/// means the user backed out, <see cref="NoLocalPath"/> means the chosen folder isn't somewhere
/// we can reach with a plain file-system path (e.g. inside Android's or iOS's storage), and
/// <see cref="Path"/> is the path itself when both hold.
/// </summary>
public readonly record struct FolderPick(string? Path, bool Unreachable)
{
    /// <summary>The user closed the picker without choosing anything.</summary>
    public static FolderPick Cancelled { get; } = new(null, false);

    /// <summary>A folder was chosen, but it isn't reachable with a local file-system path (e.g. some cloud providers on Android / iOS).</summary>
    public static FolderPick NoLocalPath { get; } = new(null, true);

    /// <summary>A folder was chosen, and <paramref name="path"/> is a local path to it.</summary>
    public static FolderPick At(string path) => new(path, false);
}

/// <summary>
/// What the create-a-project form came back with — the chosen language and framework and the branch
/// the new project is made on (null = the default branch). This is just what the user entered in the dialog.
/// </summary>
/// <param name="Name">The entered, trimmed name.</param>
/// <param name="Path">An existing folder the user picked; null when the project is to be made fresh.</param>
public sealed record ProjectDraft(string Name, string? Path, string Language, string Framework, string? PinnedBranch = null);
