using NorlaRix.Core.Git;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;

namespace NorlaRix.Desktop.ViewModels.Dialogs;

/// <summary>
/// One commit in the log view, with its two-pick state. Pick is "" / "A" (older pick) / "B"
/// (newer pick); PickBrush doubles as the pick badge and, for ordinary rows, a per-hash
/// colour — so the same commit keeps the same coloured line across renders and refreshes.
/// </summary>
public sealed partial class GitCommitRow : ObservableObject
{
    private static readonly Color[] HashPalette =
    {
        Color.Parse("#61AFEF"), Color.Parse("#C678DD"), Color.Parse("#98C379"), Color.Parse("#E5C07B"),
        Color.Parse("#E06C75"), Color.Parse("#56B6C2"), Color.Parse("#D19A66"), Color.Parse("#B48EAD"),
    };

    public GitCommitRow(GitCommit commit) => Commit = commit;

    /// <summary>
    /// Changing Pick also raises IsPicked and PickBrush, so the badge and colour refresh together.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsPicked), nameof(PickBrush))]
    private string _pick = string.Empty;

    public GitCommit Commit { get; }
    public string Hash => Commit.Hash;
    public string ShortHash => Commit.ShortHash;
    public string Message => Commit.Message;
    public string Author => Commit.Author;
    public string When => Display.RelativeTime(Commit.Date);
    public bool IsPicked => Pick.Length > 0;
    public IBrush PickBrush => Pick switch
    {
        "A" => new SolidColorBrush(Color.Parse("#3B82F6")),
        "B" => new SolidColorBrush(Color.Parse("#A855F7")),
        _ => new SolidColorBrush(HashColor(Commit.Hash)),
    };

    private static Color HashColor(string hash)
    {
        var sum = 0;
        foreach (var c in hash)
        {
            // A fixed rolling hash keeps colours stable across runs, unlike string.GetHashCode.
            // unchecked lets overflow wrap instead of throwing.
            sum = unchecked(sum * 31 + c);
        }

        // Masking the sign bit keeps the index non-negative. For example, "ab" gives 97*31+98 =
        // 3105, and 3105 % 8 = 1.
        return HashPalette[(sum & 0x7fffffff) % HashPalette.Length];
    }
}
