namespace NorlaRix.Core.Files.Dependencies.Resolution;

/// <summary>
/// Resolves a fully-qualified name to a repo file by matching its path tail against file paths of
/// <i>any</i> extension — so a Kotlin or PHP dependency lands on the file it names, not just a
/// same-extension guess.
/// </summary>
internal static class FqcnResolver
{
    /// <summary>
    /// Two matches already prove ambiguity, so the scan stops at two.
    /// </summary>
    private const int CandidateCap = 2;

    /// <summary>Builds (lowercased file-path key → project file path), once per graph build.</summary>
    public static List<(string Key, string File)> Index(HashSet<string> files) => [.. files.Select(f =>
    {
        var path = f.Replace('\\', '/');
        var dot = path.LastIndexOf('.');
        // Only a dot after the last slash is an extension: "a.b/c" keeps its name, "a/b.c" becomes
        // "a/b".
        if (dot > path.LastIndexOf('/'))
        { path = path[..dot]; }
        return (Key: path.ToLowerInvariant(), File: f);
    })];

    /// <summary>
    /// Resolves <paramref name="fqcn"/> to a file, or <c>null</c>. Leading qualifier segments are
    /// stripped one by one until the remaining path tail matches a <i>unique</i> file in the
    /// pre-built <paramref name="index"/>, so a PHP <c>App\Services\PaymentGateway</c> finds
    /// <c>app/Services/PaymentGateway.php</c>. An ambiguous tail resolves to nothing.
    /// </summary>
    public static string? Resolve(string fqcn, List<(string Key, string File)> index)
    {
        // The slash-anchored suffix keeps "gateway" from matching "paymentgateway".
        static bool Ended(string key, string suffix) => key == suffix || key.EndsWith("/" + suffix, StringComparison.Ordinal);

        var fqcnParts = fqcn.Split(['\\', '/'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // A single segment carries no qualifier and is never resolved.
        if (fqcnParts.Length < 2)
        { return null; }

        // The last segment is never tried alone, so at least "Parent/Name" must match:
        // "App\Services\X" tries "app/services/x", then "services/x".
        for (var start = 0; start <= fqcnParts.Length - 2; start++)
        {
            var suffix = string.Join('/', fqcnParts[start..]).ToLowerInvariant();
            var matches = index.Where(t => Ended(t.Key, suffix)).Select(t => t.File).Distinct(StringComparer.OrdinalIgnoreCase).Take(CandidateCap).ToList();
            if (matches.Count == 1)
            { return matches[0]; }
            if (matches.Count > 1)
            { return null; } // still ambiguous with this much qualifier — don't guess
        }

        return null;
    }
}
