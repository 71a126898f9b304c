using NorlaRix.Core.Abstractions;
using NorlaRix.Core.Indexing.Roslyn;
using NorlaRix.Core.Indexing.TreeSitter;

namespace NorlaRix.Core.Indexing;

/// <summary>
/// A language "pack": one reviewable list of the language indexers that load together.
/// <para>
/// Add or remove a language by adding or removing one entry here.
/// </para>
/// <para>
/// Indexers are factories rather than instances, so a pack's indexers are only constructed when they are needed.
/// </para>
/// </summary>
public sealed record LanguagePack
{
    /// <summary>
    /// Display label for the pack, which may name more than one language, as "JavaScript /
    /// TypeScript" does.
    /// </summary>
    public required string Language { get; init; }

    /// <summary>Indexers for executable source code.</summary>
    public required IReadOnlyList<Func<ILanguageIndexer>> CodeIndexers { get; init; }

    /// <summary>
    /// Indexers for markup/template dialects that accompany the language. Empty for code-only packs.
    /// </summary>
    public IReadOnlyList<Func<ILanguageIndexer>> MarkupIndexers { get; init; } = [];

    /// <summary>
    /// Code indexers come before markup indexers, and each list keeps its own order.
    /// </summary>
    public IEnumerable<Func<ILanguageIndexer>> Indexers => CodeIndexers.Concat(MarkupIndexers);

    // helpers

    private static LanguagePack TreeSitterOnly(string language, TreeSitterLanguageProfile profile) =>
        new()
        {
            Language = language,
            CodeIndexers = [() => new TreeSitterIndexer(profile)],
        };

    // catalogue

    public static readonly LanguagePack CSharp = new()
    {
        Language = "C#",
        CodeIndexers = [() => new RoslynCSharpIndexer()],
        MarkupIndexers = [FrameworkIndexers.Xaml],
    };

    public static readonly LanguagePack Java = new()
    {
        Language = "Java",
        CodeIndexers = [() => new TreeSitterIndexer(TreeSitterProfiles.Java)],
        MarkupIndexers = [FrameworkIndexers.Fxml],
    };

    /// <summary>
    /// One label covers several dialects: JavaScript, TypeScript and TSX each get their own
    /// Tree-sitter profile, and FrameworkIndexers.VueScript sits among the code indexers rather
    /// than the markup ones.
    /// </summary>
    public static readonly LanguagePack JavaScript = new()
    {
        Language = "JavaScript / TypeScript",
        CodeIndexers =
        [
            () => new TreeSitterIndexer(TreeSitterProfiles.JavaScript),
            () => new TreeSitterIndexer(TreeSitterProfiles.TypeScript),
            () => new TreeSitterIndexer(TreeSitterProfiles.Tsx),
            FrameworkIndexers.VueScript,
        ],
        MarkupIndexers = [FrameworkIndexers.VueTemplate, FrameworkIndexers.AngularTemplate, FrameworkIndexers.ReactJsx],
    };

    /// <summary>
    /// TreeSitterOnly packs leave MarkupIndexers at its empty default.
    /// </summary>
    public static readonly LanguagePack Python = TreeSitterOnly("Python", TreeSitterProfiles.Python);

    public static readonly LanguagePack Php = new()
    {
        Language = "PHP",
        CodeIndexers = [() => new TreeSitterIndexer(TreeSitterProfiles.Php)],
        MarkupIndexers = [FrameworkIndexers.Blade, FrameworkIndexers.Twig, FrameworkIndexers.MagentoDi],
    };

    /// <summary>
    /// Each call of one of these factories constructs a new TreeSitterIndexer around the same
    /// profile object.
    /// </summary>
    public static readonly LanguagePack Cpp = TreeSitterOnly("C++", TreeSitterProfiles.Cpp);
    public static readonly LanguagePack Rust = TreeSitterOnly("Rust", TreeSitterProfiles.Rust);
    public static readonly LanguagePack Go = TreeSitterOnly("Go", TreeSitterProfiles.Go);
    public static readonly LanguagePack Ruby = TreeSitterOnly("Ruby", TreeSitterProfiles.Ruby);
    public static readonly LanguagePack Scala = TreeSitterOnly("Scala", TreeSitterProfiles.Scala);

    public static readonly LanguagePack Kotlin = new()
    {
        Language = "Kotlin",
        CodeIndexers = [() => new TreeSitterIndexer(TreeSitterProfiles.Kotlin)],
        MarkupIndexers = [FrameworkIndexers.AndroidLayout],
    };

    /// <summary>
    /// All reads these fields during static initialisation, which runs in textual order, so a pack
    /// declared after All would appear in it as null.
    /// </summary>
    public static readonly LanguagePack Dart = TreeSitterOnly("Dart", TreeSitterProfiles.Dart);

    /// <summary>
    /// Every known pack, in priority order.
    /// </summary>
    public static IReadOnlyList<LanguagePack> All { get; } =
    [
        CSharp, Java, JavaScript, Python, Php, Cpp, Rust, Go, Ruby, Scala, Kotlin, Dart,
    ];
}
