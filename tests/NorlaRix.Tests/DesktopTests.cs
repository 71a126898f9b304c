/*
 * Drives the desktop app under Avalonia's headless platform, through the same service provider the
 * app builds for itself. Each test builds its own provider with App.BuildServiceProvider,
 * sometimes with one service swapped. It clears the shared project registry so the Free plan's
 * one-project limit starts empty, then opens folders made by TestHost.Repo. Nothing runs the
 * dispatcher on its own here, so the tests pump it with Dispatcher.UIThread.RunJobs, directly or
 * through Settle, Dialog, OpenAlone and local wait loops. Settings, dismissals, projects and the
 * demo folder are stored outside the provider: a second provider sees them, which the restart
 * checks rely on, and the Collection attribute keeps these tests from running alongside others in
 * the same collection.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Microsoft.Extensions.DependencyInjection;
using NorlaRix.Core.Models;
using PipeTerminal;
using NorlaRix.Core.Settings;
using NorlaRix.Desktop;
using NorlaRix.Desktop.Localization;
using NorlaRix.Desktop.ViewModels;
using NorlaRix.Desktop.Views;
using NorlaRix.Desktop.Views.Pages;
using NorlaRix.Desktop.Views.Dialogs;
using NorlaRix.Desktop.ViewModels.Pages;
using NorlaRix.Desktop.Services;
using NorlaRix.Core.Demo;
using Avalonia.Interactivity;

[assembly: AvaloniaTestApplication(typeof(NorlaRix.Tests.DesktopTests))]

namespace NorlaRix.Tests;

/// <summary>The desktop app's window, built from its own composition root, under Avalonia's headless platform.</summary>
[Collection("Project registry")]
public class DesktopTests
{
    /// <summary>
    /// The assembly-level AvaloniaTestApplication attribute points at this class, so the headless
    /// test runner calls this method to build the App. With UseHeadlessDrawing off, rendering goes
    /// through Skia.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseSkia().UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });

    /// <summary>
    /// The page area is the one TransitioningContentControl in the window, and its presenter's
    /// child is the view of the current page. Single throws if the window has none or several; the
    /// result is null while the presenter is not yet created.
    /// </summary>
    private static Control? PageView(MainWindow window) =>
        window.GetVisualDescendants().OfType<TransitioningContentControl>().Single().Presenter?.Child;

    [AvaloniaFact]
    public void TheMainWindowOpensOnTheDashboardAndEverySidebarEntryShowsItsPage()
    {
        // A fresh provider per test; disposing it at the end of the method disposes the singletons
        // it created.
        using var services = App.BuildServiceProvider();
        // The label checks below are in English, and the language is a process-wide setting that
        // other tests may have changed.
        LocalizationManager.SetLanguage(AppLanguage.English);
        var shell = services.GetRequiredService<MainShellViewModel>();
        var window = new MainWindow { DataContext = shell };
        window.Show();
        // Showing the window only queues layout and binding work, so the jobs are run before the
        // visual tree is inspected.
        Dispatcher.UIThread.RunJobs();

        Assert.IsType<DashboardView>(PageView(window));
        Assert.Equal(["Dashboard", "Projects", "Settings", "Legend"], shell.NavItems.Select(i => i.Label));

        var views = new List<Control?>();
        foreach (var item in shell.NavItems)
        {
            // Navigation swaps the page through the transitioning control, so the jobs run again
            // before the view is read back.
            item.NavigateCommand.Execute(null);
            Dispatcher.UIThread.RunJobs();
            Assert.Same(item.Target, shell.CurrentPage);
            Assert.True(item.IsActive);
            views.Add(PageView(window));
        }
        // Only the Dashboard and Settings entries are checked for their view type; the others are
        // checked only through CurrentPage and IsActive.
        Assert.IsType<DashboardView>(views[0]);
        Assert.IsType<SettingsView>(views[2]);

        // Switching the language updates the existing navigation labels without rebuilding the
        // shell.
        LocalizationManager.SetLanguage(AppLanguage.French);
        Assert.Equal("Tableau de bord", shell.NavItems[0].Label);
        window.Close();
    }

    [AvaloniaFact]
    public async Task AFolderGivenAtStartIsOpenedAndTheSidebarThenOpensQuickCards()
    {
        using var services = App.BuildServiceProvider();
        var projects = services.GetRequiredService<NorlaRix.Core.Abstractions.IProjectManager>();
        // ToList copies the list first, because Remove changes the collection being walked.
        // Emptying the registry also keeps the Free plan's one-project limit from refusing the
        // folder.
        foreach (var p in projects.Projects.ToList()) projects.Remove(p.Id);
        // Two C# files in which Cart.Sum calls Order.Total, so the relationships diagram has at
        // least one connection to draw.
        var root = TestHost.Repo(new()
        {
            ["Shop/Order.cs"] = "namespace Shop;\npublic class Order { public int Total() => 1; }\n",
            ["Shop/Cart.cs"] = "namespace Shop;\npublic class Cart { public int Sum() => new Order().Total(); }\n",
        });
        var shell = services.GetRequiredService<MainShellViewModel>();

        // Opening at startup both registers the folder as a project and switches the shell to the
        // explorer page.
        await shell.Explorer.OpenFromStartupAsync(root);
        Assert.Same(shell.Explorer, shell.CurrentPage);
        Assert.True(shell.HasProject);
        Assert.Contains(projects.Projects, p => p.Path == root);

        // With the project on screen each sidebar entry opens its quick card instead of leaving it.
        Type[] cards = [typeof(NorlaRix.Desktop.ViewModels.Quick.QuickDashboardViewModel), typeof(NorlaRix.Desktop.ViewModels.Quick.QuickProjectsViewModel),
            typeof(NorlaRix.Desktop.ViewModels.Quick.QuickSettingsViewModel), typeof(NorlaRix.Desktop.ViewModels.Quick.QuickLegendViewModel)];
        // Zip pairs each navigation entry with the card type expected for it, in sidebar order. It
        // stops at the shorter sequence, so an entry beyond the fourth would go unchecked.
        foreach (var (item, card) in shell.NavItems.Zip(cards))
        {
            item.NavigateCommand.Execute(null);
            Assert.IsType(card, item.QuickPanel);
            Assert.True(shell.IsQuickPanelOpen);
            Assert.Same(shell.Explorer, shell.CurrentPage);
        }

        // The Legend card lists the kinds of the diagram on screen; with none, only its fallback.
        var legend = shell.NavItems[3];
        // Before any diagram has loaded, the Legend card has no kinds to list and shows its
        // fallback.
        Assert.True(((NorlaRix.Desktop.ViewModels.Quick.QuickLegendViewModel)legend.QuickPanel!).ShowFallback);
        // Tab index 3 is the relationships diagram in this tab order; the cast on the next line
        // depends on it.
        shell.Explorer.SelectedTab = shell.Explorer.Tabs[3];
        var diagram = (RelationshipsTabViewModel)shell.Explorer.Tabs[3].Content;
        // ContinueWith turns the plain Task into a Task<bool> for Settle. The continuation
        // completes whether or not the load failed, so an exception from the load is not rethrown
        // at this point.
        await Settle(diagram.EnsureLoadedAsync().ContinueWith(_ => true));
        legend.NavigateCommand.Execute(null);
        legend.NavigateCommand.Execute(null);
        // The kinds are read only after the diagram has loaded and the Legend entry has been run
        // again.
        var listed = ((NorlaRix.Desktop.ViewModels.Quick.QuickLegendViewModel)legend.QuickPanel!).Items.Select(i => i.Kind).ToList();
        Assert.NotEmpty(listed);
        // Assert.Subset requires that every listed kind be the style kind of some node on screen;
        // the graph may have kinds the card does not list.
        Assert.Subset(diagram.Graph!.Nodes.Select(NorlaRix.Core.Relationships.NodeStyleCatalog.StyleKind).ToHashSet(), listed.ToHashSet());
        var dashboard = shell.NavItems[0];
        dashboard.NavigateCommand.Execute(null);
        // Promoting the quick card closes the panel and makes the entry's full page the current
        // one.
        dashboard.QuickPanel!.PromoteCommand.Execute(null);
        Assert.False(shell.IsQuickPanelOpen);
        Assert.Same(dashboard.Target, shell.CurrentPage);

        // The Free plan holds one project: a second folder is refused and nothing changes.
        var other = TestHost.Repo(new() { ["a.cs"] = "class A { }" });
        await shell.Explorer.OpenFromStartupAsync(other);
        Assert.DoesNotContain(projects.Projects, p => p.Path == other);
        Assert.Equal(root, shell.Explorer.Project!.Path);
    }

    /// <summary>Runs the UI until the window has a dialog of type <typeparamref name="T"/> open, and returns it.</summary>
    private static T Dialog<T>(Window owner) where T : Window
    {
        // Polls up to 200 times with 10 ms sleeps, so the wait lasts about two seconds plus the
        // time spent running jobs. RunJobs lets the code that opens the dialog continue; sleeping
        // here blocks only the test thread, since the dispatcher advances only through RunJobs.
        for (var i = 0; i < 200; i++)
        {
            Dispatcher.UIThread.RunJobs();
            // OwnedWindows holds the dialogs shown with this window as owner. The first one of the
            // requested type is returned.
            if (owner.OwnedWindows.OfType<T>().FirstOrDefault() is { } dialog) return dialog;
            Thread.Sleep(10);
        }
        throw new TimeoutException(typeof(T).Name + " did not open");
    }

    /// <summary>
    /// Raises the routed Click event directly on the button, with no pointer input or hit testing
    /// involved.
    /// </summary>
    private static void Click(Button button) => button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    private static async Task<T> Settle<T>(Task<T> task)
    {
        // Runs dispatcher jobs between 10 ms delays until the task completes, so work the task
        // posts to the UI thread gets done. The final await then returns the result or rethrows
        // the task's exception.
        while (!task.IsCompleted) { Dispatcher.UIThread.RunJobs(); await Task.Delay(10); }
        return await task;
    }

    [AvaloniaFact]
    public async Task AProjectIsAddedThroughTheDialogTheFreePlanRefusesASecondAndRemovalAsksItsName()
    {
        // A package.json that depends on express plus a server.js that uses it, from which the
        // editor detects "JavaScript · Express".
        var folder = TestHost.Repo(new()
        {
            ["package.json"] = """{ "name": "shop", "dependencies": { "express": "^4.19.0" } }""",
            ["server.js"] = "const express = require('express');\nconst app = express();\napp.get('/api/items', (req, res) => res.json([]));\n",
        });
        // The configure callback registers an IFolderPicker that answers Browse with this folder
        // and shows no picker.
        using var services = App.BuildServiceProvider(s => s.AddSingleton<IFolderPicker>(new PickedFolder(folder)));
        var projects = services.GetRequiredService<NorlaRix.Core.Abstractions.IProjectManager>();
        foreach (var p in projects.Projects.ToList()) projects.Remove(p.Id);
        // A bare window serves as the owner of the creation and confirmation dialogs. Dialog<T>
        // looks for them among its owned windows.
        var window = new Window();
        window.Show();
        services.GetRequiredService<ProjectCreationService>().Owner = window;
        services.GetRequiredService<ConfirmationService>().Owner = window;
        var dashboard = services.GetRequiredService<DashboardViewModel>();
        var page = services.GetRequiredService<ProjectsViewModel>();

        // Add: browse picks the folder, its stack is detected, an empty name or a missing folder is refused, then it saves.
        var adding = dashboard.AddProjectCommand.ExecuteAsync(null);
        // The add command stays pending while its dialog is open, so it is started above without
        // being awaited. The editor's view model is then taken from the dialog once it appears.
        var editor = (ProjectEditorViewModel)Dialog<ProjectEditorDialog>(window).DataContext!;
        await editor.BrowseCommand.ExecuteAsync(null);
        Assert.Equal("JavaScript · Express", editor.DetectedSummary);
        // A name made only of whitespace counts as empty.
        editor.Name = " ";
        Assert.False(editor.SaveCommand.CanExecute(null));
        editor.Name = "Shop";
        // A path under the folder that does not exist also keeps Save disabled.
        editor.Path = Path.Combine(folder, "missing");
        Assert.False(editor.SaveCommand.CanExecute(null));
        editor.Path = folder;
        editor.SaveCommand.Execute(null);
        // Saving closes the dialog; Settle then runs the UI until the add command finishes.
        await Settle(adding.ContinueWith(_ => true));
        // One more pass lets the dashboard's recent list and the projects page catch up with the
        // new project.
        Dispatcher.UIThread.RunJobs();
        Assert.Contains(dashboard.Recent, c => c.Name == "Shop");
        Assert.Contains(page.FilteredProjects, c => c.Name == "Shop");

        // A second project on Free: the limit dialog, and nothing is added.
        var second = dashboard.AddProjectCommand.ExecuteAsync(null);
        // With one project already saved on Free, the add command shows the limit prompt instead
        // of the editor.
        var limit = Dialog<ConfirmDialog>(window);
        Assert.Equal(Loc.Get("Limit_Title"), ((ConfirmPrompt)limit.DataContext!).Title);
        // Closing the prompt without confirming is enough to end the command with nothing added.
        limit.Close();
        await Settle(second.ContinueWith(_ => true));
        // Demo projects are left out of the count, so only the user's own project counts toward
        // the limit here.
        Assert.Single(projects.Projects, p => !p.IsDemo);

        // Remove on Free: the button stays off until the project's name is typed.
        var removing = dashboard.Recent.Single(c => c.Name == "Shop").RemoveCommand.ExecuteAsync(null);
        // On Free, removal is confirmed through a dialog that asks for the project's name.
        var confirm = Dialog<ConfirmDialog>(window);
        // The remove button is taken to be the last Button in the dialog's visual tree, so this
        // depends on the button order in the dialog's layout.
        var remove = confirm.GetVisualDescendants().OfType<Button>().Last();
        Assert.False(remove.IsEnabled);
        confirm.GetVisualDescendants().OfType<TextBox>().Single().Text = "Shop";
        // The typed text reaches the view model through its binding, and the button's enabled
        // state follows only after the queued jobs run.
        Dispatcher.UIThread.RunJobs();
        Assert.True(remove.IsEnabled);
        Click(remove);
        await Settle(removing.ContinueWith(_ => true));
        Assert.DoesNotContain(projects.Projects, p => p.Name == "Shop");
        window.Close();
    }

    [AvaloniaFact]
    public async Task TheDemoIsUnpackedAsAGitRepositoryAndWithdrawnByTheSetting()
    {
        using var services = App.BuildServiceProvider();
        var demo = services.GetRequiredService<DemoProjectService>();
        var projects = services.GetRequiredService<NorlaRix.Core.Abstractions.IProjectManager>();

        // Turning the demo on comes first; EnsureAsync then unpacks it and returns true.
        await demo.SetEnabledAsync(true);
        Assert.True(await demo.EnsureAsync());
        // DemoProject.Path is a static location rather than a per-test temporary folder, and the
        // unpacked demo includes an .env under apps/api.
        Assert.True(File.Exists(Path.Combine(DemoProject.Path, "apps", "api", ".env")));
        Assert.True(Directory.Exists(Path.Combine(DemoProject.Path, ".git")));
        Assert.Contains(projects.Projects, p => p.IsDemo && DemoProject.IsDemoPath(p.Path));

        // Turning the setting off deletes the demo folder and removes the demo from the registry.
        await demo.SetEnabledAsync(false);
        Assert.False(Directory.Exists(DemoProject.Path));
        Assert.DoesNotContain(projects.Projects, p => p.IsDemo);
    }

    [AvaloniaFact]
    public async Task SettingsAreKeptAfterARestartAndFeedbackNeedsASessionAndAMessage()
    {
        // The first provider changes three settings with no explicit save call; the second
        // provider below must load them from the settings store.
        using (var services = App.BuildServiceProvider())
        {
            var settings = services.GetRequiredService<SettingsViewModel>();
            settings.UseFrenchCommand.Execute(null);
            settings.UseLightCommand.Execute(null);
            settings.IsAutoReindex = false;
            // The shell's labels follow the language change at once, within the same provider.
            Assert.Equal("Paramètres", services.GetRequiredService<MainShellViewModel>().NavItems[2].Label);
        }
        using (var restarted = App.BuildServiceProvider())
        {
            // The stored values are read straight from ISettingsStore, without going through the
            // view model.
            var saved = restarted.GetRequiredService<NorlaRix.Core.Abstractions.ISettingsStore>().Load();
            Assert.Equal((AppLanguage.French, AppTheme.Light, false), (saved.Language, saved.Theme, saved.AutoReindex));
            var settings = restarted.GetRequiredService<SettingsViewModel>();
            // The stored settings are put back to English, dark and auto-reindex, since providers
            // built later load them from the same store.
            settings.UseEnglishCommand.Execute(null);
            settings.UseDarkCommand.Execute(null);
            settings.IsAutoReindex = true;

            // No token store with a session is registered here, so the feedback form is signed
            // out. Send stays disabled even with a message.
            var signedOut = restarted.GetRequiredService<FeedbackViewModel>();
            signedOut.Message = "The graph is slow";
            Assert.True(signedOut.IsSignedOut);
            Assert.False(signedOut.SendCommand.CanExecute(null));
        }

        // The session comes from the ITokenStore registered here, and RestoreFromStoreAsync signs
        // in from it before the form is resolved.
        using var session = App.BuildServiceProvider(s => s.AddSingleton<NorlaRix.Core.Abstractions.ITokenStore, CloudTests.HandedSession>());
        await session.GetRequiredService<NorlaRix.Core.Abstractions.IAuthService>().RestoreFromStoreAsync();
        var feedback = session.GetRequiredService<FeedbackViewModel>();
        // A message of spaces only counts as no message.
        feedback.Message = "   ";
        Assert.False(feedback.SendCommand.CanExecute(null));
        feedback.Message = "The graph is slow";
        Assert.True(feedback.SendCommand.CanExecute(null));
    }

    [AvaloniaFact]
    public async Task AnOpenedProjectShowsItsOverviewAndSymbolsAndDallazoHandsFoldersToTheWindow()
    {
        using var services = App.BuildServiceProvider();
        LocalizationManager.SetLanguage(AppLanguage.English);
        var projects = services.GetRequiredService<NorlaRix.Core.Abstractions.IProjectManager>();
        foreach (var p in projects.Projects.ToList()) projects.Remove(p.Id);
        // OrderService.Total calls PriceList.Sum, which gives the symbol search below a reference
        // to find.
        var root = TestHost.Repo(new()
        {
            ["Shop/OrderService.cs"] = "namespace Shop;\npublic class OrderService\n{\n    public int Total() => new PriceList().Sum();\n}\n",
            ["Shop/PriceList.cs"] = "namespace Shop;\npublic class PriceList\n{\n    public int Sum() => 3;\n}\n",
        });
        var explorer = services.GetRequiredService<ProjectExplorerViewModel>();
        var bridge = services.GetRequiredService<NorlaRix.Desktop.Services.Live.LiveBridge>();
        // Starts the local HTTP bridge the command-line tool talks to; the finally block stops it
        // even when an assertion fails.
        bridge.Start();
        try
        {
            // dallazo: no window holds the folder, this one holds nothing, so it is handed here.
            var output = new StringWriter();
            // The command runs on a thread-pool thread while Settle keeps running dispatcher jobs,
            // so the window can act on the request while the command waits for its answer.
            Assert.Equal(0, await Settle(Task.Run(() => NorlaRix.Core.CommandLine.OpenCommand.Run([root], output, TextWriter.Null))));
            Assert.StartsWith("Opening " + root, output.ToString());
            // Opening continues after the command returns, so the test waits until a project is
            // loaded and indexing has ended. This loop has no time limit.
            while (!explorer.HasProject || explorer.IsBusy) { Dispatcher.UIThread.RunJobs(); await Task.Delay(10); }
            Assert.Equal(Path.GetFileName(root), explorer.ProjectName);

            // The bridge: a reveal right after opening, with the Files tab on By role, selects the file
            // on the Explorer lens; one that isn't there is refused.
            await Settle(explorer.Files.SelectSubTabCommand.ExecuteAsync("1").ContinueWith(_ => true));
            using var http = new HttpClient();
            // A request without the X-Dallazo-Token header is refused with 401.
            Assert.Equal(System.Net.HttpStatusCode.Unauthorized, (await http.GetAsync($"http://127.0.0.1:{bridge.Port}/state")).StatusCode);
            // The token is the one recorded in the app's session list for this process id; Single
            // fails if this process has no entry or more than one.
            http.DefaultRequestHeaders.Add("X-Dallazo-Token", NorlaRix.Core.Common.AppSessions.All().Single(s => s.Pid == Environment.ProcessId).Token);
            Task<HttpResponseMessage> Post(string endpoint, string json) =>
                Settle(http.PostAsync($"http://127.0.0.1:{bridge.Port}/{endpoint}", new StringContent(json)));
            Assert.True((await Post("reveal", """{"file":"Shop/PriceList.cs"}""")).IsSuccessStatusCode);
            // Paths are compared with forward slashes so the check also holds where the separator
            // is a backslash. The selection happens asynchronously, hence the loop, which has no
            // time limit.
            while (explorer.Files.Explorer.SelectedFileNode?.RelativePath.Replace('\\', '/') != "Shop/PriceList.cs") { Dispatcher.UIThread.RunJobs(); await Task.Delay(10); }
            Assert.True(explorer.Files.IsExplorerSubTab);
            Assert.False((await Post("reveal", """{"file":"Shop/Nowhere.cs"}""")).IsSuccessStatusCode);

            // The flow is served once the diagram has been drawn.
            Task<HttpResponseMessage> Get(string endpoint) => Settle(http.GetAsync($"http://127.0.0.1:{bridge.Port}/{endpoint}"));
            // /flow answers 409 Conflict until the relationships diagram has been built at least
            // once.
            Assert.Equal(System.Net.HttpStatusCode.Conflict, (await Get("flow")).StatusCode);
            await Settle(((RelationshipsTabViewModel)explorer.Tabs[3].Content).EnsureLoadedAsync().ContinueWith(_ => true));
            Assert.True((await Get("flow")).IsSuccessStatusCode);
            // Once the diagram is built, /state also reports it through the has_flow field.
            Assert.Contains("\"has_flow\":true", await (await Get("state")).Content.ReadAsStringAsync());

            // dallazo again, for the folder or a folder inside it: this window holds it.
            foreach (var again in (string[])[root, Path.Combine(root, "Shop")])
            {
                var said = new StringWriter();
                Assert.Equal(0, await Settle(Task.Run(() => NorlaRix.Core.CommandLine.OpenCommand.Run([again], said, TextWriter.Null))));
                Assert.Contains("is open", said.ToString());
            }
            var missing = new StringWriter();
            // A path that does not exist ends with exit code 1 and an error on the error writer,
            // without reaching the bridge.
            Assert.Equal(1, NorlaRix.Core.CommandLine.OpenCommand.Run([Path.Combine(root, "missing")], TextWriter.Null, missing));
            Assert.Contains("no such file or directory", missing.ToString());
        }
        finally
        {
            // Stopping the bridge in finally frees its port even if an assertion above failed.
            bridge.Stop();
        }

        // The overview is the first tab and loads only when asked to.
        var overview = (OverviewTabViewModel)explorer.Tabs[0].Content;
        await overview.EnsureLoadedAsync();
        // Only the values of the first two metrics are compared, in display order.
        Assert.Equal(["2", "6"], overview.Overview!.Metrics.Take(2).Select(m => m.Value));
        Assert.Equal("C#", overview.Overview.Languages.Single().Language);

        var symbols = (SymbolsTabViewModel)explorer.Tabs[1].Content;
        // Searching "Sum" finds PriceList.Sum, which is then selected by its full name.
        symbols.Query = "Sum";
        await symbols.SearchCommand.ExecuteAsync(null);
        symbols.Selected = symbols.Results.Single(r => r.FullName == "Shop.PriceList.Sum");
        Assert.Equal("Shop/PriceList.cs:4", symbols.Definition.Replace('\\', '/'));
        // The reference list shows OrderService.Total as a caller, from the call in its body.
        Assert.Contains(symbols.References, r => r.From == "Shop.OrderService.Total");
        symbols.Query = "Nowhere";
        await symbols.SearchCommand.ExecuteAsync(null);
        // A query with no match switches the tab to its no-results state.
        Assert.True(symbols.ShowNoResults);

        // A first open cancelled while indexing says so, and the project stays open.
        projects.Remove(projects.Projects.Single().Id);
        Dispatcher.UIThread.RunJobs();
        var other = TestHost.Repo(new() { ["Notes.cs"] = "namespace Notes;\npublic class Note { }\n" });
        // The open is started without awaiting so that indexing can be cancelled while it is in
        // progress.
        var opening = explorer.OpenFromStartupAsync(other);
        explorer.CancelIndexingCommand.Execute(null);
        // Settle runs the UI until the open finishes; the plain await after it rethrows if the
        // open faulted, so a cancelled open must still complete without an exception.
        await Settle(opening.ContinueWith(_ => true));
        await opening;
        Assert.Equal(Loc.Get("Status_Cancelled"), explorer.StatusText);
        Assert.Equal(Path.GetFileName(other), explorer.ProjectName);
    }

    /// <summary>Opens a folder as the window's only project, in English, and waits for its index.</summary>
    private static async Task<ProjectExplorerViewModel> OpenAlone(ServiceProvider services, string root)
    {
        // Sets English, empties the registry and runs queued jobs before opening, so the folder
        // becomes the only project and its labels are in English.
        LocalizationManager.SetLanguage(AppLanguage.English);
        var projects = services.GetRequiredService<NorlaRix.Core.Abstractions.IProjectManager>();
        foreach (var p in projects.Projects.ToList()) projects.Remove(p.Id);
        Dispatcher.UIThread.RunJobs();
        var explorer = services.GetRequiredService<ProjectExplorerViewModel>();
        await explorer.OpenFromStartupAsync(root);
        // OpenFromStartupAsync can return while indexing is still running, so the loop waits for
        // IsBusy to clear. It has no time limit.
        while (explorer.IsBusy) { Dispatcher.UIThread.RunJobs(); await Task.Delay(10); }
        return explorer;
    }

    [AvaloniaFact]
    public async Task TheFilesTabFindsAFileShowsItsCodeGroupsByRoleLinksRoutesToFilesAndOffersProForASecondApp()
    {
        var offers = new List<string>();
        // RecordedOffers collects the title of every upgrade offer and declines each one, so the
        // test can count the offers.
        using var services = App.BuildServiceProvider(s => s.AddSingleton<IUpgradePrompt>(new RecordedOffers(offers)));
        // Two packages: an Express API under api and a React app with a /orders route under web.
        // Together they give the Files tab two apps to scope between.
        var root = TestHost.Repo(new()
        {
            ["api/package.json"] = """{ "name": "shop-api", "scripts": { "start": "node src/server.js" }, "dependencies": { "express": "^4.19.0" } }""",
            ["api/src/server.js"] = "const express = require('express');\nconst { listOrders } = require('./orders');\nconst app = express();\napp.get('/api/orders', (req, res) => res.json(listOrders()));\n",
            ["api/src/orders.js"] = "function listOrders() { return []; }\nmodule.exports = { listOrders };\n",
            ["web/package.json"] = """{ "name": "shop-web", "scripts": { "dev": "vite" }, "dependencies": { "react": "^18.2.0", "react-router-dom": "^6.22.0" } }""",
            ["web/src/App.jsx"] = "import { Routes, Route } from 'react-router-dom';\nimport OrdersPage from './OrdersPage';\nexport default function App() {\n  return <Routes><Route path=\"/orders\" element={<OrdersPage />} /></Routes>;\n}\n",
            ["web/src/OrdersPage.jsx"] = "export default function OrdersPage() {\n  return <ul></ul>;\n}\n",
        });
        var explorer = await OpenAlone(services, root);
        var files = explorer.Files;
        // The view is hosted in a window so that its bindings and loading run as they do in the
        // app.
        var window = new Window { Content = new NorlaRix.Desktop.Views.Pages.ProjectExplorer.FilesTab { DataContext = files } };
        window.Show();
        await Settle(files.EnsureLoadedAsync().ContinueWith(_ => true));

        // Explorer: the search narrows the tree and offers the matching files; one opens on its details, then its code.
        files.Explorer.SearchQuery = "orders";
        // Both file names contain "orders", ignoring case, so the search returns exactly these
        // two, in this order.
        Assert.Equal(["orders.js", "OrdersPage.jsx"], files.Explorer.SearchHits.Select(h => h.Name));
        // Going to the first hit opens api/src/orders.js in the detail panel.
        files.Explorer.GoToHitCommand.Execute(files.Explorer.SearchHits[0]);
        Assert.Equal("api/src/orders.js", files.Explorer.Detail.Details!.RelativePath.Replace('\\', '/'));
        // server.js requires ./orders, so orders.js lists it among the files that need it.
        Assert.Contains(files.Explorer.Detail.NeededBy, l => l.Name == "server.js");
        // Lens "1" switches the detail panel from the file's details to its source code.
        files.Explorer.Detail.SetLensCommand.Execute("1");
        Assert.Contains("function listOrders()", files.Explorer.Detail.Code);
        files.Explorer.SearchQuery = "nowhere";
        Assert.True(files.Explorer.HasNoMatch);
        // With no match, the tree itself has no visible roots, not just an empty hit list.
        Assert.Empty(files.Explorer.VisibleRoots);

        // By role: the two React files are the UI.
        await files.SelectSubTabCommand.ExecuteAsync("1");
        var ui = files.Architecture.Sections.Single(s => s.Title == "UI");
        // Order sorts the row names before comparing, so the section's display order does not
        // matter.
        Assert.Equal(["App.jsx", "OrdersPage.jsx"], ui.VisibleRows.Cast<ArchFileRowViewModel>().Select(r => r.Name).Order());

        // By feature: nothing is grouped yet, so every file waits outside a feature.
        await files.SelectSubTabCommand.ExecuteAsync("2");
        Assert.True(files.Features.HasUngroupedFiles);
        // The single section holds every file not in a feature, and its TotalCount counts them.
        Assert.Equal(4, files.Features.Sections.Single().TotalCount);

        // Endpoints: the page route names its file, and revealing it lands on the Explorer.
        await files.SelectSubTabCommand.ExecuteAsync("3");
        // The routes section holds exactly one row, the /orders route declared in App.jsx.
        var route = files.Surfaces.Sections.Single(s => s.Key == "routes").VisibleRows.Cast<SurfaceRowViewModel>().Single();
        Assert.Equal(("/orders", "web/src/App.jsx"), (route.Path, route.FilePath));
        Assert.Contains(files.Surfaces.Sections, s => s.Key == "endpoints");
        // The search filters the rows, but the route row fetched earlier can still be revealed.
        files.Surfaces.SearchQuery = "nowhere";
        Assert.True(files.Surfaces.HasNoMatch);
        // Revealing a route switches the Files tab to its Explorer lens and opens the route's file
        // there.
        files.Surfaces.RevealCommand.Execute(route);
        Assert.True(files.IsExplorerSubTab);
        Assert.Equal("web/src/App.jsx", files.Explorer.Detail.Details!.RelativePath.Replace('\\', '/'));

        // Two apps on Free: picking one offers Pro and keeps the whole project.
        await files.SelectSubTabCommand.ExecuteAsync("1");
        // The picker appears on By role because the project holds two apps.
        Assert.True(files.ShowAppPicker);
        var picker = files.AppScope.Picker;
        // Choosing the last entry picks one app rather than the whole project, which Free does not
        // allow.
        picker.SelectedChoice = picker.Choices.Last();
        Dispatcher.UIThread.RunJobs();
        Assert.Single(offers);
        // The offer is declined, so the choice reverts to the whole project and no scope key is
        // set.
        Assert.True(picker.SelectedApp!.IsWholeProject);
        Assert.Null(files.AppScope.ScopeKey);
        window.Close();
    }

    [AvaloniaFact]
    public async Task TheDiagramDrawsTheLayersShowsANodeAndHotspotsOpenTheMostCalledOnIt()
    {
        using var services = App.BuildServiceProvider();
        // A web project that references Entity Framework Core, with a controller, a service, a
        // repository with a DbContext, and an entity. That covers the four roles checked below.
        var root = TestHost.Repo(new()
        {
            ["Shop.csproj"] = """<Project Sdk="Microsoft.NET.Sdk.Web"><ItemGroup><PackageReference Include="Microsoft.EntityFrameworkCore" Version="8.0.0" /></ItemGroup></Project>""",
            ["Controllers/OrdersController.cs"] = "using Microsoft.AspNetCore.Mvc;\nnamespace Shop;\n[ApiController]\npublic class OrdersController : ControllerBase\n{\n    private readonly OrderService _orders = new();\n    [HttpPost] public IActionResult Create(Order order) => Ok(_orders.PlaceOrder(order));\n    [HttpGet] public IActionResult Quote(Order order) => Ok(_orders.ComputeTotal(order));\n}\n",
            ["Services/OrderService.cs"] = "namespace Shop;\npublic class OrderService\n{\n    private readonly OrderRepository _repository = new();\n    public Order PlaceOrder(Order order)\n    {\n        order.Total = ComputeTotal(order);\n        return _repository.SaveOrder(order);\n    }\n    public decimal ComputeTotal(Order order) => order.Total * 2;\n}\n",
            ["Data/OrderRepository.cs"] = "using Microsoft.EntityFrameworkCore;\nnamespace Shop;\npublic class ShopDb : DbContext { public DbSet<Order> Orders => Set<Order>(); }\npublic class OrderRepository\n{\n    public Order SaveOrder(Order order) => order;\n}\n",
            ["Models/Order.cs"] = "namespace Shop;\npublic class Order\n{\n    public decimal Total { get; set; }\n}\n",
        });
        var explorer = await OpenAlone(services, root);
        var relationships = (RelationshipsTabViewModel)explorer.Tabs[3].Content;
        var window = new Window { Content = new NorlaRix.Desktop.Views.Pages.ProjectExplorer.RelationshipsTab { DataContext = relationships } };
        window.Show();

        // The whole project: the four layers, and a node's details and code in the panel.
        await Settle(relationships.EnsureLoadedAsync().ContinueWith(_ => true));
        var nodes = relationships.Graph!.Nodes;
        // Assert.Superset requires all four roles to be among the nodes' roles; other roles may
        // appear too.
        Assert.Superset(new HashSet<SymbolRole> { SymbolRole.Controller, SymbolRole.Service, SymbolRole.Repository, SymbolRole.Entity }, nodes.Select(n => n.Role).ToHashSet());
        Assert.False(relationships.ShowEmpty);
        // Nodes are selected by id; the single Service node is OrderService, and the panel shows
        // its file's name and code.
        relationships.SelectNode(nodes.Single(n => n.Role == SymbolRole.Service).Id);
        Assert.Equal("OrderService.cs", relationships.NodePanel.Details!.Title);
        Assert.Contains("public class OrderService", relationships.NodePanel.Code);

        // Focusing the database boundary narrows the diagram to the files that use it.
        await relationships.FocusNodeAsync("infra:database");
        Assert.Equal("Database", relationships.FocusTitle);
        Assert.Contains(relationships.Graph!.Nodes, n => n.Name == "OrderRepository.cs");
        // Only OrderRepository.cs holds the DbContext. The controller reaches the database only
        // through the service, so it drops out of the focused view.
        Assert.DoesNotContain(relationships.Graph.Nodes, n => n.Role == SymbolRole.Controller);

        // Hotspots: the most called function comes first and opens, focused, on the diagram.
        var pivots = (PivotsTabViewModel)explorer.Tabs[4].Content;
        await Settle(pivots.EnsureLoadedAsync().ContinueWith(_ => true));
        // ComputeTotal has two callers, Quote in the controller and PlaceOrder in the service,
        // while PlaceOrder and SaveOrder each have one. That puts it first.
        Assert.Equal("ComputeTotal", pivots.Pivots[0].Name);
        // Opening a hotspot switches to the relationships tab and focuses the diagram on that
        // function asynchronously. The loop below waits for the focus title and has no time limit.
        pivots.OpenRelationshipsCommand.Execute(pivots.Pivots[0]);
        while (relationships.FocusTitle != "ComputeTotal") { Dispatcher.UIThread.RunJobs(); await Task.Delay(10); }
        Assert.Same(explorer.Tabs[3], explorer.SelectedTab);
        Assert.Contains(relationships.Graph!.Nodes, n => n.Name == "PlaceOrder");
        // The callers are sorted by name before comparing, so the panel's own order does not
        // matter.
        Assert.Equal(["PlaceOrder", "Quote"], relationships.NodePanel.Details!.Callers.Select(c => c.Name).Order());

        // Focusing a caller narrows the diagram to it; a project with no connections shows the empty state.
        await relationships.FocusNodeAsync(relationships.Graph.Nodes.Single(n => n.Name == "PlaceOrder").Id);
        Assert.Equal("PlaceOrder", relationships.FocusTitle);
        Assert.Contains(relationships.Graph!.Nodes, n => n.Name == "SaveOrder");
        // Reopening in the same provider reuses the same relationships tab view model, which is
        // then reloaded for a one-class project with nothing to connect.
        await OpenAlone(services, TestHost.Repo(new() { ["Lonely.cs"] = "namespace Solo;\npublic class Lonely { }\n" }));
        await Settle(relationships.EnsureLoadedAsync().ContinueWith(_ => true));
        Assert.True(relationships.ShowEmpty);
        window.Close();
    }

    [AvaloniaFact]
    public async Task ChecksListTheFindingsKeepADismissalAfterARestartExplainIsProAndDeadCodeListsTheUnusedMethod()
    {
        // PATH is process-wide, so the Stubs folder is put in front of it only when it is not
        // already there.
        if (!Environment.GetEnvironmentVariable("PATH")!.StartsWith(SemanticTests.Stubs))
            Environment.SetEnvironmentVariable("PATH", SemanticTests.Stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        var files = new Dictionary<string, string>
        {
            [".env"] = "API_SECRET=s3cr3t\n",
            ["src/Cart.cs"] = "namespace Shop;\npublic class Cart\n{\n    public decimal Total() => 3m;\n    private decimal LegacyDiscount(decimal amount) => amount * 0.9m;\n}\n",
        };
        // Twenty small classes, Part1 to Part20, each with one public method returning its number.
        for (var i = 1; i <= 20; i++) files[$"src/Part{i}.cs"] = $"namespace Shop;\npublic class Part{i} {{ public int Weight() => {i}; }}\n";
        var root = TestHost.Repo(files);
        // The repository is committed so that the .env file is tracked by git, which the
        // secret-file check reports.
        GitTests.Run(root, "init", "-q");
        GitTests.Run(root, "add", "-A");
        GitTests.Run(root, "commit", "-q", "-m", "shop");

        // The local function captures root as a variable, so once root is reassigned below it
        // opens the new repository. Tab index 5 is the Improve tab, and its checks are run before
        // returning.
        async Task<(ProjectExplorerViewModel, ImproveTabViewModel)> Open(ServiceProvider services)
        {
            var explorer = services.GetRequiredService<ProjectExplorerViewModel>();
            await explorer.OpenFromStartupAsync(root);
            while (explorer.IsBusy) { Dispatcher.UIThread.RunJobs(); await Task.Delay(10); }
            var improve = (ImproveTabViewModel)explorer.Tabs[5].Content;
            await Settle(improve.EnsureLoadedAsync().ContinueWith(_ => true));
            await improve.Checks.RunCommand.ExecuteAsync(null);
            return (explorer, improve);
        }

        var offers = new List<string>();
        // The offers list is shared with RecordedOffers, so the single offer below is the one from
        // Explain.
        using (var services = App.BuildServiceProvider(s => s.AddSingleton<IUpgradePrompt>(new RecordedOffers(offers))))
        {
            LocalizationManager.SetLanguage(AppLanguage.English);
            var projects = services.GetRequiredService<NorlaRix.Core.Abstractions.IProjectManager>();
            foreach (var p in projects.Projects.ToList()) projects.Remove(p.Id);
            var (_, improve) = await Open(services);
            var window = new Window { Content = new NorlaRix.Desktop.Views.Pages.ProjectExplorer.ImproveTab { DataContext = improve } };
            window.Show();
            var checks = improve.Checks;

            // The committed .env, the missing tests and the unused method are reported; the .env with its file.
            Assert.Superset(new HashSet<string> { "security.secret-file-tracked", "tests.none", "maint.dead-code" }, checks.Findings.Select(f => f.CheckId).ToHashSet());
            var secret = checks.Findings.Single(f => f.CheckId == "security.secret-file-tracked");
            // The secret finding has one evidence group with one piece of evidence, whose element
            // is the .env file.
            Assert.Equal(".env", secret.EvidenceGroups.Single().Evidence.Single().Element);
            // Dismissing removes the finding from the list at once; the restart below checks that
            // the dismissal is stored.
            await checks.DismissCommand.ExecuteAsync(secret);
            Assert.DoesNotContain(checks.Findings, f => f.CheckId == secret.CheckId);

            // Explain on Free, outside the demo: the upgrade offer, and no explanation.
            Assert.True(checks.IsExplainLocked);
            // Explain is locked on Free outside the demo, so running it records one declined offer
            // and produces no guidance.
            await checks.ExplainCommand.ExecuteAsync(null);
            Assert.Single(offers);
            Assert.False(checks.HasGuidance);

            // Dead code: the private method nothing calls, with high confidence and its file.
            improve.SelectedSubTab = 1;   // the view is up before its report arrives
            // The sub-tab is selected and the jobs run before the command loads the report, so the
            // view is already shown when the rows arrive.
            Dispatcher.UIThread.RunJobs();
            await improve.SelectSubTabCommand.ExecuteAsync("1");
            Dispatcher.UIThread.RunJobs();
            // The first row is selected as soon as the report arrives, without user input.
            Assert.Same(improve.DeadCode.DeadCodeRows[0], improve.DeadCode.SelectedDeadCodeRow);   // the first is shown at once
            var legacy = improve.DeadCode.DeadCodeRows.Single(r => r.Name == "LegacyDiscount");
            // LegacyDiscount is private and nothing calls it, and it is reported with severity
            // "HIGH".
            Assert.Equal("HIGH", legacy.Severity);
            improve.DeadCode.SelectedDeadCodeRow = legacy;
            Assert.Equal("Cart.cs", improve.DeadCode.DeadCodeFile!.FileName);
            window.Close();
        }

        // After a restart the dismissal holds, and restoring brings the finding back.
        using (var restarted = App.BuildServiceProvider())
        {
            // A new provider stands for a restart; the dismissal made in the first one must still
            // hide the .env finding.
            var (_, improve) = await Open(restarted);
            var checks = improve.Checks;
            Assert.DoesNotContain(checks.Findings, f => f.CheckId == "security.secret-file-tracked");
            // Restoring the one stored dismissal brings the finding back on the next check.
            await checks.RestoreCommand.ExecuteAsync(checks.Dismissals.Single());
            Assert.Contains(checks.Findings, f => f.CheckId == "security.secret-file-tracked");

            // A project with nothing to report says so on both views.
            var projects = restarted.GetRequiredService<NorlaRix.Core.Abstractions.IProjectManager>();
            foreach (var p in projects.Projects.ToList()) projects.Remove(p.Id);
            Dispatcher.UIThread.RunJobs();
            // Reassigning root redirects the Open local function, since it reads the captured
            // variable.
            root = TestHost.Repo(new()
            {
                ["Program.cs"] = "namespace Hello;\npublic static class Program\n{\n    public static void Main() => new Greeter().Greet();\n}\n",
                ["Greeter.cs"] = "namespace Hello;\npublic class Greeter\n{\n    public void Greet() => System.Console.WriteLine(1);\n}\n",
            });
            (_, improve) = await Open(restarted);
            // The message lists the check ids found, so a failure shows which checks fired.
            Assert.True(improve.Checks.ShowNothingFound, string.Join(", ", improve.Checks.Findings.Select(f => f.CheckId)));
            await improve.SelectSubTabCommand.ExecuteAsync("1");
            Assert.Empty(improve.DeadCode.DeadCodeRows);
        }
    }

    [AvaloniaFact]
    public async Task TheGitTabComparesTwoCommitsFindsTheConflictingBranchesAndTheBranchPickerIsPro()
    {
        var root = TestHost.Repo(new() { ["src/Prices.cs"] = "namespace Shop;\npublic class Prices\n{\n    public decimal Tax(decimal amount) => amount * 0.2m;\n}\n" });
        // Writes the file only when one is given, then stages everything and commits with the
        // message.
        void Commit(string message, string? file = null, string? text = null)
        {
            if (file is not null) File.WriteAllText(Path.Combine(root, file), text);
            GitTests.Run(root, "add", "-A");
            GitTests.Run(root, "commit", "-q", "-m", message);
        }
        // The branch is named main explicitly so the checkout below does not depend on git's
        // default branch name.
        GitTests.Run(root, "init", "-q", "-b", "main");
        // History: prices, then discount on main; feature branches off there and sets the tax to
        // 0.25; main then sets it to 0.19. Both branches change the same Tax line, so they
        // conflict.
        Commit("prices");
        Commit("discount", "src/Prices.cs", "namespace Shop;\npublic class Prices\n{\n    public decimal Tax(decimal amount) => amount * 0.2m;\n    public decimal Discount(decimal amount) => 10;\n}\n");
        GitTests.Run(root, "checkout", "-q", "-b", "feature");
        Commit("tax 25", "src/Prices.cs", "namespace Shop;\npublic class Prices\n{\n    public decimal Tax(decimal amount) => amount * 0.25m;\n    public decimal Discount(decimal amount) => 10;\n}\n");
        GitTests.Run(root, "checkout", "-q", "main");
        Commit("tax 19", "src/Prices.cs", "namespace Shop;\npublic class Prices\n{\n    public decimal Tax(decimal amount) => amount * 0.19m;\n    public decimal Discount(decimal amount) => 10;\n}\n");

        var offers = new List<string>();
        using var services = App.BuildServiceProvider(s => s.AddSingleton<IUpgradePrompt>(new RecordedOffers(offers)));
        var explorer = await OpenAlone(services, root);
        // Tab index 6 is the Git tab in this tab order.
        var git = (GitTabViewModel)explorer.Tabs[6].Content;
        var window = new Window { Content = new NorlaRix.Desktop.Views.Pages.ProjectExplorer.GitTab { DataContext = git } };
        window.Show();
        await Settle(git.EnsureLoadedAsync().ContinueWith(_ => true));

        // Two commits picked: what changed between them, and a before/after diff of the changed function.
        Assert.Equal(["tax 19", "discount", "prices"], git.Commits.Select(c => c.Message));
        // The first commit alone, compared with the empty tree: it added its one file.
        await git.ToggleCommitCommand.ExecuteAsync(git.Commits[2]);
        Assert.Contains(git.Changes, c => c.Change.Status == NorlaRix.Core.Relationships.ChangeStatus.Added && c.Change.RelativePath == "src/Prices.cs");
        Assert.Equal(Loc.Format("Git_Ov_Files", 1), git.OverviewSubtitle);
        // With "prices" and "tax 19" both picked, the range adds Discount and changes Tax from
        // 0.2m to 0.19m, all within one file.
        await git.ToggleCommitCommand.ExecuteAsync(git.Commits[0]);
        Assert.Contains(git.Changes, c => c.Change.Kind == NorlaRix.Core.GitDiff.ChangeKind.FunctionAdded && c.Title.EndsWith("Discount"));
        Assert.Equal(Loc.Format("Git_Ov_Files", 1), git.OverviewSubtitle);   // one file, whose functions changed
        git.SelectChangeCommand.Execute(git.Changes.Single(c => c.Change.Kind == NorlaRix.Core.GitDiff.ChangeKind.FunctionModified));
        // The removed-line marker is the minus sign character '−', not an ASCII hyphen.
        Assert.Contains(git.DiffLines, l => l.Marker == "−" && l.Text.Contains("0.2m"));
        Assert.Contains(git.DiffLines, l => l.Marker == "+" && l.Text.Contains("0.19m"));

        // The conflict scan finds the pair, and opening it lists the conflicting file.
        await git.ScanConflictsCommand.ExecuteAsync(null);
        // The only other branch is feature, so the scan yields one pair, and it conflicts.
        var pair = git.BranchConflicts.Single();
        Assert.True(pair.HasConflict);
        await git.OpenConflictPairCommand.ExecuteAsync(pair);
        Assert.Equal("src/Prices.cs", git.Conflicts.Single().FilePath.Replace('\\', '/'));

        // On Free the title bar's picker offers Pro and stays on the checkout.
        Assert.True(explorer.Branch.IsAvailable);
        // Picking another branch on Free triggers the offer asynchronously. The loop waits for it
        // without a time limit, and the selection then returns to the working tree.
        explorer.Branch.SelectedChoice = explorer.Branch.Choices.Single(c => c.Name == "feature");
        while (offers.Count == 0) { Dispatcher.UIThread.RunJobs(); await Task.Delay(10); }
        Dispatcher.UIThread.RunJobs();
        Assert.True(explorer.Branch.SelectedChoice!.IsWorkingTree);
        Assert.False(explorer.IsViewingOtherBranch);

        // A project pinned to the branch when it was added (which Free may do once) opens on it, and goes back to the checkout.
        var projects = services.GetRequiredService<NorlaRix.Core.Abstractions.IProjectManager>();
        projects.Remove(explorer.Project!.Id);
        // The project is added again, pinned to feature, and opened directly with OpenAsync rather
        // than OpenFromStartupAsync.
        await Settle(explorer.OpenAsync(projects.Add(root, pinnedBranch: "feature")).ContinueWith(_ => true));
        Assert.Equal("feature", explorer.Branch.SelectedChoice!.Name);
        var overview = (OverviewTabViewModel)explorer.Tabs[0].Content;
        await Settle(overview.EnsureLoadedAsync().ContinueWith(_ => true));
        Assert.Equal("feature", overview.Overview!.Branch);
        // The overview reads the pinned branch, whose newest commit is "tax 25", not main's "tax
        // 19".
        Assert.Equal("tax 25", overview.Overview.RecentCommits[0].Message);
        Assert.Equal(Path.GetFileName(root), explorer.Files.Architecture.ProjectName);
        await Settle(explorer.BackToCheckoutCommand.ExecuteAsync(null).ContinueWith(_ => true));
        Assert.False(explorer.IsViewingOtherBranch);
        // Still one offer: opening a pinned branch and returning to the checkout do not prompt.
        Assert.Single(offers);

        // A folder that is no repository: the tab says so and there is no branch to pick.
        await OpenAlone(services, TestHost.Repo(new() { ["a.cs"] = "class A { }\n" }));
        // The same Git tab view model is reloaded for a folder where git was never initialised.
        await Settle(git.EnsureLoadedAsync().ContinueWith(_ => true));
        Assert.True(git.IsUnavailable);
        Assert.Equal(Loc.Get("Git_NotARepo"), git.UnavailableText);
        Assert.False(explorer.Branch.IsAvailable);
        window.Close();
    }

    [AvaloniaFact]
    public async Task ATerminalRunsInTheProjectFolderAndStartsTheAgentWiredToTheMcpServer()
    {
        if (!Environment.GetEnvironmentVariable("PATH")!.StartsWith(SemanticTests.Stubs))
            Environment.SetEnvironmentVariable("PATH", SemanticTests.Stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        // Reads the screen under its SyncRoot lock and joins its rows with newlines. Math.Max
        // turns any rune below 32 into a space; for example, an empty cell holding 0 prints as "
        // ".
        static string Text(NorlaRix.Core.Terminal.TerminalScreen screen)
        {
            lock (screen.SyncRoot)
                return string.Join("\n", Enumerable.Range(0, screen.Rows).Select(r => string.Concat(screen.Line(r).Select(c => char.ConvertFromUtf32(Math.Max(c.Rune, 32))))));
        }
        // Tries up to 500 times with 10 ms delays, about five seconds. It returns without failing
        // when time runs out, so the assertion that follows reports the failure.
        async Task Until(Func<bool> done)
        {
            for (var i = 0; i < 500 && !done(); i++) { Dispatcher.UIThread.RunJobs(); await Task.Delay(10); }
        }
        var root = TestHost.Repo(new() { ["a.cs"] = "class A { }\n" });

        // What the program registers on Linux: no pseudo-terminal, and the tab says so.
        using (var linux = App.BuildServiceProvider())
        {
            // The default provider registers no pseudo-terminal backend, so a new terminal is
            // refused and the panel shows the unsupported message.
            var panel = linux.GetRequiredService<TerminalPanelViewModel>();
            panel.NewTerminalCommand.Execute(null);
            Assert.Empty(panel.Terminals);
            Assert.Equal(Loc.Get("Terminal_Unsupported"), panel.StatusText);
        }

        // AddPipeTerminal registers the terminal backend from the PipeTerminal library on top of
        // the app's services.
        using var services = App.BuildServiceProvider(s => s.AddPipeTerminal());
        var explorer = await OpenAlone(services, root);
        // Tab index 7 is the terminal panel in this tab order.
        var terminals = (TerminalPanelViewModel)explorer.Tabs[7].Content;
        // The window is given an explicit 900 by 600 size for the terminal view to lay out in.
        var window = new Window { Width = 900, Height = 600, Content = new NorlaRix.Desktop.Views.Pages.ProjectExplorer.TerminalPanelView { DataContext = terminals } };
        window.Show();

        // A terminal opens in the project's folder and shows what its shell prints.
        terminals.NewTerminalCommand.Execute(null);
        var terminal = terminals.Terminals.Single();
        // The carriage return ends the line as Enter would, and $$ makes the shell print its own
        // process id, which is used below to check that closing ends it.
        terminal.Send(System.Text.Encoding.UTF8.GetBytes("echo hello; pwd; echo pid=$$\r"));
        await Until(() => Text(terminal.Screen).Contains("pid="));
        Assert.Contains("hello", Text(terminal.Screen));
        Assert.Contains(root, Text(terminal.Screen));

        // Start Claude Code: mcp.json names the MCP server beside the app, and the agent runs in the terminal.
        terminal.LaunchAgentCommand.Execute(null);
        await Until(() => Text(terminal.Screen).Contains("stand-in"));
        // Exactly one mcp.json is expected anywhere under the agent folder of the app's data root.
        var config = Directory.GetFiles(Path.Combine(NorlaRix.Core.Common.AppPaths.DataRoot, "agent"), "mcp.json", SearchOption.AllDirectories).Single();
        // Doubled backslashes are collapsed first, because JSON escapes each backslash in a
        // Windows path.
        Assert.Contains(Path.Combine(AppContext.BaseDirectory, "dallazo-mcp"), File.ReadAllText(config).Replace("\\\\", "\\"));
        // The settings.json written beside mcp.json carries a command that runs guard with --repo.
        Assert.Contains(" guard --repo ", File.ReadAllText(Path.Combine(Path.GetDirectoryName(config)!, "settings.json")));

        // Without the MCP server, the terminal says so and nothing is run.
        var server = Path.Combine(AppContext.BaseDirectory, "dallazo-mcp");
        // The server is moved aside to test the missing case, and the finally block moves it back
        // so later runs still find it.
        File.Move(server, server + ".away");
        try
        {
            terminal.LaunchAgentCommand.Execute(null);
            // The message is read right after the command with no wait, so it must reach the
            // screen during the command itself.
            Assert.Contains(Loc.Get("Terminal_AgentNoServer"), Text(terminal.Screen));
        }
        finally
        {
            File.Move(server + ".away", server);
        }

        // Closing it ends the shell.
        var shell = System.Diagnostics.Process.GetProcessById(int.Parse(System.Text.RegularExpressions.Regex.Match(Text(terminal.Screen), @"pid=(\d+)").Groups[1].Value));
        terminals.CloseTerminalCommand.Execute(terminal);
        Assert.Empty(terminals.Terminals);
        // HasExited is checked right after closing, so closing the terminal must wait for the
        // shell process to end.
        Assert.True(shell.HasExited);
        Assert.False(terminal.IsRunning);
        window.Close();
    }

    /// <summary>The upgrade offer a user would see, answered "not now" and recorded.</summary>
    private sealed class RecordedOffers(List<string> offers) : IUpgradePrompt
    {
        /// <summary>
        /// Records the offer's title and answers false, so the code under test always takes its
        /// declined path.
        /// </summary>
        public Task<bool> OfferAsync(string title, string message, string? confirmText = null)
        {
            offers.Add(title);
            return Task.FromResult(false);
        }
    }

    /// <summary>The folder picker a user would click through, answering with one folder.</summary>
    private sealed class PickedFolder(string path) : IFolderPicker
    {
        /// <summary>
        /// Answers at once with the given folder, whatever the title.
        /// </summary>
        public Task<FolderPick> PickAsync(string title) => Task.FromResult(FolderPick.At(path));
    }
}
