namespace NorlaRix.Core.Indexing.Shared;

/// <summary>
/// The vocabulary of synthetic source-of-truth references — the way a UI
/// invariant is recorded: a regular row in <c>symbol_references</c>, kind 'call',
/// keyed by a prefix a caller filters on by <c>StartsWith</c>.
///
/// They live in the shared core precisely because the producers span two languages:
/// the TS code-behind parsers (Vue/Blade) emit <see cref="CodeBehind"/>, the Razor
/// pass emits <see cref="View"/>. If those strings drifted apart the retrieval index
/// would silently stop connecting code-behind to its view.
///
/// Plain constants rather than a scheme: these are prefixes grafted onto a name,
/// never opened as links.
/// </summary>
public static class SyntheticRefs
{
    /// <summary>Root = view relative path (<c>~/…</c> for a Razor view).</summary>
    public const string View = "@view:";

    /// <summary>Root = a fully-qualified class name.</summary>
    public const string Fqcn = "@fqcn:";

    /// <summary>Root = code-behind script relative path (<c>file:L1-L2</c>).</summary>
    public const string CodeBehind = "@codebehind:";

    /// <summary>Root = module (or namespace) name; the symbol graph's whole-unit bucket.</summary>
    public const string Module = "@module:";
}
