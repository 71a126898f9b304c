namespace NorlaRix.Core.Indexing.Shared;

/// Namespace-path decomposition — cuts a dotted/backslash/slash/scope path
/// into its final named segment.
public static class QualifiedName
{
    private static readonly char[] NameSeparators = { '\\', '.', '/' };
    private static readonly char[] NameAndScopeSeparators = { '\\', '.', '/', ':' };

    /// The final segment of a dotted/backslashed name as written in source.
    public static string Tail(string written)
    {
        var t = written.Trim();
        var separator = t.LastIndexOfAny(NameSeparators);
        // Only backslash, dot and slash split here; "A::B" is returned whole.
        return separator < 0 ? t : t[(separator + 1)..];
    }

    /// The final non-empty named component of a dotted/backslashed/slashed/scoped chain,
    /// ignoring any trailing separator (`a.b.` or `A::`).
    public static string TailWithScope(string text)
    {
        // Colons split as well, so "Foo::" gives "Foo" and "a.b." gives "b".
        var segments = text.Split(NameAndScopeSeparators);
        for (var i = segments.Length - 1; i >= 0; i--)
        {
            var segment = segments[i].Trim();
            if (segment.Length > 0) return segment;
        }
        // Reached only when every segment is blank, giving the trimmed input, which may be empty
        // or only separators.
        return text.Trim();
    }

    /// The simple described type head with generic args, array brackets, and nullable
    /// marks stripped — the comparable name keyed in the index.
    public static string HeadSimpleName(string raw)
    {
        var t = raw.Trim();
        var generic = t.IndexOf('<');
        // Generic arguments are cut before the suffix trimming, so `List<int[]>` gives "List".
        if (generic >= 0) t = t[..generic];
        t = t.TrimEnd('?', '[', ']', ' ');
        var parts = t.Split(NameSeparators);
        // Split always returns at least one element, so the Length == 0 branch is never taken.
        return parts.Length == 0 ? t : parts[^1].Trim();
    }

    /// The final dot-separated segment of a name, with generic arguments stripped.
    public static string DottedTail(this string raw)
    {
        var generic = raw.IndexOf('<');
        if (generic >= 0) raw = raw[..generic];
        var dot = raw.LastIndexOf('.');
        return dot < 0 ? raw : raw[(dot + 1)..];
    }
}
