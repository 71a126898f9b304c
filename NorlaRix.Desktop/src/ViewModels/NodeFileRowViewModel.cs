/*
 * Builds a read-only display row for one file, with an icon and brush picked from its name and,
 * when git history exists, its last commit's relative time and message.
 */
using NorlaRix.Core.Files;
using Avalonia.Media;

namespace NorlaRix.Desktop.ViewModels;

public sealed class NodeFileRowViewModel
{
    public NodeFileRowViewModel(FileDetails file, string repoRoot)
    {
        (string icon, var color) = FileIconCatalog.For(file.Name);

        Name = file.Name;
        RelativePath = file.RelativePath;
        Icon = icon;
        IconBrush = new SolidColorBrush(color);

        // Only git info with a non-null Last entry marks the file tracked; otherwise LastTouched
        // and LastMessage keep their empty defaults.
        if (file.Git is { Last: { } last })
        {
            GitTracked = true;
            LastTouched = Display.RelativeTime(last.Date);
            LastMessage = last.Message;
        }
    }

    public string Name { get; }
    public string RelativePath { get; }
    public string Icon { get; }
    public IBrush IconBrush { get; }
    public bool GitTracked { get; }
    public string LastTouched { get; } = string.Empty;
    public string LastMessage { get; } = string.Empty;
}
