/*
 * Round-trips the demo semantic catalogue through a JSON store in a fresh temp folder, checking
 * the loaded app, features and guidance, the Changed event, a second seed that writes nothing, and
 * deletion.
 */
using NorlaRix.Core.Demo;
using NorlaRix.Core.Semantic;

namespace NorlaRix.Tests;

public class SemanticStoreTests
{
    [Fact]
    public void ASavedCatalogueLoadsBackAndChangedFires()
    {
        var store = new JsonSemanticStore();
        var repo = Directory.CreateTempSubdirectory("norlarix-sem-").FullName;
        var changed = new List<string>();
        // Changed reports the repository path of each write, so the list proves a single event for
        // the first seed.
        store.Changed += changed.Add;

        Assert.True(DemoSemanticSeed.Apply(store, repo));

        var loaded = store.Load(repo);
        Assert.Equal("Online shop with cart and checkout", loaded.App?.Name);
        Assert.Equal(4, loaded.Features?.Definitions.Count);
        Assert.NotEmpty(loaded.Guidance!.Notes);
        Assert.Equal([repo], changed);
        // Seeded once: a second pass finds every section current and writes nothing.
        Assert.False(DemoSemanticSeed.Apply(store, repo));

        store.Delete(repo);
        // After Delete, Load still returns a catalogue object, only with no App.
        Assert.Null(store.Load(repo).App);
    }
}
