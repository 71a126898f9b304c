/*
 * Picks one of two modes from the arguments. If the first argument is "guard", it hands the
 * remaining arguments and the console streams to GuardEntryPoint and returns that exit code
 * without building any services. Otherwise it registers file logging, the core services and the
 * platform module for the running OS, then the session cache, the tool classes and the server as
 * singletons, and runs McpServer until RunAsync completes.
 */
using Microsoft.Extensions.DependencyInjection;
using NorlaRix.Core.DependencyInjection;
using NorlaRix.Core.Guard;
using NorlaRix.Core.Linux.DependencyInjection;
using NorlaRix.Core.Mac.DependencyInjection;
using NorlaRix.Core.Windows.DependencyInjection;
using NorlaRix.Mcp.Protocol;
using NorlaRix.Mcp.Session;
using NorlaRix.Mcp.Tools;

namespace NorlaRix.Mcp;

/// <summary>
/// <c>dallazo-mcp</c>: with no arguments the MCP server over stdio; <c>guard …</c> is the agent's
/// PreToolUse hook. Only protocol lines go to stdout; the log goes to the <c>mcp</c> log file.
/// </summary>
public static class Program
{
    public static async Task<int> Main(string[] args)
    {
        // args[1..] drops "guard"; with "guard" alone it is an empty array.
        if (args.Length > 0 && args[0] == "guard")
            return GuardEntryPoint.Run(args[1..], Console.In, Console.Out, Console.Error);

        var services = new ServiceCollection();
        services.AddDallazoFileLogging("mcp");
        services.AddDallazoCore();
        if (OperatingSystem.IsWindows()) services.AddDallazoWindows();
        else if (OperatingSystem.IsMacOS()) services.AddDallazoMac();
        else if (OperatingSystem.IsLinux()) services.AddDallazoLinux();
        services.AddSingleton<RepoSessionCache>();
        services.AddSingleton<IndexingTools>();
        services.AddSingleton<ProjectTools>();
        services.AddSingleton<FileTools>();
        services.AddSingleton<SymbolTools>();
        services.AddSingleton<AnalysisTools>();
        services.AddSingleton<GraphTools>();
        services.AddSingleton<GitTools>();
        services.AddSingleton<StackTools>();
        services.AddSingleton<McpTools>();
        services.AddSingleton<McpServer>();

        // await using disposes the provider, and the disposable singletons it created, once the
        // server returns.
        await using var provider = services.BuildServiceProvider();
        await provider.GetRequiredService<McpServer>().RunAsync().ConfigureAwait(false);
        return 0;
    }
}
