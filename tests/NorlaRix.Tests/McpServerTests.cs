/*
 * Drives the built server end to end: each test writes a full batch of newline-delimited JSON-RPC
 * messages, or a hook payload, to a child dotnet process's stdin, closes it, and reads back
 * everything written to stdout. Projects are registered beforehand through an in-process
 * IProjectManager, so the child process has to find them in the per-user data folder that TestHost
 * points at a temporary directory. The xUnit collection keeps these tests from running in parallel
 * with others that share that registry.
 */
using System.Diagnostics;
using System.Text.Json.Nodes;
using Microsoft.Extensions.DependencyInjection;
using NorlaRix.Core.Abstractions;

namespace NorlaRix.Tests;

/// <summary>The built <c>dallazo-mcp</c>, started as a process, over its stdin and stdout.</summary>
[Collection("Project registry")]
public class McpServerTests
{
    private static readonly string Program = Path.Combine(AppContext.BaseDirectory, "dallazo-mcp.dll");

    private static (string Stdout, int Exit) Start(string stdin, params string[] args)
    {
        var info = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        // The dll path goes first, then the server's own arguments; ArgumentList passes each one
        // as a separate argument, so paths with spaces need no quoting.
        foreach (var a in (string[])[Program, .. args]) info.ArgumentList.Add(a);
        using var p = Process.Start(info)!;
        p.StandardInput.Write(stdin);
        // Closing stdin ends the session: the server reaches end of input after the last line, and
        // ReadToEnd completes once it closes stdout.
        p.StandardInput.Close();
        var output = p.StandardOutput.ReadToEnd();
        // Waiting after the read makes ExitCode available.
        p.WaitForExit();
        return (output, p.ExitCode);
    }

    /// <summary>
    /// The anonymous arguments object is serialised and parsed back so it becomes a JsonNode that
    /// can nest in the request; for example Call(4, "list_projects", new { }) yields
    /// {"jsonrpc":"2.0","id":4,"method":"tools/call","params":{"name":"list_projects","arguments":{}}}
    /// and a newline, one message per line.
    /// </summary>
    private static string Call(int id, string tool, object arguments) =>
        new JsonObject { ["jsonrpc"] = "2.0", ["id"] = id, ["method"] = "tools/call",
            ["params"] = new JsonObject { ["name"] = tool, ["arguments"] = JsonNode.Parse(System.Text.Json.JsonSerializer.Serialize(arguments)) } }.ToJsonString() + "\n";

    /// <summary>A small C# repository, registered as the one project the Free plan allows.</summary>
    private static string RegisteredRepo()
    {
        var root = TestHost.Repo(new()
        {
            ["Services/OrderService.cs"] = "namespace Shop;\npublic class OrderService\n{\n    public int All() => new OrderRepository().Load();\n}\n",
            ["Data/OrderRepository.cs"] = "namespace Shop;\npublic class OrderRepository\n{\n    public int Load() => 1;\n}\n",
        });
        return Registered(root, "Shop");
    }

    private static string Registered(string root, string name)
    {
        using var services = TestHost.Services();
        var projects = services.GetRequiredService<IProjectManager>();
        // Every existing project is removed first, iterating over a copy because Remove changes
        // the list, so the single Add below stays within the one-project plan; the registration
        // must outlive this disposed provider for the server process to see it.
        foreach (var p in projects.Projects.ToList()) projects.Remove(p.Id);
        projects.Add(root, name);
        return root;
    }

    [Fact]
    public void EachToolClassAnswersOverTheProtocol()
    {
        var root = RegisteredRepo();
        var stranger = TestHost.Repo(new() { ["a.cs"] = "class A { }" });
        // The leading "[1]" line is not a request object; because every reply is keyed by an
        // integer id below, the test expects no reply line for it.
        var input = "[1]\n" + """{"jsonrpc":"2.0","id":1,"method":"initialize","params":{}}""" + "\n"
            + """{"jsonrpc":"2.0","method":"notifications/initialized"}""" + "\n"
            + """{"jsonrpc":"2.0","id":2,"method":"tools/list"}""" + "\n"
            + Call(3, "index_repository", new { path = root })
            + Call(4, "list_projects", new { })
            + Call(5, "get_overview", new { path = root })
            + Call(6, "search_symbols", new { path = root, query = "Order" })
            + Call(7, "find_callers", new { path = root, symbol = "Load" })
            + Call(8, "get_relationships", new { path = root, symbol = "OrderService" })
            + Call(9, "git_log", new { path = root })
            + Call(10, "detect_stack", new { path = root })
            + Call(11, "no_such_tool", new { })
            + Call(12, "search_symbols", new { path = stranger, query = "A" })
            + Call(13, "get_source", new { path = root, symbol = "NoSuchThing" })
            + Call(14, "get_file_tree", new { path = root, depth = 1 });
        var (stdout, exit) = Start(input);
        Assert.Equal(0, exit);

        // Each non-empty stdout line is one reply, keyed by its id; a duplicate id or a reply
        // without one makes this throw.
        var replies = stdout.Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(l => JsonNode.Parse(l)!).ToDictionary(r => (int)r["id"]!);
        Assert.Equal(14, replies.Count);   // the notification got none
        Assert.Equal("norlarix", (string?)replies[1]["result"]!["serverInfo"]!["name"]);
        Assert.Equal(28, replies[2]["result"]!["tools"]!.AsArray().Count);

        string Text(int id) => (string)replies[id]["result"]!["content"]![0]!["text"]!;
        bool IsError(int id) => replies[id]["result"]!["isError"]?.GetValue<bool>() == true;
        // Ids 3 to 10 are the eight calls on the registered repository, each expected to succeed;
        // on failure the reply text is shown.
        foreach (var id in Enumerable.Range(3, 8)) Assert.False(IsError(id), Text(id));
        Assert.Contains("Shop", Text(4));
        Assert.Contains("Shop.OrderService", Text(6));
        Assert.Contains("Shop.OrderService.All", Text(7));
        Assert.Contains("OrderRepository", Text(8));
        Assert.True(IsError(11));
        Assert.True(IsError(12));
        Assert.Contains("not registered", Text(12));
        Assert.True(IsError(13), Text(13));   // a not-found reply with no list of what is available
        Assert.Contains("\"truncated\":true", Text(14));   // the two folders' files lie below the depth
    }

    [Fact]
    public void TheGuardAdvisesOnlyForADeclaredSymbol()
    {
        var root = RegisteredRepo();
        using (var services = TestHost.Services())
        {
            var factory = services.GetRequiredService<ISymbolStoreFactory>();
            using var store = factory.Open(factory.ResolveStorePath(root));
            // Indexing happens in-process, and this block disposes the store and services before
            // any guard process starts.
            services.GetRequiredService<ICodeIndexService>().IndexRepository(root, store);
        }
        var state = Directory.CreateTempSubdirectory("norlarix-guard-").FullName;
        // Runs the guard with a Grep hook payload on stdin and returns its stdout; an empty result
        // means no advice.
        string Grep(string pattern) => Start(
            new JsonObject { ["tool_name"] = "Grep", ["tool_input"] = new JsonObject { ["pattern"] = pattern } }.ToJsonString(),
            "guard", "--repo", root, "--state", state).Stdout;

        Assert.Contains("OrderRepository", Grep("OrderRepository"));
        // A pattern naming no declared symbol, and one of only spaces, both produce no output.
        Assert.Equal(string.Empty, Grep("no symbol is called this"));
        Assert.Equal(string.Empty, Grep("   "));
    }

    [Fact]
    public void TheDemoShopsApiFilesAreLinkedAndItsPrismaClientUsesTheDatabase()
    {
        // Climbs from the test output folder until a parent holds NorlaRix.Desktop, whose demo
        // shop gets registered; at the filesystem root Parent is null and the loop throws.
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(dir.FullName, "NorlaRix.Desktop"))) dir = dir.Parent!;
        var root = Registered(Path.Combine(dir.FullName, "NorlaRix.Desktop", "demo", "dallazo-demo-shop"), "Demo shop");
        var (stdout, _) = Start(Call(1, "find_boundary_users", new { path = root, boundary = "database" })
            + Call(2, "get_file_relationships", new { path = root, file = "apps/api/src/server.js" }));

        // texts[0] and texts[1] assume the replies come back in request order.
        var texts = stdout.Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Select(l => (string)JsonNode.Parse(l)!["result"]!["content"]![0]!["text"]!).ToList();
        Assert.Contains("apps/api/src/db.js", texts[0]);
        foreach (var route in (string[])["products", "cart", "orders", "auth"])
            Assert.Contains($"src/routes/{route}.js", texts[1]);   // named from the indexed files' common folder
    }
}
