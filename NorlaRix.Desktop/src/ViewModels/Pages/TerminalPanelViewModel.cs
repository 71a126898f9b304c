using System.Collections.ObjectModel;
using System.Text;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NorlaRix.Core.Abstractions;
using NorlaRix.Core.Models;
using NorlaRix.Core.Terminal;
using NorlaRix.Desktop.Localization;
using NorlaRix.Desktop.Services;

namespace NorlaRix.Desktop.ViewModels.Pages;

/// <summary>
/// The Terminal tab: terminals opened in the project's folder with the shell and font size from
/// Settings, the front one first; each can start the coding agent wired to this project's tools.
/// </summary>
public sealed partial class TerminalPanelViewModel(
    ITerminalSessionFactory terminals, IShellCatalog shells, ISettingsStore settings,
    IWorkspaceService workspace, IAgentLaunchService agent) : PageViewModelBase
{
    public ObservableCollection<TerminalInstanceViewModel> Terminals { get; } = new();

    /// <summary>Why no terminal can open, or empty when one can.</summary>
    public string StatusText => Why(shells.Resolve(settings.Load().DefaultShell));

    private string Why(InstalledShell? shell) =>
        !terminals.IsSupported ? Loc.Get("Terminal_Unsupported")
        : workspace.CurrentSourcePath is null ? Loc.Get("Terminal_NoProject")
        : shell is null ? Loc.Get("Terminal_NoShell")
        : string.Empty;

    /// <summary>Opens a terminal in the project's folder and brings it to the front.</summary>
    [RelayCommand]
    private void NewTerminal()
    {
        var saved = settings.Load();
        var shell = shells.Resolve(saved.DefaultShell);
        OnPropertyChanged(nameof(StatusText));
        if (Why(shell).Length > 0) return;
        Terminals.Insert(0, new TerminalInstanceViewModel(terminals, shell, workspace.CurrentSourcePath!, saved.TerminalFontSize, agent));
    }

    [RelayCommand]
    private void BringToFront(TerminalInstanceViewModel? terminal)
    {
        if (terminal is null || Terminals.IndexOf(terminal) <= 0) return;
        Terminals.Move(Terminals.IndexOf(terminal), 0);
    }

    /// <summary>Closes a terminal and ends its shell.</summary>
    [RelayCommand]
    private void CloseTerminal(TerminalInstanceViewModel? terminal)
    {
        if (terminal is null) return;
        Terminals.Remove(terminal);
        terminal.Dispose();
    }
}

/// <summary>One terminal: the shell's session, the screen its output is played onto, and its title.</summary>
public sealed partial class TerminalInstanceViewModel : ObservableObject, IDisposable
{
    private readonly InstalledShell _shell;
    private readonly string _folder;
    private readonly IAgentLaunchService _agent;
    private readonly ITerminalSession _session;
    private readonly TerminalEmulator _emulator;
    private string? _agentSession;

    public TerminalInstanceViewModel(ITerminalSessionFactory factory, InstalledShell shell, string folder, double fontSize, IAgentLaunchService agent)
    {
        _shell = shell;
        _folder = folder;
        _agent = agent;
        FontSize = fontSize;
        Screen = new TerminalScreen(80, 24);
        _emulator = new TerminalEmulator(Screen, Send);
        _emulator.TitleChanged += (_, title) => Dispatcher.UIThread.Post(() => Title = title ?? DefaultTitle);
        _title = DefaultTitle;
        _session = factory.Start(new TerminalStartInfo(shell.ExecutablePath, shell.DefaultArgs, folder, Screen.Columns, Screen.Rows), OnOutput);
        _session.Exited += (_, _) => Dispatcher.UIThread.Post(() => IsRunning = false);
    }

    public TerminalScreen Screen { get; }

    public double FontSize { get; }

    [ObservableProperty]
    private string _title;

    [ObservableProperty]
    private bool _isRunning = true;

    private string DefaultTitle => $"{_shell.DisplayName} · {Path.GetFileName(_folder.TrimEnd('/', '\\'))}";

    private void OnOutput(object? sender, TerminalOutputEventArgs e)
    {
        lock (Screen.SyncRoot) _emulator.Feed(e.Data.AsSpan(0, e.Count));
    }

    /// <summary>Keys and answers to the shell.</summary>
    public void Send(byte[] bytes)
    {
        if (_session.IsRunning) _session.Write(bytes);
    }

    public void Resize(int columns, int rows)
    {
        if (columns < 2 || rows < 2) return;
        lock (Screen.SyncRoot) Screen.Resize(columns, rows);
        _session.Resize(columns, rows);
    }

    /// <summary>
    /// Starts the coding agent in this terminal, wired to the MCP server built beside the app and
    /// its guard hook; says so in the terminal when the server can't be found.
    /// </summary>
    [RelayCommand]
    private void LaunchAgent()
    {
        var outcome = _agent.Prepare(_folder, _shell);
        if (outcome.Plan is not { } plan)
        {
            var note = Encoding.UTF8.GetBytes("\r\n" + outcome.Error + "\r\n");
            lock (Screen.SyncRoot) _emulator.Feed(note);
            return;
        }
        _agent.Cleanup(_agentSession);
        _agentSession = plan.SessionId;
        Send(Encoding.UTF8.GetBytes(plan.CommandLine + "\r"));
    }

    public void Dispose()
    {
        _session.Dispose();
        IsRunning = false;
        _agent.Cleanup(_agentSession);
    }
}
