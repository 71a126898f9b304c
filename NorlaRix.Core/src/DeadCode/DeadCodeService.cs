using NorlaRix.Core.Abstractions;
using NorlaRix.Core.Models;
using NorlaRix.Core.Stacks;

namespace NorlaRix.Core.DeadCode;

/// <summary>
/// Finds symbols that are probably unused — defined but never called anywhere in the corpus.
///
/// <para>
/// Framework entry points, test scaffolding and constructors are skipped; each remaining dormant
/// callable is graded by visibility and by the kind of call evidence it rests on, so a public or
/// virtual member is never reported as confidently dead.
/// </para>
/// </summary>
public sealed class DeadCodeService : IDeadCodeService
{
    private readonly IFrameworkEntryPointDetector _frameworks;

    /// <param name="frameworks">Source-aware framework entry point oracle; defaults to
    /// <see cref="Frameworks.FrameworkEntryPointDetector"/>. Pure composition — no store read, no IO.</param>
    public DeadCodeService(IFrameworkEntryPointDetector? frameworks = null)
    {
        _frameworks = frameworks ?? new Frameworks.FrameworkEntryPointDetector();
    }

    /// <summary>Report dormant symbols across the whole indexed corpus.</summary>
    public DeadCodeReport FindDormant(ISymbolStore store, DeadCodeOptions? options = null, DeadCodeContext? context = null)
    {
        var opts = options ?? DeadCodeOptions.Default;
        var ctx = context ?? DeadCodeContext.Empty;
        var filter = new DeadCodeFileFilter();

        var resolution = CallResolutionIndex.From(ctx.Calls);

        var allSymbols = store.AllSymbols();
        // Case-insensitive, so a reference to "parse" counts as a call of "Parse". Names that
        // differ only in case never reach NameNeverCalled.
        var referencedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var r in store.AllReferences())
            referencedNames.Add(r.TargetName);

        // Members declared on an interface or trait have no body to call, so they are skipped.
        // The override index lets members that implement an abstract/interface base be exempted
        // when call evidence is available.
        var typeScopeFullNames = allSymbols
            .Where(s => s.Kind is SymbolKind.Interface or SymbolKind.Trait)
            .Select(s => s.FullName)
            .ToHashSet(StringComparer.Ordinal);
        // Without call evidence the empty index is used, so no member is exempted as a potential
        // override.
        var overrides = ctx.Calls is null ? OverrideIndex.Empty : OverrideIndex.Build(allSymbols);

        var findings = new List<DeadCodeFinding>();
        int analyzedCallables = 0;
        foreach (var s in allSymbols)
        {
            if (s.Kind is not (SymbolKind.Method or SymbolKind.Function)) continue;
            if (IsConstructorName(s.Name)) continue;
            if (filter.IsExcluded(s.FilePath)) continue;

            var container = s.ContainerFullName;
            if (container is not null && typeScopeFullNames.Contains(container)) continue;

            // This is counted before the entry-point check, so entry points and test callables are
            // included in AnalyzedCallableCount even though they can never become findings.
            analyzedCallables++;

            if (IsEntryPoint(s, opts)) continue;

            // Two kinds of "never called". The decisive one: no call site anywhere names it — dead
            // code by any reading. The weaker one: calls named it, but none resolve to *this* body.
            // The second is a strong lead yet still approximate (name-grained resolution), so it is
            // reported with that provenance and a lower ceiling rather than as certainty.
            var hasCalls = referencedNames.Contains(s.Name);
            var evidence = DeadCodeEvidence.NameNeverCalled;
            if (hasCalls)
            {
                // A dynamically dispatched method satisfies an interface rather than being called
                // directly, so its name can appear at calls while resolving to a different same-named
                // member — the report's main false positive. Exempt it outright.
                if (overrides.IsPotentialOverride(s)) continue;
                // A false result here means a call resolves to this definition, so it is reached
                // and skipped.
                if (!resolution.ResolvesElsewhere(s.Name, s.FullName, s.FilePath)) continue;
                evidence = DeadCodeEvidence.CallsResolveElsewhere;
            }

            var (confidence, reason) = Grade(s, opts, evidence);
            // Null only for a public, non-virtual symbol when IncludePublicApi is false.
            if (confidence is null) continue;

            findings.Add(new DeadCodeFinding
            {
                Symbol = s,
                Confidence = confidence.Value,
                Reason = reason,
                Evidence = evidence,
                Role = ctx.Roles.ForFile(s.FilePath)
            });
        }

        // Enum order High, Medium, Low puts the most confident first. Ordinal path and start line
        // make the order deterministic across runs.
        var ordered = findings
            .OrderBy(f => f.Confidence)
            .ThenBy(f => f.Symbol.FilePath, StringComparer.Ordinal)
            .ThenBy(f => f.Symbol.StartLine)
            .ToList();

        // ExcludedFileCount is read after the loop so it reflects every IsExcluded call made
        // inside it.
        return new DeadCodeReport
        {
            Findings = ordered,
            ExcludedFileCount = filter.ExcludedFileCount,
            AnalyzedCallableCount = analyzedCallables
        };
    }

    /// <summary>Constructors are excluded by the analysis: <c>new Foo()</c> is not recorded as a call to the constructor by name.</summary>
    private static bool IsConstructorName(string name) =>
        name == "constructor" || name == "__construct" || name == "__init__" || name == "<init>";

    /// <summary>Whether a symbol is a likely entry point (called externally, not from repo code).</summary>
    private bool IsEntryPoint(CodeSymbol s, DeadCodeOptions opts)
    {
        if (opts.EntryPointNames.Contains(s.Name)) return true;
        if (_frameworks.IsEntryPoint(s)) return true;
        if (TestFiles.IsTestCallable(s.Name, s.FilePath)) return true;

        var sig = s.Signature;
        foreach (var marker in opts.EntryPointSignatureMarkers)
            if (sig.Contains(marker, StringComparison.OrdinalIgnoreCase)) return true;

        // "App.Parsing.ParserTests" gives "ParserTests", which ends with "Tests". The suffix match
        // ignores case.
        var container = SimpleName(s.ContainerFullName);
        if (container is not null && opts.TestTypeSuffixes.Any(suffix =>
            container.EndsWith(suffix, StringComparison.OrdinalIgnoreCase)))
            return true;

        // A null delegate yields null, which is not true, so the check counts as false.
        return opts.IsFrameworkEntryPoint?.Invoke(s) == true;
    }

    /// <summary>
    /// Grades a symbol with no resolved call as a dormant finding, or <c>null</c> if it should not be
    /// reported (a public symbol when public API is not included).
    ///
    /// <para>
    /// <b>Evidence grading:</b> a finding can rest on two different things — "nothing calls this
    /// name anywhere" (decisive) or "something calls this name, but none resolves here" (weak
    /// provenance: the index is approximate). The latter can never rise to <see cref="DeadCodeConfidence.High"/>;
    /// capping it at <see cref="DeadCodeConfidence.Medium"/> keeps a report from presenting a guess
    /// as a verdict.
    /// </para>
    /// </summary>
    private static (DeadCodeConfidence? confidence, string reason) Grade(
        CodeSymbol s, DeadCodeOptions opts, DeadCodeEvidence evidence)
    {
        var sig = s.Signature;
        // These substring checks can set more than one flag. For example, "public override void
        // Run()" sets both isPublic and isVirtualOrOverride, and the switch order below decides.
        var isPublic = HasAny(sig, "public ", "export ", "export default", "pub ", "pub(");
        var isPrivate = HasAny(sig, "private ", "internal ", "fileprivate ", "static private");
        var isVirtualOrOverride = HasAny(sig, "override", "virtual", "abstract");

        var basis = evidence == DeadCodeEvidence.CallsResolveElsewhere
            ? "the name is called, but every call site resolves to a different definition"
            : "name is never called anywhere in the repository";

        // Arms are tried in order: virtual/override beats public, and public beats private. A
        // virtual symbol is still reported at Low when IncludePublicApi is false.
        var graded = (isVirtualOrOverride, isPublic, isPrivate) switch
        {
            // Virtual/override methods are often invoked through a base/interface reference — the
            // single most common source of false positives, so they top out at Low.
            (true, _, _) => ((DeadCodeConfidence?)DeadCodeConfidence.Low,
                basis + ", but it is virtual/override — may be invoked via a base or interface reference; verify."),

            // Public surface is the intended API but may have external consumers; keep it, but say so.
            (_, true, _) when opts.IncludePublicApi => (DeadCodeConfidence.Low,
                basis + ", but it is public/exported — could be an external API entry point; verify before removing."),
            (_, true, _) => ((DeadCodeConfidence?)null, string.Empty),

            // Private/local scope with no resolved caller — confident dead code.
            (_, _, true) => (DeadCodeConfidence.High,
                basis + "; private/local scope, so unlikely to be reached externally."),

            _ => (DeadCodeConfidence.Medium, basis + "; visibility unknown — likely unused.")
        };

        var (confidence, reason) = graded;
        // Only High is lowered under weak evidence. Medium and Low results keep their grade.
        if (evidence == DeadCodeEvidence.CallsResolveElsewhere && confidence == DeadCodeConfidence.High)
            return (DeadCodeConfidence.Medium,
                reason + " Call resolution is approximate — capped at medium.");

        return (confidence, reason);
    }

    private static bool HasAny(string haystack, params string[] needles)
    {
        foreach (var needle in needles)
            if (haystack.Contains(needle, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    private static string? SimpleName(string? fullName)
    {
        if (string.IsNullOrEmpty(fullName)) return null;
        // Splits on '.' only, unlike OverrideIndex.SimpleName, which also splits on '\\', '/' and
        // ':'.
        var dot = fullName.LastIndexOf('.');
        return dot < 0 ? fullName : fullName[(dot + 1)..];
    }
}
