using Avalonia.Media;
using Avalonia.Media.Immutable;
using NorlaRix.Core.Models;

namespace NorlaRix.Desktop.ViewModels.Pages;

/// <summary>
/// One file grouping a declaration holds or once held.
/// Holds a coloured brush, so it is built once per refresh
/// rather than handed a fresh one on every bind.
/// </summary>
public sealed class ArchFileRowViewModel : IAppAttributed
{
    public ArchFileRowViewModel(string absolutePath, string root, SymbolRole role)
    {
        AbsolutePath = absolutePath;
        // Separators are normalised to '/', so Name, Folder and SearchText behave alike on every
        // platform.
        RelativePath = Display.RelativePath(absolutePath, root).Replace('\\', '/');
        Name = System.IO.Path.GetFileName(RelativePath);
        int slash = RelativePath.LastIndexOf('/');
        // A slash at index 0 or none gives an empty folder; for example "src/a/b.cs" gives folder
        // "src/a".
        Folder = slash > 0 ? RelativePath[..slash] : string.Empty;
        (string icon, Color colour) = FileIconCatalog.For(Name, isDirectory: false, isOpen: false);
        Icon = icon;
        // An immutable brush can be shared across binds, which is why the row builds it once.
        IconBrush = new ImmutableSolidColorBrush(colour);
        Role = role;
        SearchText = RelativePath;
    }

    public string AbsolutePath { get; }
    public string RelativePath { get; }
    public string Name { get; }
    public string Folder { get; }
    public bool HasFolder => Folder.Length > 0;
    public string Icon { get; }
    public IBrush IconBrush { get; }
    public SymbolRole Role { get; }
    public bool IsShared { get; set; }

    /// <summary>The relative path — what one search box filters on.</summary>
    public string SearchText { get; }
}
