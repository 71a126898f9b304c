using System;
using System.IO;
using Avalonia.Media;

namespace NorlaRix.Desktop.ViewModels;

/// <summary>
/// Tiny formatting helpers shared by the study-mode panels — relative timestamps and
/// repo-relative paths — so a row never prints a raw ISO date or a 70-char absolute path.
/// </summary>
internal static class Display
{
    public static string RelativeTime(DateTimeOffset when)
    {
        var delta = DateTimeOffset.Now - when;
        // A timestamp in the future is clamped to zero and reads "just now" rather than a negative
        // span.
        if (delta < TimeSpan.Zero) delta = TimeSpan.Zero;

        if (delta.TotalMinutes < 1) return "just now";
        // Counts are truncated, so 119 minutes still reads "1 hour" one branch down; the plural
        // test uses the unrounded value below 2.
        if (delta.TotalMinutes < 60) return $"{(int)delta.TotalMinutes} min{(delta.TotalMinutes < 2 ? "" : "s")} ago";
        if (delta.TotalHours < 24) return $"{(int)delta.TotalHours} hour{(delta.TotalHours < 2 ? "" : "s")} ago";
        if (delta.TotalDays < 30) return $"{(int)delta.TotalDays} day{(delta.TotalDays < 2 ? "" : "s")} ago";
        // Months and years are approximated as 30 and 365 days: 45 days gives "1 month", 400 days
        // gives "1 year".
        if (delta.TotalDays < 365) return $"{(int)(delta.TotalDays / 30)} month{(delta.TotalDays < 60 ? "" : "s")} ago";
        return $"{(int)(delta.TotalDays / 365)} year{(delta.TotalDays < 730 ? "" : "s")} ago";
    }

    /// <summary>File path relative to the repository root, always forward-slashed; the bare name if outside it.</summary>
    public static string RelativePath(string fullPath, string root)
    {
        // Without a root there is nothing to be relative to, so only the file name is shown.
        if (string.IsNullOrEmpty(root)) return Path.GetFileName(fullPath);
        // Any failure from GetRelativePath falls back to the bare file name, so a row always gets
        // some text.
        try { return Path.GetRelativePath(root, fullPath).Replace('\\', '/'); }
        catch { return Path.GetFileName(fullPath); }
    }
}

/// <summary>A single headline metric — icon, value, caption, over a soft tinted chip.</summary>
public sealed class MetricTileViewModel
{
    public MetricTileViewModel(string icon, string value, string label, Color accent)
    {
        Icon = icon;
        Value = value;
        Label = label;
        Accent = new SolidColorBrush(accent);
        // This chip tint is slightly lighter than the row tints: alpha 34 instead of 42.
        AccentSoft = new SolidColorBrush(Color.FromArgb(34, accent.R, accent.G, accent.B));
    }

    public string Icon { get; }
    public string Value { get; }
    public string Label { get; }
    public IBrush Accent { get; }
    public IBrush AccentSoft { get; }
}
