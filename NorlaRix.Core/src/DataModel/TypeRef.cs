namespace NorlaRix.Core.DataModel;

/// <summary>
/// A single parsed type reference extracted from summary text.
///
/// A summary mentions types via backticks, but the snippet inside the backticks is
/// <i>free-form</i>, because these summaries are written by people and tools. It may be a
/// generic, an array, a nullable or a union form. TypeRef reduces it to the element name plus
/// collection and nullability flags, so the same call works for every language NorlaRix
/// supports.
///
/// It is deliberately structure-only — it understands generic/array/nullable <i>shape</i> but
/// assigns no meaning to the head, so the same parser serves C# (<c>List&lt;T&gt;</c>, <c>T?</c>),
/// TypeScript (<c>T[]</c>, <c>Array&lt;T&gt;</c>, <c>T | null | undefined</c>), Rust
/// (<c>Vec&lt;T&gt;</c>) and Python (<c>List[T]</c>) alike.
/// </summary>
public readonly record struct TypeRef(string ElementName, bool IsCollection, bool IsNullable)
{
    /// <summary>The empty reference, for snippets that name no resolvable element.</summary>
    public static readonly TypeRef None = new(string.Empty, false, false);

    /// <summary>
    /// Generator wrappers that contribute neither a collection nor nullability: pure
    /// pass-throughs where <c>Mapped&lt;T&gt;</c> and <c>T</c> are interchangeable.
    /// </summary>
    private static readonly HashSet<string> TransparentHeads = new(StringComparer.OrdinalIgnoreCase)
    {
        "mapped", "writeonlymapped", "dynamicmapped",
    };

    /// <summary>Generic carriers treated as a collection, across both naming conventions.</summary>
    private static readonly HashSet<string> CollectionHeads = new(StringComparer.OrdinalIgnoreCase)
    {
        "list", "ilist", "ireadonlylist", "collection", "icollection", "ireadonlycollection",
        "ienumerable", "enumerable", "array", "set", "hashset", "iset", "sortedset",
        "iterable", "seq", "sequence", "vec", "vector", "observablecollection",
    };

    /// <summary>Key/value carriers treated as a collection.</summary>
    private static readonly HashSet<string> MapHeads = new(StringComparer.OrdinalIgnoreCase)
    {
        "map", "dict", "dictionary", "idictionary", "ireadonlydictionary", "hashmap", "record",
        "treemap", "sortedmap", "concurrentdictionary",
    };

    /// <summary>Parse a raw annotation; empty input yields <see cref="None"/>.</summary>
    public static TypeRef Parse(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return None;
        }

        var text = raw.Trim();
        var nullable = false;

        // A leading ':' is framing, not part of the head name: strip it before seeing the element.
        if (text.StartsWith(':'))
        {
            text = text[1..].Trim();
        }

        // Unions are removed before the '?' and wrapper steps so that "Mapped<User> | null" still
        // reaches the unwrapping below. The rejoined text is used only when a null branch was
        // found.
        var unionText = SplitTopLevelUnion(text, out var unionNull);
        if (unionNull)
        {
            nullable = true;
            text = unionText.Trim();
        }

        // This is a loop so that repeated markers such as "T??" all collapse.
        while (text.EndsWith('?'))
        {
            nullable = true;
            text = text[..^1].TrimEnd();
        }

        // Unwrap transparent generator wrappers such as Mapped<T>.
        while (TryUnwrapGeneric(text, out var wrapperHead, out var wrapperArgs)
            && wrapperArgs.Count == 1
            && TransparentHeads.Contains(SimpleName(wrapperHead)))
        {
            text = wrapperArgs[0].Trim();
        }

        // Only one Optional or Nullable layer is removed, and only after the transparent wrappers.
        // "[]" is stripped afterwards, so "Optional<User[]>" still counts as a collection.
        if (TryUnwrapGeneric(text, out var optionalHead, out var optionalArgs)
            && (optionalHead.Equals("Optional", StringComparison.OrdinalIgnoreCase)
                || optionalHead.Equals("Nullable", StringComparison.OrdinalIgnoreCase))
            && optionalArgs.Count == 1)
        {
            nullable = true;
            text = optionalArgs[0].Trim();
        }

        var collection = false;
        // Stripping "[]" first lets "List<User>[]" fall through to the generic check below. Either
        // form marks it as a collection.
        while (text.EndsWith("[]", StringComparison.Ordinal))
        {
            collection = true;
            text = text[..^2].TrimEnd();
        }

        // Heads are matched after SimpleName and without regard to case, so
        // "System.Collections.Generic.List<T>" and "typing.List[T]" both match. Only one level is
        // unwrapped: "Map<String, List<User>>" yields the element "List".
        if (TryUnwrapGeneric(text, out var head, out var args) && args.Count > 0)
        {
            var headName = SimpleName(head);
            if (CollectionHeads.Contains(headName))
            {
                collection = true;
                text = args[^1].Trim(); // IEnumerable<T> / List<T>: element is the last type argument
            }
            else if (MapHeads.Contains(headName))
            {
                collection = true; // Dictionary<K,V>: values are the element of a by-key map
                text = args[^1].Trim();
            }
            else
            {
                // For example, "Task<User>" gives the element "Task" and is not a collection.
                text = head.Trim(); // an ordinary generic: the element is the generic type itself
            }
        }

        return new TypeRef(SimpleName(text), collection, nullable);
    }

    /// <summary>
    /// The head identifier of a written type: module/namespace qualifiers stripped, generic
    /// arguments, array suffix and nullability marker dropped.
    /// </summary>
    public static string SimpleName(string type)
    {
        var text = type.Trim();
        if (text.Length == 0)
        {
            return text;
        }

        var generic = text.IndexOf('<');
        if (generic >= 0)
        {
            text = text[..generic];
        }

        // Trailing brackets and markers are trimmed only after the cut at '<', so "User[]?"
        // becomes "User".
        text = text.TrimEnd('[', ']', '?', '!', ' ');

        var lastDot = text.LastIndexOfAny(['.', '\\']);
        if (lastDot >= 0)
        {
            text = text[(lastDot + 1)..];
        }

        // Rust-style paths are handled after dots, so "std::collections::HashMap" becomes
        // "HashMap".
        var lastPath = text.LastIndexOf("::", StringComparison.Ordinal);
        if (lastPath >= 0)
        {
            text = text[(lastPath + 2)..];
        }

        return text.Trim();
    }


    /// <summary>
    /// Drop literal <c>null</c>/<c>undefined</c> branches from a top-level TypeScript union
    /// (<c>A | null | undefined</c> to <c>A</c>), returning the surviving text. The split respects
    /// bracket nesting, so only top-level branches are considered.
    /// </summary>
    private static string SplitTopLevelUnion(string s, out bool hadNullBranch)
    {
        hadNullBranch = false;
        if (!s.Contains('|')) return s;

        var kept = new List<string>();
        foreach (var raw in SplitTopLevel(s, '|'))
        {
            var piece = raw.Trim();
            if (piece == "null" || piece == "undefined") { hadNullBranch = true; continue; }
            if (piece.Length > 0) kept.Add(piece);
        }

        // When every branch is null or undefined, the original text comes back unchanged, though
        // the null flag is still set. For example, "User | null | undefined" becomes "User".
        return kept.Count > 0 ? string.Join(" | ", kept) : s;
    }

    /// <summary>
    /// Split a generic suffix into head and arguments across angle brackets (<c>List&lt;int&gt;</c>,
    /// <c>Map&lt;String, User&gt;</c>) and square brackets (<c>List[int]</c>).
    /// False for anything that is not wholly one wrapper.
    /// </summary>
    private static bool TryUnwrapGeneric(string s, out string head, out IReadOnlyList<string> args)
    {
        head = string.Empty;
        args = Array.Empty<string>();
        char open;
        char close;

        if (s.EndsWith('>')) { open = '<'; close = '>'; }
        else if (s.EndsWith(']')) { open = '['; close = ']'; }
        else return false;

        var i = s.IndexOf(open);
        // An index of zero means there is no head, as in "[]" or "<T>", so it is rejected.
        if (i <= 0) return false;

        head = s[..i];
        var inner = s[(i + 1)..^1];
        // Empty arguments are dropped, so "List<>" fails the count check below.
        args = SplitTopLevel(inner, ',').Select(a => a.Trim()).Where(a => a.Length > 0).ToList();
        return args.Count > 0;
    }

    /// <summary>Split on <paramref name="sep"/> outside any bracket nesting.</summary>
    private static IEnumerable<string> SplitTopLevel(string s, char sep)
    {
        var depth = 0;
        var start = 0;
        for (var i = 0; i < s.Length; i++)
        {
            switch (s[i])
            {
                case '<' or '(' or '[': depth++; break;
                // A stray closer never drives the depth negative, so later separators still split.
                case '>' or ')' or ']': if (depth > 0) depth--; break;
                default:
                    if (s[i] == sep && depth == 0)
                    {
                        yield return s[start..i];
                        start = i + 1;
                    }

                    break;
            }
        }

        // The trailing segment is always yielded, so input without a separator comes back as one
        // piece.
        yield return s[start..];
    }

    public string ElementName { get; init; } = ElementName;
    public bool IsCollection { get; init; } = IsCollection;
    public bool IsNullable { get; init; } = IsNullable;

    /// <summary>
    /// This is false for None and for any snippet that reduced to an empty name.
    /// </summary>
    public bool HasElement => ElementName.Length > 0;
}
