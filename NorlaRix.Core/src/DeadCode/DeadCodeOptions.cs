using NorlaRix.Core.Models;

namespace NorlaRix.Core.DeadCode;

/// <summary>
/// Tuning and policy for dead-code analysis.
///
/// <para>
/// The report must be honest about what it can't see: a public symbol may be an
/// external API surface, a virtual/override one may be reached dynamically, and "nothing calls it"
/// only means something when you can also rule out the entry points. These options are that policy.
/// </para>
/// </summary>
public sealed record DeadCodeOptions
{
    /// <summary>
    /// Symbol names treated as entry points (never reported). Matched exactly.
    /// </summary>
    public IReadOnlyCollection<string> EntryPointNames { get; init; } = new[] { "Main", "main" };

    /// <summary>
    /// Suffixes of a containing type's simple name that mark a test type — any member of one is treated as a test entry point.
    /// </summary>
    public IReadOnlyCollection<string> TestTypeSuffixes { get; init; } =
        new[] { "Test", "Tests", "Spec", "Specs", "Fixture" };

    /// <summary>
    /// Substrings in a signature that mean the symbol is wired in by a framework/attribute rather than a direct call
    /// (e.g. <c>[Fact]</c>, <c>[HttpGet]</c>, <c>@Test</c>). Symbols carrying these are excluded.
    /// </summary>
    public IReadOnlyCollection<string> EntryPointSignatureMarkers { get; init; } = new[]
    {
        "[Test]", "[Fact]", "[Theory]", "[TestMethod]", "[Benchmark]",
        "[SetUp]", "[TearDown]", "@Test", "@Before", "@After", "@Override"
    };

    /// <summary>
    /// Optional source-aware oracle for framework entry points: route registrars, React Router
    /// declarations, Next/Nuxt files, FastAPI/Django/Flask decorators, Actix/Axum main. The
    /// signature markers cover attribute cases; this predicate sees the surrounding code too. See
    /// <see cref="NorlaRix.Core.Abstractions.IFrameworkEntryPointDetector"/>.
    /// </summary>
    public Func<NorlaRix.Core.Models.CodeSymbol, bool>? IsFrameworkEntryPoint { get; init; }

    /// <summary>
    /// When true, public symbols with no resolved call are still reported but at
    /// <see cref="DeadCodeConfidence.Low"/> (they may be an external API). Default report shape.
    /// </summary>
    public bool IncludePublicApi { get; init; } = true;

    /// <summary>Defaults.</summary>
    public static readonly DeadCodeOptions Default = new();
}
