/*
 * Indexes small multi-language repositories written to temp folders and checks what the symbol
 * store and the AST facts hold. IndexRepo writes the files, builds the composed services, opens
 * the store at the path the factory resolves for that root, and indexes the root into it. Tests
 * then query the store for symbols, files and references, and ask the index service for call sites
 * and type facts.
 */
using NorlaRix.Core.Abstractions;
using Microsoft.Extensions.DependencyInjection;
using NorlaRix.Core.Models;

namespace NorlaRix.Tests;

public class TreeSitterIndexingTests
{
    /// <summary>
    /// The root is returned as well, because CollectAstFacts takes the repository path rather than
    /// the store.
    /// </summary>
    private static (ISymbolStore Store, ICodeIndexService Index, string Root) IndexRepo(Dictionary<string, string> files)
    {
        var root = TestHost.Repo(files);
        var services = TestHost.Services();
        var index = services.GetRequiredService<ICodeIndexService>();
        var factory = services.GetRequiredService<ISymbolStoreFactory>();
        // The factory derives the store location from the repository root, and that path is then
        // opened.
        var store = factory.Open(factory.ResolveStorePath(root));
        index.IndexRepository(root, store);
        return (store, index, root);
    }

    [Fact]
    public void PythonTypeScriptAndJavaFilesFillTheStore()
    {
        var (store, index, root) = IndexRepo(new()
        {
            ["app.py"] = "import os\n\nclass Greeter:\n    def hello(self):\n        return self.name(\"x\")\n\n    def name(self, s):\n        return s\n",
            ["svc.ts"] = "import { helper } from \"./lib\";\n\nexport class Svc {\n  run() { return this.help(\"a\"); }\n  help(s: string) { return helper(s); }\n}\n",
            ["Main.java"] = "package demo;\n\nimport java.util.List;\n\npublic class Main {\n    void start() { greet(\"x\"); }\n    void greet(String s) { }\n}\n",
        });

        var symbols = store.AllSymbols();
        Assert.Contains(symbols, s => s.Name == "Greeter" && s.Kind == SymbolKind.Class && s.Language == "Python");
        // A Python method's ContainerFullName is the bare class name, with no module prefix.
        Assert.Contains(symbols, s => s.Name == "hello" && s.Kind == SymbolKind.Method && s.ContainerFullName == "Greeter");
        Assert.Contains(symbols, s => s.Name == "Svc" && s.FilePath.EndsWith("svc.ts"));
        // Java full names include the package: demo, then class Main, then method greet.
        Assert.Contains(symbols, s => s.Name == "greet" && s.FullName == "demo.Main.greet");

        // A call inside a method is attributed to that method.
        Assert.Contains(store.FindReferences("name"), r => r.FromSymbolFullName == "Greeter.hello" && r.Line == 5);
        // The TypeScript call this.help is recorded under the calling method Svc.run, just as
        // self.name in app.py is recorded under Greeter.hello.
        Assert.Contains(store.FindReferences("help"), r => r.FromSymbolFullName == "Svc.run");
        Assert.Contains(store.FindReferences("greet"), r => r.FromSymbolFullName == "demo.Main.start");
        // An import is the file's own reference.
        Assert.Contains(store.FindReferences("helper"), r => r.FilePath.EndsWith("svc.ts"));

        // Call sites come from a separate AST pass over the root and keep literal string
        // arguments. Line numbers are 1-based: greet("x") inside start sits on the sixth line of
        // Main.java, after package, a blank line, the import, a blank line and the class header.
        var calls = index.CollectAstFacts(root).CallSites;
        Assert.Contains(calls, c => c.Method == "greet" && c.StringArgs.Contains("x") && c.Line == 6);
    }

    [Fact]
    public void AFileWithSyntaxErrorsDoesNotStopTheOthers()
    {
        // broken.py mixes invalid syntax with control bytes. The assertions need only that fine.py
        // is still indexed and broken.py is still listed.
        var (store, _, _) = IndexRepo(new()
        {
            ["broken.py"] = "def (:\n  class ]]] \n\x01\x02 def ok_after_errors():\n",
            ["fine.py"] = "def fine():\n    return 1\n",
        });

        Assert.Contains(store.AllSymbols(), s => s.Name == "fine" && s.Kind == SymbolKind.Function);
        // A file that does not parse cleanly still appears in the store's file list.
        Assert.Contains(store.GetFiles(), f => f.FilePath.EndsWith("broken.py"));
    }

    [Fact]
    public void DecoratorsAnnotationsAndFieldsAreCaptured()
    {
        var (store, index, root) = IndexRepo(new()
        {
            ["api.py"] = "@dataclass(frozen=True)\nclass Point:\n    x: int\n\n@app.route('/p')\ndef show():\n    return 1\n",
            ["User.java"] = "package demo;\n\n@Entity\npublic class User extends Base {\n    @Column(name = \"mail\")\n    private String email;\n}\n",
        });

        // The dotted decorator @app.route('/p') must yield an annotation named route.
        Assert.Contains("route", store.FindDefinitions("show").Single().Annotations);
        var user = store.FindDefinitions("User").Single();
        Assert.Contains("Entity", user.Annotations);
        // extends Base is recorded in BaseTypes, separately from the annotations.
        Assert.Contains("Base", user.BaseTypes);

        // Type facts carry more than stored symbols: decorators with their arguments, and fields
        // with their raw types.
        var types = index.CollectAstFacts(root).Types;
        var point = types.Single(t => t.Name == "Point");
        Assert.Contains(point.Decorators, d => d.Name == "dataclass");
        var email = types.Single(t => t.Name == "User").Fields.Single(f => f.Name == "email");
        Assert.Equal("String", email.RawType);
        // NamedStrings("name") reads the string values of the annotation's name argument, here
        // mail from @Column(name = "mail").
        Assert.Contains(email.Decorators, d => d.Name == "Column" && d.NamedStrings("name").Contains("mail"));
    }
}
