using System;
using System.IO;
using System.Linq;
using System.Text;
using NorlaRix.Core.Abstractions;
using NorlaRix.Core.Files;

namespace NorlaRix.Mcp.Tools;

/// <summary>
/// Resolve → read a repo-relative slice, for MCP tool responses.
/// The path matching rules live in <see cref="FileGraphService"/>.
/// </summary>
internal static class SourceAccess
{
    /// <summary>
    /// The candidate list is rebuilt from the index on every call. Files never indexed cannot match
    /// here.
    /// </summary>
    internal static string? ResolveFilePath(ISymbolStore store, string input)
        => FileGraphService.ResolvePath(store.GetFiles().Select(f => f.FilePath).ToList(), input);

    /// <summary>
    /// Read a slice of a file. <c>endLine</c> may be omitted (<c>fallbackWindow</c> lines starting at
    /// <c>startLine</c>); either way the window is capped so one call can't return the whole file.
    /// </summary>
    internal static string ReadSlice(string filePath, int startLine, int endLine, int fallbackWindow)
    {
        // Any read failure becomes text in the result instead of a thrown exception, so the tool
        // still answers.
        try
        {
            var all = File.ReadAllLines(filePath);
            // Also required because Math.Clamp(x, 1, 0) throws when min exceeds max.
            if (all.Length == 0) return string.Empty;
            var start = Math.Clamp(startLine, 1, all.Length);
            // An endLine that is not past startLine falls back to a window: start 10 with window
            // 60 gives end 70.
            var end = endLine > startLine ? endLine : startLine + fallbackWindow;
            // Capped at 400 lines past startLine, then clamped into [start, file length]. For
            // example, 10..900 becomes 10..410.
            end = Math.Clamp(Math.Min(end, startLine + 400), start, all.Length);
            var sb = new StringBuilder();
            for (var i = start; i <= end; i++) sb.AppendLine(all[i - 1]);
            return sb.ToString();
        }
        catch (Exception ex) { return $"(could not read source: {ex.Message})"; }
    }

    internal static string RepoRelative(string repositoryPath, string file)
    {
        // Relative input is taken as already repo-relative, and only its slashes are normalised.
        if (!Path.IsPathRooted(file)) return file.Replace('\\', '/');
        var root = Path.GetFullPath(repositoryPath);
        var full = Path.GetFullPath(file);
        // A path outside the root comes back absolute, with forward slashes.
        return full.StartsWith(root, StringComparison.OrdinalIgnoreCase)
            ? full[root.Length..].TrimStart('/', '\\').Replace('\\', '/')
            : full.Replace('\\', '/');
    }
}
