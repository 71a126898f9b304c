/*
 * Maps a file or folder name to a pair of icon class string and colour, which the name is drawn
 * beside. Folders are chosen only by their open state. A file named exactly "Dockerfile" gets its
 * own pair. Every other file is looked up by its extension in a case-insensitive table, and the
 * generic file pair is the fallback.
 */
using Avalonia.Media;

namespace NorlaRix.Desktop.ViewModels;

/// <summary>A file-type glyph and colour by file name (folders open or closed), drawn beside the name.</summary>
public static class FileIconCatalog
{
    /// <summary>
    /// The closed and open folder pairs share one colour and differ only in the icon.
    /// </summary>
    private static readonly (string Icon, Color Color) Folder = ("fa-solid fa-folder", Color.Parse("#E8A838"));
    private static readonly (string Icon, Color Color) OpenFolder = ("fa-solid fa-folder-open", Color.Parse("#E8A838"));
    private static readonly (string Icon, Color Color) Plain = ("fa-solid fa-file", Color.Parse("#94A3B8"));

    /// <summary>
    /// Keys keep the leading dot because Path.GetExtension returns it, and OrdinalIgnoreCase lets
    /// "App.CS" match ".cs". Only the last extension is looked up: "site.min.js" gives ".js", while
    /// "archive.tar.gz" gives ".gz", which is not listed and falls back to Plain.
    /// </summary>
    private static readonly Dictionary<string, (string Icon, Color Color)> ByExtension = new(StringComparer.OrdinalIgnoreCase)
    {
        [".cs"] = ("fa-solid fa-hashtag", Color.Parse("#68217A")),
        [".py"] = ("fa-brands fa-python", Color.Parse("#3776AB")),
        [".js"] = ("fa-brands fa-js", Color.Parse("#D4B830")),
        [".mjs"] = ("fa-brands fa-js", Color.Parse("#D4B830")),
        [".jsx"] = ("fa-brands fa-react", Color.Parse("#61DAFB")),
        [".ts"] = ("fa-solid fa-code", Color.Parse("#3178C6")),
        [".tsx"] = ("fa-brands fa-react", Color.Parse("#3178C6")),
        [".vue"] = ("fa-brands fa-vuejs", Color.Parse("#42B883")),
        [".java"] = ("fa-brands fa-java", Color.Parse("#E76F00")),
        [".kt"] = ("fa-solid fa-code", Color.Parse("#7F52FF")),
        [".scala"] = ("fa-solid fa-code", Color.Parse("#DC322F")),
        [".php"] = ("fa-brands fa-php", Color.Parse("#777BB4")),
        [".rb"] = ("fa-solid fa-gem", Color.Parse("#CC342D")),
        [".go"] = ("fa-brands fa-golang", Color.Parse("#00ADD8")),
        [".rs"] = ("fa-brands fa-rust", Color.Parse("#B7410E")),
        [".cpp"] = ("fa-solid fa-code", Color.Parse("#00599C")),
        [".h"] = ("fa-solid fa-code", Color.Parse("#00599C")),
        [".dart"] = ("fa-solid fa-code", Color.Parse("#0175C2")),
        [".html"] = ("fa-brands fa-html5", Color.Parse("#E34F26")),
        [".css"] = ("fa-brands fa-css3-alt", Color.Parse("#1572B6")),
        [".scss"] = ("fa-brands fa-sass", Color.Parse("#CC6699")),
        [".json"] = ("fa-solid fa-code", Color.Parse("#CBCB41")),
        [".xml"] = ("fa-solid fa-code", Color.Parse("#E37933")),
        [".yml"] = ("fa-solid fa-gear", Color.Parse("#CB171E")),
        [".yaml"] = ("fa-solid fa-gear", Color.Parse("#CB171E")),
        [".md"] = ("fa-brands fa-markdown", Color.Parse("#519ABA")),
        [".sql"] = ("fa-solid fa-database", Color.Parse("#E38C00")),
        [".sh"] = ("fa-solid fa-terminal", Color.Parse("#4EAA25")),
        [".png"] = ("fa-solid fa-image", Color.Parse("#A074C4")),
        [".svg"] = ("fa-solid fa-image", Color.Parse("#FFB13B")),
    };

    /// <summary>
    /// When isDirectory is true the name is never read. isOpen matters only for directories. For
    /// files the name must not be null, because Equals is called on it.
    /// </summary>
    public static (string Icon, Color Color) For(string name, bool isDirectory = false, bool isOpen = false)
    {
        if (isDirectory) return isOpen ? OpenFolder : Folder;
        // The whole string is compared, so a bare "dockerfile" matches but "src/Dockerfile" does
        // not; that path has no extension and ends as Plain. The check comes before the table
        // because a Dockerfile has no extension to look up.
        if (name.Equals("Dockerfile", StringComparison.OrdinalIgnoreCase)) return ("fa-brands fa-docker", Color.Parse("#2496ED"));
        // A name with no extension yields an empty string, which no key equals, so it gets Plain.
        return ByExtension.GetValueOrDefault(Path.GetExtension(name), Plain);
    }
}
