/*
 * Drives the workspace service end to end against a small ASP.NET Core shop with a controller, a
 * service, a repository, an entity, a DbContext and an orphan class. Open builds a fresh service
 * provider, writes the Shop files to a temp folder unless a root is given, and awaits indexing
 * before any query. Each test disposes the providers it opens. The tests cover roles in the class
 * graph and flow, callers and dead code, the data model, file dependencies, advice dismissal
 * across a reopen, search and reindexing, and persistence of projects and settings.
 */
using Microsoft.Extensions.DependencyInjection;
using NorlaRix.Core.Abstractions;
using NorlaRix.Core.Advice;
using NorlaRix.Core.Models;
using NorlaRix.Core.Navigation;
using NorlaRix.Core.Projects;
using NorlaRix.Core.Settings;
using NorlaRix.Core.Relationships;

namespace NorlaRix.Tests;

/// <summary>
/// Tests in one named xUnit collection run one after another, which matters because they share the
/// per-user data folder set once for the test module.
/// </summary>
[Collection("Project registry")]
public class WorkspaceTests
{
    /// <summary>
    /// OrderService.Unused and Orphan.Nobody are never called, which gives the dead-code checks
    /// something to find. Orphan.cs is rewritten in the reindex test.
    /// </summary>
    private static readonly Dictionary<string, string> Shop = new()
    {
        ["Shop.csproj"] = "<Project Sdk=\"Microsoft.NET.Sdk.Web\"><PropertyGroup><TargetFramework>net8.0</TargetFramework></PropertyGroup></Project>\n",
        ["Program.cs"] = "var builder = WebApplication.CreateBuilder(args);\nvar app = builder.Build();\napp.MapControllers();\napp.Run();\n",
        ["Controllers/OrdersController.cs"] = """
            using Microsoft.AspNetCore.Mvc;
            namespace Shop.Controllers;
            [ApiController]
            [Route("api/orders")]
            public class OrdersController : ControllerBase
            {
                private readonly Shop.Services.OrderService _orders;
                public OrdersController(Shop.Services.OrderService orders) { _orders = orders; }
                [HttpGet]
                public IActionResult List() => Ok(_orders.All());
            }
            """,
        ["Services/OrderService.cs"] = """
            namespace Shop.Services;
            public class OrderService
            {
                private readonly Shop.Data.OrderRepository _repo;
                public OrderService(Shop.Data.OrderRepository repo) { _repo = repo; }
                public System.Collections.Generic.List<Shop.Data.Order> All() => _repo.Load();
                private int Unused() { return 42; }
            }
            """,
        ["Data/OrderRepository.cs"] = """
            namespace Shop.Data;
            public class OrderRepository
            {
                public System.Collections.Generic.List<Order> Load() => new() { new Order { Id = 1, Total = 2m } };
            }
            """,
        ["Data/Order.cs"] = """
            namespace Shop.Data;
            public class Order
            {
                public int Id { get; set; }
                public decimal Total { get; set; }
            }
            """,
        ["Data/ShopContext.cs"] = "using Microsoft.EntityFrameworkCore;\nnamespace Shop.Data;\npublic class ShopContext : DbContext\n{\n    public DbSet<Order> Orders { get; set; }\n}\n",
        ["Data/Orphan.cs"] = "namespace Shop.Data;\npublic class Orphan\n{\n    public void Nobody() { }\n}\n",
    };

    /// <summary>
    /// root is null for the standard shop. Passing an existing root reopens the same folder, which
    /// the dismissal test uses to read saved state back.
    /// </summary>
    private static async Task<(ServiceProvider Services, IWorkspaceService Workspace, string Root)> Open(string? root = null)
    {
        var services = TestHost.Services();
        var workspace = services.GetRequiredService<IWorkspaceService>();
        root ??= TestHost.Repo(Shop);
        // The queries that follow need a finished index, so the open is awaited before returning.
        await workspace.OpenAndIndexAsync(root);
        return (services, workspace, root);
    }

    [Fact]
    public async Task TheGraphAndTheFlowLinkTheLayersWithTheirRoles()
    {
        var (services, ws, _) = await Open();
        using var _s = services;
        // In the Classes scope, node ids are full class names; Single fails if an id is missing or
        // repeated.
        var graph = ws.GetProjectGraph(ProjectGraphScope.Classes);
        SymbolRole RoleOf(string id) => graph.Nodes.Single(n => n.Id == id).Role;
        Assert.Equal(SymbolRole.Controller, RoleOf("Shop.Controllers.OrdersController"));
        Assert.Equal(SymbolRole.Service, RoleOf("Shop.Services.OrderService"));
        Assert.Equal(SymbolRole.Repository, RoleOf("Shop.Data.OrderRepository"));
        Assert.Equal(SymbolRole.Entity, RoleOf("Shop.Data.Order"));
        // Calls edges follow the constructor-injected fields: the controller reaches OrderService
        // through _orders, and the service reaches the repository through _repo.
        Assert.Contains(graph.Edges, e => e.SourceId == "Shop.Controllers.OrdersController" && e.TargetId == "Shop.Services.OrderService" && e.Kind == RelationKind.Calls);
        Assert.Contains(graph.Edges, e => e.SourceId == "Shop.Services.OrderService" && e.TargetId == "Shop.Data.OrderRepository" && e.Kind == RelationKind.Calls);
        // No Kind is required for the repository-to-Order edge.
        Assert.Contains(graph.Edges, e => e.SourceId == "Shop.Data.OrderRepository" && e.TargetId == "Shop.Data.Order");

        // The flow combines the class graph with the container set and the detected stack, then is
        // narrowed to a view over the four layer roles.
        var flow = ProjectFlow.From(graph, ws.GetContainers().Set, ws.GetStack()).AppView(new HashSet<SymbolRole> { SymbolRole.Controller, SymbolRole.Service, SymbolRole.Repository, SymbolRole.Entity });
        string[] chain = ["Shop.Controllers.OrdersController", "Shop.Services.OrderService", "Shop.Data.OrderRepository", "Shop.Data.Order"];
        // Zipping chain with chain.Skip(1) yields the three consecutive pairs: controller to
        // service, service to repository, and repository to Order.
        foreach (var (from, to) in chain.Zip(chain.Skip(1)))
            Assert.Contains(flow.Edges, e => e.SourceId == from && e.TargetId == to);

        // Two files whose paths differ only by letter case, as a case-sensitive file system allows.
        var (twins, twinSpace, _) = await Open(TestHost.Repo(new()
        {
            ["Data/Util.cs"] = "namespace A;\npublic class Util\n{\n    public void Unused() { }\n}\n",
            ["Data/util.cs"] = "namespace B;\npublic class Util { }\n",
        }));
        using var _t = twins;
        // The two files differ only by case and both declare a class named Util. The file graph
        // must still hold a util.cs node under either case, and the uncalled Util.Unused in
        // namespace A must still raise the dead-code finding.
        Assert.Contains(twinSpace.GetProjectGraph(ProjectGraphScope.Files).Nodes, n => n.Kind == "File" && n.Name.Equals("util.cs", StringComparison.OrdinalIgnoreCase));
        Assert.Contains(twinSpace.GetAdvice().Findings, f => f.CheckId == "maint.dead-code");
    }

    [Fact]
    public async Task CallersDeadCodeDataModelAndFileDependencies()
    {
        var (services, ws, root) = await Open();
        using var _s = services;
        // FindDefinitions must return exactly one Load, the repository method, and
        // OrderService.All must be among its callers.
        var callers = ws.GetUsage(ws.FindDefinitions("Load").Single()).Callers;
        Assert.Contains(callers, c => c.SymbolFullName == "Shop.Services.OrderService.All");

        var dead = ws.FindDeadCode().Findings.Select(f => f.Symbol.FullName).ToList();
        Assert.Contains("Shop.Services.OrderService.Unused", dead);
        // List has no caller in the code, yet it must not be reported as dead, since it is an
        // HttpGet action on an ApiController.
        Assert.DoesNotContain("Shop.Controllers.OrdersController.List", dead);

        // Order() sorts the property names, so their declaration order does not affect the
        // comparison.
        var order = Assert.Single(ws.BuildDataModel().Entities, e => e.Name == "Order");
        Assert.Equal(["Id", "Total"], order.Properties.Select(p => p.Name).Order());

        // The file-level graph for OrderService.cs must link it to OrderRepository.cs with a Calls
        // edge, from the _repo.Load() call.
        var files = ws.GetFileRelationships(Path.Combine(root, "Services/OrderService.cs"));
        Assert.Contains(files.Edges, e => e.SourceId.EndsWith("OrderService.cs") && e.TargetId.EndsWith("OrderRepository.cs") && e.Kind == RelationKind.Calls);
    }

    [Fact]
    public async Task ADismissedCheckStaysDismissedAfterReload()
    {
        var (services, ws, root) = await Open();
        // The first provider is disposed before the reopen, so the dismissal has to reach the
        // per-user store rather than stay in memory.
        using (services)
        {
            Assert.Contains(ws.GetAdvice().Findings, f => f.CheckId == "maint.dead-code");
            // A dismissal here names only a check id.
            ws.DismissAdvice(new AdviceDismissal("maint.dead-code"));
        }

        var (again, reopened, _) = await Open(root);
        using var _a = again;
        var advice = reopened.GetAdvice();
        Assert.DoesNotContain(advice.Findings, f => f.CheckId == "maint.dead-code");
        // A dismissed finding leaves Findings but is listed in Dismissed, which is what allows it
        // to be restored.
        Assert.Contains(advice.Dismissed, d => d.CheckId == "maint.dead-code");

        // Restoring with an equal dismissal brings the finding back on the next GetAdvice.
        reopened.RestoreAdvice(new AdviceDismissal("maint.dead-code"));
        Assert.Contains(reopened.GetAdvice().Findings, f => f.CheckId == "maint.dead-code");
    }

    [Fact]
    public async Task SearchDefinitionReferencesOverviewAndReindex()
    {
        var (services, ws, root) = await Open();
        using var _s = services;
        // Search matches a partial name: OrderRepo finds OrderRepository.
        Assert.Contains(ws.SearchSymbols("OrderRepo"), s => s.FullName == "Shop.Data.OrderRepository");
        // The query points at Load on the sixth line of OrderService.cs, the _repo.Load() call
        // inside All, and resolution must give exactly one target, in OrderRepository.cs.
        var target = Assert.Single(ws.ResolveDefinition(new DefinitionQuery("Load", Path.Combine(root, "Services/OrderService.cs"), 6)).Targets);
        Assert.EndsWith("OrderRepository.cs", target.FilePath);
        Assert.Contains(ws.FindReferences("Load"), r => r.FilePath.EndsWith("OrderService.cs"));

        var overview = ws.GetProjectOverview();
        Assert.Equal(7, overview.Files);
        Assert.Contains(overview.Languages, l => l.Language == "C#");

        // Rewriting Orphan.cs renames Nobody to Renamed, so the reindex should see exactly one
        // changed file.
        File.WriteAllText(Path.Combine(root, "Data/Orphan.cs"), "namespace Shop.Data;\npublic class Orphan\n{\n    public void Renamed() { }\n}\n");
        await ws.ReindexAsync();
        // LastDelta describes the most recent reindex; only Orphan.cs may appear among the
        // modified files, compared by file name.
        Assert.Equal(["Orphan.cs"], ws.LastDelta!.FilesModified.Select(Path.GetFileName));
        // The old definition is gone and the new one is present, so the reindex replaced the
        // file's symbols rather than adding to them.
        Assert.Empty(ws.FindDefinitions("Nobody"));
        Assert.Single(ws.FindDefinitions("Renamed"));
    }

    [Fact]
    public void ProjectsAndSettingsAreLoadedBackAndTheFreePlanHoldsOneProject()
    {
        var first = TestHost.Repo(Shop);
        using (var services = TestHost.Services())
        {
            var projects = services.GetRequiredService<IProjectManager>();
            // The registry persists in the data folder shared by the test run, so it may not start
            // empty. ToList copies the list before anything is removed from it.
            foreach (var p in projects.Projects.ToList()) projects.Remove(p.Id);
            projects.Add(first, "Shop");
            // With one project already registered, a second Add must throw
            // ProjectLimitReachedException.
            Assert.Throws<ProjectLimitReachedException>(() => projects.Add(TestHost.Repo(Shop)));

            var settings = services.GetRequiredService<ISettingsStore>();
            // Save takes a whole settings value, copied from Load with only Theme changed.
            settings.Save(settings.Load() with { Theme = AppTheme.Light });
        }

        // A new provider reads both values back from disk, which proves they were persisted and
        // not held by the first provider.
        using var reloaded = TestHost.Services();
        Assert.Contains(reloaded.GetRequiredService<IProjectManager>().Projects, p => p.Name == "Shop" && p.Path == first);
        Assert.Equal(AppTheme.Light, reloaded.GetRequiredService<ISettingsStore>().Load().Theme);
    }
}
