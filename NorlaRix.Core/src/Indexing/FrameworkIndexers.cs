using NorlaRix.Core.Abstractions;
using NorlaRix.Core.Stacks.CSharp.Desktop.Indexer;
using NorlaRix.Core.Stacks.Java.Desktop.Indexer;
using NorlaRix.Core.Stacks.Node.Angular.Indexer;
using NorlaRix.Core.Stacks.Node.React.Indexer;
using NorlaRix.Core.Stacks.Node.Vue.Indexer;
using NorlaRix.Core.Stacks.Php.Laravel.Indexer;
using NorlaRix.Core.Stacks.Cms.Magento.Indexer;
using NorlaRix.Core.Stacks.Php.Symfony.Indexer;
using NorlaRix.Core.Stacks.Kotlin.Android.Indexer;

namespace NorlaRix.Core.Indexing;

/// <summary>Factories for the framework-specific indexers (XAML, FXML, Vue, Angular templates, React JSX,
/// Laravel Blade, Symfony Twig, Android layouts, Magento DI configuration).</summary>
public static class FrameworkIndexers
{
    /// <summary>.xaml — XAML markup references.</summary>
    public static Func<ILanguageIndexer> Xaml { get; } =
        static () => new XamlIndexer();

    /// <summary>.fxml — JavaFX FXML references.</summary>
    public static Func<ILanguageIndexer> Fxml { get; } =
        static () => new FxmlIndexer();

    /// <summary>.vue single-file components — the <c>&lt;script&gt;</c> block.</summary>
    public static Func<ILanguageIndexer> VueScript { get; } =
        static () => new VueScriptIndexer();

    /// <summary>.vue single-file components — the <c>&lt;template&gt;</c> block.</summary>
    public static Func<ILanguageIndexer> VueTemplate { get; } =
        static () => new VueTemplateIndexer();

    /// <summary>Angular component templates.</summary>
    public static Func<ILanguageIndexer> AngularTemplate { get; } =
        static () => new AngularTemplateIndexer();

    /// <summary>.jsx/.tsx — React component markup.</summary>
    public static Func<ILanguageIndexer> ReactJsx { get; } =
        static () => new ReactJsxIndexer();

    /// <summary>.blade.php — Laravel Blade templates.</summary>
    public static Func<ILanguageIndexer> Blade { get; } =
        static () => new BladeIndexer();

    /// <summary>.twig — Symfony Twig templates.</summary>
    public static Func<ILanguageIndexer> Twig { get; } =
        static () => new TwigIndexer();

    /// <summary>Android layout XML files.</summary>
    public static Func<ILanguageIndexer> AndroidLayout { get; } =
        static () => new AndroidLayoutIndexer();

    /// <summary>Magento/Adobe Commerce <c>di.xml</c> dependency-injection configuration.</summary>
    public static Func<ILanguageIndexer> MagentoDi { get; } =
        static () => new DiXmlIndexer();
}
