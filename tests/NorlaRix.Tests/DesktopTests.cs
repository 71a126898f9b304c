using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Microsoft.Extensions.DependencyInjection;
using NorlaRix.Core.Settings;
using NorlaRix.Desktop;
using NorlaRix.Desktop.Localization;
using NorlaRix.Desktop.ViewModels;
using NorlaRix.Desktop.Views;
using NorlaRix.Desktop.Views.Pages;

[assembly: AvaloniaTestApplication(typeof(NorlaRix.Tests.DesktopTests))]

namespace NorlaRix.Tests;

/// <summary>The desktop app's window, built from its own composition root, under Avalonia's headless platform.</summary>
[Collection("Project registry")]
public class DesktopTests
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseSkia().UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });

    private static Control? PageView(MainWindow window) =>
        window.GetVisualDescendants().OfType<TransitioningContentControl>().Single().Presenter?.Child;

    [AvaloniaFact]
    public void TheMainWindowOpensOnTheDashboardAndEverySidebarEntryShowsItsPage()
    {
        using var services = App.BuildServiceProvider();
        LocalizationManager.SetLanguage(AppLanguage.English);
        var shell = services.GetRequiredService<MainShellViewModel>();
        var window = new MainWindow { DataContext = shell };
        window.Show();
        Dispatcher.UIThread.RunJobs();

        Assert.IsType<DashboardView>(PageView(window));
        Assert.Equal(["Dashboard", "Projects", "Settings", "Legend"], shell.NavItems.Select(i => i.Label));

        var views = new List<Control?>();
        foreach (var item in shell.NavItems)
        {
            item.NavigateCommand.Execute(null);
            Dispatcher.UIThread.RunJobs();
            Assert.Same(item.Target, shell.CurrentPage);
            Assert.True(item.IsActive);
            views.Add(PageView(window));
        }
        Assert.IsType<DashboardView>(views[0]);
        Assert.IsType<SettingsView>(views[2]);

        LocalizationManager.SetLanguage(AppLanguage.French);
        Assert.Equal("Tableau de bord", shell.NavItems[0].Label);
        window.Close();
    }

    [AvaloniaFact]
    public async Task AFolderGivenAtStartIsOpenedAndTheSidebarThenOpensQuickCards()
    {
        using var services = App.BuildServiceProvider();
        var projects = services.GetRequiredService<NorlaRix.Core.Abstractions.IProjectManager>();
        foreach (var p in projects.Projects.ToList()) projects.Remove(p.Id);
        var root = TestHost.Repo(new() { ["Shop/Order.cs"] = "namespace Shop;\npublic class Order { public int Total() => 1; }\n" });
        var shell = services.GetRequiredService<MainShellViewModel>();

        await shell.Explorer.OpenFromStartupAsync(root);
        Assert.Same(shell.Explorer, shell.CurrentPage);
        Assert.True(shell.HasProject);
        Assert.Contains(projects.Projects, p => p.Path == root);

        // With the project on screen a sidebar entry opens its quick card instead of leaving it.
        var dashboard = shell.NavItems[0];
        dashboard.NavigateCommand.Execute(null);
        Assert.True(shell.IsQuickPanelOpen);
        Assert.Same(shell.Explorer, shell.CurrentPage);
        dashboard.QuickPanel!.PromoteCommand.Execute(null);
        Assert.False(shell.IsQuickPanelOpen);
        Assert.Same(dashboard.Target, shell.CurrentPage);

        // The Free plan holds one project: a second folder is refused and nothing changes.
        var other = TestHost.Repo(new() { ["a.cs"] = "class A { }" });
        await shell.Explorer.OpenFromStartupAsync(other);
        Assert.DoesNotContain(projects.Projects, p => p.Path == other);
        Assert.Equal(root, shell.Explorer.Project!.Path);
    }
}
