/*
 * Boots the desktop app. On a classic desktop lifetime it builds one dependency-injection
 * container and applies the stored theme, language and auto-reindex settings. It then starts the
 * background services and creates the main window around the shell view model. Services that need
 * a parent window receive it right after it is constructed. Paths from the OS arrive either as
 * command-line arguments or as later file-activation events; each is checked and posted to the
 * project explorer. Menu handlers use the same container through the provider field, which stays
 * null outside the desktop branch and is disposed on exit.
 */
using NorlaRix.Core;
using NorlaRix.Core.Abstractions;
using NorlaRix.Core.DependencyInjection;
using NorlaRix.Core.Linux.DependencyInjection;
using NorlaRix.Core.Mac.DependencyInjection;
using NorlaRix.Core.Storage;
using NorlaRix.Core.Watching;
using NorlaRix.Core.Windows.DependencyInjection;
using NorlaRix.Desktop.Services;
using NorlaRix.Desktop.Services.Live;
using NorlaRix.Desktop.ViewModels;
using NorlaRix.Desktop.ViewModels.Pages;
using NorlaRix.Semantic;
using NorlaRix.Desktop.Views;
using NorlaRix.Desktop.Views.Quick;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Platform.Storage;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace NorlaRix.Desktop
{
    /// <summary>
    /// Composition root. Wires Core + platform services through DI and
    /// boots the Avalonia shell.
    /// </summary>
    public partial class App : Avalonia.Application
    {
        /// <summary>
        /// Assigned only in the desktop-lifetime branch, so menu handlers must null-check it.
        /// Disposing it on exit also disposes the disposable services it created.
        /// </summary>
        private ServiceProvider? _provider;

        public override void Initialize() => AvaloniaXamlLoader.Load(this);

        public override void OnFrameworkInitializationCompleted()
        {
            if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            {
                // Every lookup below goes through this one container, so singletons such as the
                // shell and the window-bound services are the same instances the rest of the app
                // receives.
                _provider = BuildServiceProvider();

                var themes = _provider.GetRequiredService<ThemeManager>();
                // Called before any window is constructed, so the main window starts with the
                // chosen theme.
                themes.ApplyInitial();

                var settings = _provider.GetRequiredService<ISettingsStore>().Load();
                Localization.LocalizationManager.SetLanguage(settings.Language);
                _provider.GetRequiredService<IFileWatcher>().Enabled = settings.AutoReindex;
                _provider.GetRequiredService<ILogger<App>>().LogInformation(
                    "NorlaRix started — theme {Theme}, language {Language}, auto-reindex {AutoReindex}",
                    settings.Theme, settings.Language, settings.AutoReindex);
                // Start the heartbeat and restore the account session.
                _provider.GetRequiredService<IHeartbeatService>();
                // The restore task is discarded, so startup does not wait for it and nothing here
                // observes its exceptions.
                _ = _provider.GetRequiredService<IAuthService>().RestoreFromStoreAsync();

                var shell = _provider.GetRequiredService<MainShellViewModel>();
                var window = new MainWindow { DataContext = shell };
                // Anchor the native "Open folder" picker to the window.
                _provider.GetRequiredService<FolderPicker>().Target = window;
                // These services are singletons created before the window exists, so the window
                // cannot be injected and is assigned as a property instead.
                _provider.GetRequiredService<ProjectCreationService>().Owner = window;
                _provider.GetRequiredService<ConfirmationService>().Owner = window;
                _provider.GetRequiredService<FeedbackPromptService>().Owner = window;

                // Resolve the control hub eagerly so it is alive from startup,
                // not only after first navigation.
                _provider.GetRequiredService<ProjectExplorerViewModel>();
                var live = _provider.GetRequiredService<LiveBridge>();
                // Restores a minimized window to Normal first, so Show and Activate bring it back
                // at its regular size.
                live.WindowActivator = () =>
                {
                    if (window.WindowState == WindowState.Minimized)
                    {
                        window.WindowState = WindowState.Normal;
                    }

                    window.Show();
                    window.Activate();
                };
                // Started only after WindowActivator is assigned, so the bridge can reach the
                // window from its first request.
                live.Start();
                _provider.GetRequiredService<IndexSweeper>().Start();
                // Seed/refresh the bundled demo in the background.
                _ = Task.Run(() => _provider.GetRequiredService<DemoProjectService>().ReconcileAsync());
                desktop.MainWindow = window;
                // Closing the last window shuts the app down.
                desktop.ShutdownMode = ShutdownMode.OnLastWindowClose;
                // Shutdown is posted to the UI thread so it runs there, whichever thread raises
                // the event.
                _provider.GetRequiredService<IUpdateService>().ShutdownRequested +=
                    () => Avalonia.Threading.Dispatcher.UIThread.Post(() => desktop.Shutdown());

                // "Open with / drop on icon" passes the project folder as an arg.
                var startupPath = StartupPath(desktop.Args);
                if (startupPath is not null)
                {
                    // OpenFromStartup only posts work, so the project opens after this method
                    // finishes and the window is assigned.
                    OpenFromStartup(startupPath);
                }

                // File opens can also arrive as FileActivatedEventArgs, both
                // while the app is running and on a cold start.
                if (TryGetFeature(typeof(IActivatableLifetime)) is IActivatableLifetime activatable)
                {
                    activatable.Activated += (_, e) =>
                    {
                        if (e is not FileActivatedEventArgs f)
                        {
                            return;
                        }

                        // Picks the first activated item that has a local path; items without one
                        // are skipped. The result then passes through StartupPath, so a missing
                        // path, or one starting with '-', is dropped just like a bad argv entry.
                        var local = f.Files.Select(x => x.TryGetLocalPath()).FirstOrDefault(p => !string.IsNullOrWhiteSpace(p));
                        var path = StartupPath(local is null ? null : new[] { local });
                        if (path is not null)
                        {
                            OpenFromStartup(path);
                        }
                    };
                }

                // By this point the provider is non-null, because this handler is attached only
                // inside the branch that builds it.
                desktop.Exit += (_, _) => _provider?.Dispose();
            }

            base.OnFrameworkInitializationCompleted();
        }

        /// <summary>
        /// Tray → Settings / License. Routed through the shell's navigation
        /// API instead of swapping the view directly.
        /// </summary>
        private void OnMenuSettings(object? sender, EventArgs e) =>
            NavigateFromMenu(p => p.GetRequiredService<SettingsViewModel>());

        private void OnMenuLicense(object? sender, EventArgs e) =>
            NavigateFromMenu(p => p.GetRequiredService<LicenseViewModel>());

        /// <summary>
        /// The page is built by a callback that receives the provider. Nothing is resolved when the
        /// container does not exist, and the field is read once into a local.
        /// </summary>
        private void NavigateFromMenu(Func<IServiceProvider, object> page)
        {
            var provider = _provider;
            if (provider is null)
            {
                return;
            }

            provider.GetRequiredService<MainShellViewModel>().GoTo(page(provider));
        }

        /// <summary>First existing file-or-folder arg (ignores the OS's stray flags).</summary>
        private static string? StartupPath(string[]? args)
        {
            // Only the first argument not starting with '-' is considered. For {"-psn_0_1",
            // "/home/u/proj"} the result is "/home/u/proj". If that first candidate does not
            // exist, the result is null even when later arguments would exist. An empty-string
            // argument is picked and then rejected by the whitespace check.
            var path = args?.FirstOrDefault(a => !a.StartsWith('-'));
            if (string.IsNullOrWhiteSpace(path))
            {
                return null;
            }

            try
            {
                // GetFullPath resolves relative arguments against the current directory. Any
                // exception, such as one caused by invalid path characters, yields null instead of
                // failing startup.
                var full = Path.GetFullPath(path);
                return Directory.Exists(full) || File.Exists(full) ? full : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Hands an OS open (file activation, argv) to the control hub.
        /// Posted at Background so the main shell is rendered first.
        /// </summary>
        private void OpenFromStartup(string path)
        {
            // The null-forgiving operator relies on every caller running after the provider is
            // built. The async result is discarded by Post, so open failures are not observed
            // here.
            Avalonia.Threading.Dispatcher.UIThread.Post(
                () => _provider!.GetRequiredService<ProjectExplorerViewModel>().OpenFromStartupAsync(path),
                Avalonia.Threading.DispatcherPriority.Background);
        }

        /// <summary>
        /// Registers Core, platform and desktop services and builds the container.
        /// </summary>
        internal static ServiceProvider BuildServiceProvider(Action<ServiceCollection>? configure = null)
        {
            // Registrations are added in order. The configure callback runs last, after the Core,
            // platform and desktop registrations.
            var services = new ServiceCollection();
            services.AddDallazoFileLogging("app");
            services.AddDallazoCore();
            // Exactly one platform module is added on Windows, macOS or Linux, and none on any
            // other OS.
            if (OperatingSystem.IsWindows())
            {
                services.AddDallazoWindows();
            }
            else if (OperatingSystem.IsMacOS())
            {
                services.AddDallazoMac();
            }
            else if (OperatingSystem.IsLinux())
            {
                services.AddDallazoLinux();
            }
            services.AddSingleton<ThemeManager>();
            services.AddSingleton<INavigationService, NavigationService>();
            services.AddSingleton<FolderPicker>();
            // The interface resolves through the concrete singleton. Setting Target on
            // FolderPicker at startup is therefore seen by every consumer of IFolderPicker, and
            // the same holds for the pairs that follow.
            services.AddSingleton<IFolderPicker>(sp => sp.GetRequiredService<FolderPicker>());
            services.AddSingleton<ProjectCreationService>();
            services.AddSingleton<IProjectCreationService>(sp => sp.GetRequiredService<ProjectCreationService>());
            services.AddSingleton<ConfirmationService>();
            services.AddSingleton<IConfirmationService>(sp => sp.GetRequiredService<ConfirmationService>());
            services.AddTransient<FeedbackViewModel>();
            // The delegate is a singleton but returns a new transient FeedbackViewModel on each
            // call, so each prompt gets fresh state.
            services.AddSingleton<Func<FeedbackViewModel>>(sp => () => sp.GetRequiredService<FeedbackViewModel>());
            services.AddSingleton<FeedbackPromptService>();
            services.AddSingleton<IFeedbackPrompt>(sp => sp.GetRequiredService<FeedbackPromptService>());
            services.AddDallazoSemantic();
            services.AddSingleton<SemanticScopeGate>();
            services.AddSingleton<ISemanticPrompt, SemanticPrompt>();
            services.AddSingleton<IProjectRemovalService, ProjectRemovalService>();
            services.AddSingleton<IUpgradePrompt, UpgradePromptService>();
            services.AddSingleton<AppScopeGate>();
            services.AddSingleton<BranchScopeGate>();
            services.AddSingleton<LiveBridge>();
            services.AddSingleton<IndexSweeper>();
            services.AddSingleton<DemoProjectService>();
            services.AddTransient<ProjectEditorViewModel>();
            // Same pattern as the feedback factory: each call builds a new transient editor.
            services.AddSingleton<Func<ProjectEditorViewModel>>(
                sp => () => sp.GetRequiredService<ProjectEditorViewModel>());
            services.AddSingleton<OverviewTabViewModel>();
            services.AddSingleton<SymbolsTabViewModel>();
            services.AddSingleton<FileExplorerViewModel>();
            services.AddSingleton<ArchitectureViewModel>();
            services.AddSingleton<FeaturesViewModel>();
            services.AddSingleton<SurfacesViewModel>();
            services.AddSingleton<FilesAppScopeViewModel>();
            services.AddSingleton<FilesTabViewModel>();
            services.AddSingleton<NodePanelViewModel>();
            services.AddSingleton<RelationshipsTabViewModel>();
            services.AddSingleton<PivotsTabViewModel>();
            services.AddSingleton<DeadCodeTabViewModel>();
            services.AddSingleton<ChecksViewModel>();
            services.AddSingleton<ImproveTabViewModel>();
            services.AddSingleton<GitTabViewModel>();
            services.AddSingleton<IAgentLaunchService, AgentLaunchService>();
            services.AddSingleton<TerminalPanelViewModel>();
            services.AddSingleton<IUpdateService, Services.Updates.NetSparkleUpdateService>();
            services.AddSingleton<ProjectExplorerViewModel>();
            services.AddSingleton<DashboardViewModel>();
            services.AddSingleton<ProjectsViewModel>();
            services.AddSingleton<SettingsViewModel>();
            services.AddSingleton<LicenseViewModel>();
            services.AddSingleton<HelpViewModel>();
            services.AddSingleton<MainShellViewModel>();
            // Runs after every default registration. With
            // Microsoft.Extensions.DependencyInjection, a later registration of the same service
            // is the one returned by GetRequiredService, so callers can override defaults here.
            configure?.Invoke(services);
            return services.BuildServiceProvider();
        }
    }
}
