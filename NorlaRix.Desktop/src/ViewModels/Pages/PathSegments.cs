/*
 * Splits route strings and file paths into display segments, each a PathSegment carrying text and
 * two flags. Route breaks a route at every slash, emitting each slash as its own segment and
 * flagging parts that look like placeholders. FilePath splits only at the last slash so the file
 * name becomes the one segment with its final flag set.
 */
namespace NorlaRix.Desktop.ViewModels.Pages;

using System.Collections.Generic;

public static class PathSegments
{
    public static IReadOnlyList<PathSegment> Route(string route)
    {
        if (string.IsNullOrEmpty(route))
        {
            return System.Array.Empty<PathSegment>();
        }

        List<PathSegment> result = new List<PathSegment>();
        string[] parts = route.Split('/');
        for (int index = 0; index < parts.Length; index++)
        {
            string part = parts[index];
            // The first part never gets a leading slash, so "/a" splits to ["", "a"] and yields
            // just "/" then "a".
            string separator = index == 0 ? string.Empty : "/";
            if (part.Length == 0)
            {
                // Empty parts from doubled slashes still emit their slash, so "a//b" keeps both
                // slashes.
                if (separator.Length > 0)
                {
                    result.Add(new PathSegment(separator, false, false));
                }

                continue;
            }

            if (separator.Length > 0)
            {
                result.Add(new PathSegment(separator, false, false));
            }

            result.Add(new PathSegment(part, IsVariable(part), false));
        }

        return result.Count == 0 ? new[] { new PathSegment(route, false, false) } : result;
    }

    public static IReadOnlyList<PathSegment> FilePath(string path)
    {
        if (string.IsNullOrEmpty(path))
        {
            return System.Array.Empty<PathSegment>();
        }

        int lastSlash = path.LastIndexOf('/');
        // With no slash, the whole path counts as the file name.
        if (lastSlash < 0)
        {
            return new[] { new PathSegment(path, false, true) };
        }

        // "a/b.txt" gives "a/" and "b.txt"; a trailing slash leaves an empty file-name segment.
        return new[]
        {
            new PathSegment(path.Substring(0, lastSlash + 1), false, false),
            new PathSegment(path.Substring(lastSlash + 1), false, true),
        };
    }

    private static bool IsVariable(string part)
    {
        // Any part containing a colon counts, so "id:int" is a placeholder.
        return part == "*" ||
               part == "**" ||
               part.StartsWith(':') ||
               part.StartsWith('$') ||
               (part.StartsWith('{') && part.EndsWith('}')) ||
               (part.StartsWith('<') && part.EndsWith('>')) ||
               (part.StartsWith('[') && part.EndsWith(']')) ||
               part.Contains(':');
    }
}
