/*
 * Checks how a stack overlay assigns roles to symbols and how the framework entry-point detector
 * recognises entry points. Symbol builds a one-line method symbol, so each assertion varies only
 * the name, path, language and annotations.
 */
using NorlaRix.Core.Frameworks;
using NorlaRix.Core.Models;
using NorlaRix.Core.Stacks;

namespace NorlaRix.Tests;

public class RoleRuleTests
{
    private static CodeSymbol Symbol(string name, string file, string language = "C#", string[]? annotations = null) => new()
    {
        Name = name, FullName = name, Kind = SymbolKind.Method, FilePath = file, StartLine = 1, EndLine = 1,
        Language = language, Annotations = annotations ?? [],
    };

    [Fact]
    public void ANameRoleWaitsForTheFallbackAndDeclaredFactsComeFirst()
    {
        // The overlay comes from an otherwise empty stack report whose only fact is one Express
        // middleware named RateLimitRepository in app.js.
        var overlay = StackSymbolOverlay.From(StackReport.Empty with
        {
            Middleware = [new MiddlewareInfo("RateLimitRepository", "app", "Express", "app.js")],
        });
        var repo = Symbol("OrderRepository", "/r/Data/Store.cs");
        // OrderRepository in Store.cs is Plain without the fallback and Repository with it, so a
        // name-based role appears only when fileNameFallback is true.
        Assert.Equal(SymbolRole.Plain, overlay.RoleOf(repo, fileNameFallback: false));
        Assert.Equal(SymbolRole.Repository, overlay.RoleOf(repo, fileNameFallback: true));
        // The symbol name Run suggests no role, so the expected Service comes from the Python file
        // name billing_service.py.
        Assert.Equal(SymbolRole.Service, overlay.RoleOf(Symbol("Run", "/r/billing_service.py", "Python"), fileNameFallback: true));
        // A registered middleware is declared by the stack, whatever its name says.
        Assert.Equal(SymbolRole.Middleware, overlay.RoleOf(Symbol("RateLimitRepository", "/r/app.js"), fileNameFallback: true, out var why));
        // The out parameter reports why the role was chosen, and its exact text is asserted.
        Assert.Equal("stack: registered middleware", why);
    }

    [Fact]
    public void FrameworkEntryPointsAreExemptWhateverTheStack()
    {
        var detector = new FrameworkEntryPointDetector();
        // The cases are a route annotation, a Python dunder method, an Angular lifecycle hook and
        // a function in src/main.ts; a plain helper in util.ts is the negative case.
        Assert.True(detector.IsEntryPoint(Symbol("show", "/r/api.py", "Python", ["route"])));
        Assert.True(detector.IsEntryPoint(Symbol("__str__", "/r/model.py", "Python")));
        Assert.True(detector.IsEntryPoint(Symbol("ngOnInit", "/r/app.component.ts", "TypeScript")));
        Assert.True(detector.IsEntryPoint(Symbol("boot", "/r/src/main.ts", "TypeScript")));
        Assert.False(detector.IsEntryPoint(Symbol("helper", "/r/src/util.ts", "TypeScript")));
    }
}
