using NorlaRix.Core.Semantic;

namespace NorlaRix.Core.Demo;

/// <summary>
/// Gives the bundled application something true to read — who it is, what it does,
/// where to look first — without running a model against it.
///
/// A section is written when it is missing, or when this seed wrote it under an older
/// revision; a section any other provider wrote is left alone. The identity and the
/// feature definitions are stamped <c>IsUserEdited</c>; the guidance notes are not.
/// </summary>
public static class DemoSemanticSeed
{
    public const string ProviderId = "dallazo-demo";
    public const string Model = "Dallazo (bundled example)";

    /// <summary>
    /// A fixed date rather than <c>DateTimeOffset.UtcNow</c>, so two catalogues written
    /// from identical source are identical and an old copy does not read as changed content.
    /// </summary>
    public static readonly DateTimeOffset Authored = new(2026, 9, 10, 12, 0, 0, TimeSpan.Zero);

    private const int SeedRevision = 1;

    /// <summary>
    /// Writes where <paramref name="store"/> holds nothing usable for
    /// <paramref name="repositoryPath"/>. Returns whether anything was written.
    /// </summary>
    public static bool Apply(ISemanticStore store, string repositoryPath)
    {
        // Load is expected to return a catalogue whose sections may be null. A null section counts
        // as missing and is seeded.
        var current = store.Load(repositoryPath);

        // Each section is decided on its own. For example, a user-written App with a seeded
        // Features section at revision 0 keeps App and rewrites only Features.
        var identityWanted = Wanted(current.App is null, current.App?.ProviderId, current.App?.EngineVersion);
        var featuresWanted = Wanted(current.Features is null, current.Features?.ProviderId, current.Features?.EngineVersion);
        var guidanceWanted = Wanted(current.Guidance is null, current.Guidance?.ProviderId, current.Guidance?.EngineVersion);

        if (!identityWanted && !featuresWanted && !guidanceWanted)
            return false;

        // The with-expression keeps every other property of the loaded catalogue and overwrites
        // only the three sections and the root.
        store.Save(repositoryPath, current with
        {
            RepositoryRoot = repositoryPath,
            App = identityWanted ? Identity() : current.App,
            Features = featuresWanted ? Features() : current.Features,
            Guidance = guidanceWanted ? Guidance() : current.Guidance,
        });
        return true;
    }

    /// <summary>
    /// Any provider other than this seed, including a null ProviderId on a present section, leaves
    /// the section untouched however old it is.
    /// </summary>
    private static bool Wanted(bool isEmpty, string? providerId, int? engineVersion) =>
        isEmpty || (providerId == ProviderId && engineVersion != SeedRevision);

    private static AppIdentity Identity() => new()
    {
        Name = "Online shop with cart and checkout",
        Kind = "ecommerce",
        Confidence = IdentityConfidence.High,
        Evidence =
        [
            "eight API routes covering products, cart, orders and sign-in",
            "five data entities: Product, Cart, CartItem, Order, User",
            "five pages including /cart and /checkout",
        ],
        Model = Model,
        ProviderId = ProviderId,
        ComputedUtc = Authored,
        EngineVersion = SeedRevision,
        IsUserEdited = true,
    };

    private static AppFeatures Features() => new()
    {
        Definitions =
        [
            new FeatureDefinition("Browse the catalogue",
                ["route:/api/products", "route:/api/products/:id",
                 "page:/", "page:/product/:id", "entity:Product"]),
            new FeatureDefinition("Shopping cart",
                ["route:/api/cart", "route:/api/cart/items", "route:/api/cart/items/:itemId",
                 "page:/cart", "entity:Cart", "entity:CartItem"]),
            new FeatureDefinition("Checkout and orders",
                ["route:/api/orders", "page:/checkout", "page:/orders", "entity:Order"]),
            new FeatureDefinition("Sign in",
                ["route:/api/auth/login", "route:/api/auth/me", "entity:User"]),
        ],
        Model = Model,
        ProviderId = ProviderId,
        ComputedUtc = Authored,
        EngineVersion = SeedRevision,
        IsUserEdited = true,
    };

    private static AppGuidance Guidance() => new()
    {
        Notes =
        [
            new("security.secret-file-tracked",
                "This one is real and worth fixing first: apps/api/.env is in the repository's " +
                "history, so anyone who has ever cloned it has those values. Rotating them is " +
                "the only fix — deleting the file now leaves the old commits untouched."),
            new("tests.none",
                "There are no tests at all here, and the cart and checkout routes are where " +
                "that costs the most: they hold the money logic and they are reached from " +
                "several pages."),
            new("arch.isolated",
                "Both are expected. index.html is the page Vite injects into and " +
                "vite.config.ts configures the build — neither is imported by application " +
                "code, so nothing links them in the graph."),
            new("maint.dead-code",
                "Most of these are Pinia store members, which are called from templates rather " +
                "than by name, so they look unused to a static read. Check the confidence on " +
                "each in the Dead code view before deleting anything."),
        ],
        Order = ["security.secret-file-tracked", "tests.none", "maint.dead-code", "arch.isolated"],
        Model = Model,
        ProviderId = ProviderId,
        ComputedUtc = Authored,
        EngineVersion = SeedRevision,
    };
}
