using NorlaRix.Core.Abstractions;
using NorlaRix.Core.Models;

namespace NorlaRix.Core.Relationships.Graph;

/// <summary>
/// Every symbol in the project, keyed three ways the edge derivation needs: by full name, by
/// display name, and by what it was declared in. Built once per graph request.
/// </summary>
internal sealed class SymbolIndex
{
    public required IReadOnlyList<CodeSymbol> Symbols { get; init; }
    public required Dictionary<string, CodeSymbol> ByFull { get; init; }
    public required Dictionary<string, List<CodeSymbol>> ByName { get; init; }
    public required Dictionary<string, int> MemberCounts { get; init; }
    public required Dictionary<string, (int Methods, int Props, int Fields)> MemberKinds { get; init; }
    public required Dictionary<string, int> CallCounts { get; init; }

    public static SymbolIndex Build(ISymbolStore store, RoleMap? roles = null)
    {
        var symbols = store.AllSymbols();

        var byFull = new Dictionary<string, CodeSymbol>(StringComparer.Ordinal);
        var memberCounts = new Dictionary<string, int>(StringComparer.Ordinal);
        var memberKinds = new Dictionary<string, (int Methods, int Props, int Fields)>(StringComparer.Ordinal);
        foreach (var s in symbols)
        {
            // On duplicate full names the first symbol is kept in ByFull, while ByName below still
            // lists every one of them.
            byFull.TryAdd(s.FullName, s);
            if (s.ContainerFullName is not { } parent) continue;

            memberCounts[parent] = memberCounts.GetValueOrDefault(parent) + 1;
            memberKinds.TryGetValue(parent, out var kinds);
            // Members that are neither callable, property nor field still count in MemberCounts,
            // which is why DetailOf falls back to that total.
            if (SymbolKindRules.IsCallable(s.Kind)) kinds.Methods++;
            else if (s.Kind == SymbolKind.Property) kinds.Props++;
            else if (s.Kind == SymbolKind.Field) kinds.Fields++;
            memberKinds[parent] = kinds;
        }

        // Outgoing distinct target names per symbol, for the call counts.
        var usesMap = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
        foreach (var reference in store.AllReferences())
        {
            var source = reference.FromSymbolFullName;
            if (source == null) continue;
            if (!usesMap.TryGetValue(source, out var targets)) usesMap[source] = targets = new HashSet<string>(StringComparer.Ordinal);
            // Targets are a set, so the call count is the number of distinct target names, not the
            // number of call sites; references without a source symbol are ignored.
            targets.Add(reference.TargetName);
        }
        var callCounts = usesMap.ToDictionary(kv => kv.Key, kv => kv.Value.Count, StringComparer.Ordinal);

        var byName = symbols.GroupBy(s => s.Name, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.Ordinal);

        return new SymbolIndex
        {
            Symbols = symbols,
            ByFull = byFull,
            ByName = byName,
            MemberCounts = memberCounts,
            MemberKinds = memberKinds.ToDictionary(kv => kv.Key, kv => (kv.Value.Methods, kv.Value.Props, kv.Value.Fields), StringComparer.Ordinal),
            CallCounts = callCounts,
            Roles = roles ?? RoleMap.Empty,
        };
    }

    /// <summary>Roles per file, built by the caller where it has the layout.</summary>
    public RoleMap Roles { get; init; } = RoleMap.Empty;

    /// <summary>True when a symbol's immediate container is a type or module known to the
    /// index.</summary>
    public bool IsInsideType(CodeSymbol s)
    {
        return s.ContainerFullName is { } container
            && ByFull.TryGetValue(container, out var owner)
            && SymbolKindRules.IsTypeOrModule(owner.Kind);
    }

    public RelNode Make(CodeSymbol s, bool isFocus) => new()
    {
        Id = s.FullName,
        Name = s.Name,
        Kind = s.Kind.ToString(),
        File = s.FilePath,
        Line = s.StartLine,
        IsFocus = isFocus,
        Signature = s.Signature,
        Detail = DetailOf(s),
        Role = Roles.ForFile(s.FilePath),
    };

    private string DetailOf(CodeSymbol s)
    {
        if (SymbolKindRules.IsTypeOrModule(s.Kind))
        {
            var kinds = MemberKinds.GetValueOrDefault(s.FullName);
            var parts = new List<string>(3);
            if (kinds.Methods > 0) parts.Add($"{kinds.Methods} method{(kinds.Methods == 1 ? "" : "s")}");
            if (kinds.Props > 0) parts.Add($"{kinds.Props} prop{(kinds.Props == 1 ? "" : "s")}");
            if (kinds.Fields > 0) parts.Add($"{kinds.Fields} field{(kinds.Fields == 1 ? "" : "s")}");
            if (parts.Count > 0) return string.Join(" · ", parts);

            // Fall back to the plain member count when the kind breakdown is empty.
            int count = MemberCounts.GetValueOrDefault(s.FullName);
            return count == 1 ? "1 member" : $"{count} members";
        }

        if (SymbolKindRules.IsCallable(s.Kind))
        {
            int paramCount = ParamCount(s.Signature);
            // A symbol whose end line is before its start still reports one line.
            int lines = Math.Max(1, s.EndLine - s.StartLine + 1);
            int calls = CallCounts.GetValueOrDefault(s.FullName);
            string callsText = calls > 0 ? $" · calls {calls}" : string.Empty;
            return $"{paramCount} param{(paramCount == 1 ? "" : "s")} · {lines} line{(lines == 1 ? "" : "s")}{callsText}";
        }

        // For other kinds, such as fields or properties, the first two used types are shown as a
        // hint.
        return s.UsedTypes.Count > 0 ? string.Join(", ", s.UsedTypes.Take(2)) : string.Empty;
    }

    /// <summary>
    /// The number of parameters in a method signature, by top-level comma count inside the first
    /// <c>(...)</c>; 0 when there are none. Parentheses, angle brackets and square brackets all
    /// count toward one nesting depth, so commas inside generic arguments - e.g.
    /// <c>T(Dictionary&lt;string, int&gt; map)</c> - aren't miscounted as separate top-level parameters.
    /// </summary>
    private static int ParamCount(string signature)
    {
        int open = signature.IndexOf('(');
        if (open < 0) return 0;

        int depth = 0;
        int topCommas = 0;
        bool nonWhitespace = false;

        // Starting at the opening parenthesis itself makes it lift depth to 1, so only characters
        // at depth 1 are parameter text.
        for (int i = open; i < signature.Length; i++)
        {
            char c = signature[i];
            if (c is '(' or '<' or '[') { depth++; continue; }
            // Only the ')' that closes the first list ends the scan; for "M(int a, List<int> b)"
            // the comma inside <> is at depth 2, giving 2 params.
            if (c is ')' or '>' or ']') { depth--; if (c == ')' && depth == 0) break; continue; }
            if (depth == 1)
            {
                if (!char.IsWhiteSpace(c)) nonWhitespace = true;
                if (c == ',') topCommas++;
            }
        }

        // "(" just opened and nothing but whitespace before ")" = no parameters.
        return nonWhitespace ? topCommas + 1 : 0;
    }
}
