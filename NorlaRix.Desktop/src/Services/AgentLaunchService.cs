using NorlaRix.Core.Common;
using NorlaRix.Core.Models;
using System;
using System.IO;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace NorlaRix.Desktop.Services;

/// <summary>
/// Builds the command line that starts the coding agent with our MCP server, a system prompt
/// and a search-guard hook, each session with its own folder of generated config.
/// </summary>
public sealed class AgentLaunchService : IAgentLaunchService
{
    /// <summary>The agent command line tool that is launched.</summary>
    private const string AgentCommand = "claude";

    /// <summary>
    /// One line, on purpose: it is passed on the agent's command line.
    /// </summary>
    public const string SystemPrompt = "This repository is indexed by NorlaRix, whose MCP server is available to you as the `dallazo` server. For questions about code STRUCTURE, prefer it over text search: mcp__dallazo__find_definition for 'where is X defined', mcp__dallazo__find_callers for 'who calls X', mcp__dallazo__find_references, mcp__dallazo__get_file_relationships for 'what depends on this file', mcp__dallazo__get_overview and mcp__dallazo__detect_stack to orient in an unfamiliar repository, and mcp__dallazo__find_dead_code / mcp__dallazo__find_pivots for what is unused or load-bearing. These return a declaration fully qualified with file:line, and every call site attributed to its enclosing method, which a text search cannot do. Keep using Grep and Glob for literals, comments, config keys, log messages and non-code files - those are what they are better at.";

    /// <summary>
    /// A session folder untouched for longer than this is deleted by PruneStale on the next launch.
    /// </summary>
    private static readonly TimeSpan StaleAfter = TimeSpan.FromDays(1);

    /// <summary>Root of the per-session folders of generated config.</summary>
    private static string AgentRoot => Path.Combine(AppPaths.DataRoot, "agent");

    /// <summary>
    /// State of the guard hook, shared by all sessions, so it is never pruned with them.
    /// </summary>
    private static string GuardStateRoot => Path.Combine(AgentRoot, "guard");

    public AgentLaunchOutcome Prepare(string projectPath, InstalledShell shell)
    {
        string? server = ResolveMcpServer();
        if (server is null)
        {
            return new AgentLaunchOutcome(null, Loc("Terminal_AgentNoServer"));
        }

        try
        {
            // Pruning runs before the new folder is created, so a fresh session is never a
            // candidate; a failed prune never stops the launch.
            PruneStale();

            // Unguessable folder name: a fixed one lets a second window's settings.json land on top of the first's.
            string sessionId = Guid.NewGuid().ToString("N")[..12];
            string sessionDir = Path.Combine(AgentRoot, sessionId);
            Directory.CreateDirectory(sessionDir);

            string mcpConfig = Path.Combine(sessionDir, "mcp.json");
            // UTF-8 without a byte order mark, so the file starts directly with the opening brace.
            File.WriteAllText(
                mcpConfig,
                McpConfigJson(server),
                new UTF8Encoding(false));

            string settings = Path.Combine(sessionDir, "settings.json");
            File.WriteAllText(
                settings,
                SettingsJson(server, projectPath, GuardStateRoot),
                new UTF8Encoding(false));

            // The launch command is quoted for the chosen shell, while the hook command inside
            // settings.json is quoted for the host platform's shell.
            AgentShellSyntax syntax = SyntaxFor(shell);
            var command = new StringBuilder(AgentCommand);
            command.Append(" --mcp-config ").Append(Quote(mcpConfig, syntax));
            // The prompt goes through the same quoting as the paths, so its apostrophes and
            // backticks reach the agent unchanged.
            command.Append(" --append-system-prompt ").Append(Quote(SystemPrompt, syntax));
            command.Append(" --settings ").Append(Quote(settings, syntax));

            // The session id is handed back so Cleanup can remove exactly this folder later.
            var plan = new AgentLaunchPlan(sessionId, sessionDir, command.ToString(), server, true);
            return new AgentLaunchOutcome(plan, null);
        }
        catch (Exception ex)
        {
            // Any failure while writing config becomes a message rather than an exception, and no
            // plan is returned.
            return new AgentLaunchOutcome(null, ex.Message);
        }
    }

    public void Cleanup(string? sessionId)
    {
        // Null or empty would make the path the agent root itself, and deleting that would remove
        // every session and the guard state.
        if (string.IsNullOrEmpty(sessionId))
        {
            return;
        }
        TryDelete(Path.Combine(AgentRoot, sessionId));
    }

    /// <summary>
    /// The MCP server executable shipped beside this application.
    /// </summary>
    public string? ResolveMcpServer() => SiblingExecutable.Resolve("dallazo-mcp", "NorlaRix.Mcp", true);

    /// <summary>Our MCP server and nothing else.</summary>
    private static string McpConfigJson(string serverPath) =>
        "{\r\n" +
        "  \"mcpServers\": {\r\n" +
        "    \"dallazo\": {\r\n" +
        "      \"command\": " + JsonString(serverPath) + ",\r\n" +
        "      \"args\": [],\r\n" +
        "      \"alwaysLoad\": true\r\n" +
        "    }\r\n" +
        "  }\r\n" +
        "}";

    /// <summary>
    /// The agent settings with the guard hook, quoted for the host platform's shell.
    /// </summary>
    internal static string SettingsJson(string serverPath, string projectPath, string stateDir) =>
        SettingsJson(serverPath, projectPath, stateDir, HostShellSyntax);

    /// <summary>
    /// Every command in the hook quoted for the shell that runs it.
    /// </summary>
    internal static string SettingsJson(
        string serverPath,
        string projectPath,
        string stateDir,
        AgentShellSyntax syntax) =>
        "{\r\n" +
        "  \"hooks\": {\r\n" +
        "    \"PreToolUse\": [\r\n" +
        "      {\r\n" +
        "        \"matcher\": \"Grep|Glob\",\r\n" +
        "        \"hooks\": [\r\n" +
        "          {\r\n" +
        "            \"type\": \"command\",\r\n" +
        "            \"command\": " +
        JsonString(
            $"{Quote(serverPath, syntax)} guard " +
            $"--repo {Quote(projectPath, syntax)} --state {Quote(stateDir, syntax)}") +
        ",\r\n" +
        "            \"timeout\": 3\r\n" +
        "          }\r\n" +
        "        ]\r\n" +
        "      }\r\n" +
        "    ]\r\n" +
        "  }\r\n" +
        "}";

    /// <summary>
    /// Produces a quoted JSON string literal, quotes included, ready to splice into the hand-built
    /// documents.
    /// </summary>
    private static string JsonString(string value) =>
        // The encoder escapes backslash - the separator in every Windows path here.
        JsonSerializer.Serialize(value);

    /// <summary>
    /// The quoting syntax of the shell the agent command is typed into.
    /// </summary>
    public static AgentShellSyntax SyntaxFor(InstalledShell shell) =>
        // By identity, not by executable name.
        shell.Id switch
        {
            "pwsh" or "powershell" => AgentShellSyntax.PowerShell,
            "cmd" => AgentShellSyntax.Cmd,
            _ => AgentShellSyntax.Posix,
        };

    /// <summary>The quoting syntax of the host platform's default shell.</summary>
    internal static AgentShellSyntax HostShellSyntax =>
        OperatingSystem.IsWindows() ? AgentShellSyntax.Cmd : AgentShellSyntax.Posix;

    /// <summary>
    /// Unknown syntaxes get the value back unquoted.
    /// </summary>
    public static string Quote(string value, AgentShellSyntax syntax) => syntax switch
    {
        AgentShellSyntax.Posix =>
            // Single quotes are literal in POSIX sh; the only thing to escape is the quote itself.
            "'" + value.Replace("'", @"'\''", StringComparison.Ordinal) + "'",
        AgentShellSyntax.PowerShell =>
            // PowerShell escapes by doubling.
            "'" + value.Replace("'", "''", StringComparison.Ordinal) + "'",
        AgentShellSyntax.Cmd =>
            // Removed rather than escaped: cmd has no backslash convention for quotes.
            "\"" + value.Replace("\"", string.Empty, StringComparison.Ordinal) + "\"",
        _ => value,
    };

    private static void PruneStale()
    {
        // Nothing to prune before the first launch has created the root.
        if (!Directory.Exists(AgentRoot))
        {
            return;
        }
        try
        {
            // Folders are compared by last write time in UTC, so a folder older than one day is
            // removed.
            DateTime cutoff = DateTime.UtcNow - StaleAfter;
            foreach (string dir in Directory.EnumerateDirectories(AgentRoot))
            {
                // The shared guard state is never pruned.
                if (!string.Equals(dir, GuardStateRoot, StringComparison.OrdinalIgnoreCase) &&
                    Directory.GetLastWriteTimeUtc(dir) < cutoff)
                {
                    // Each deletion fails on its own, so one locked folder does not stop the rest.
                    TryDelete(dir);
                }
            }
        }
        catch
        {
            // Housekeeping only - an entry briefly in use is not worth failing a launch over.
        }
    }

    private static void TryDelete(string dir)
    {
        try
        {
            if (Directory.Exists(dir))
            {
                // Recursive, since each session folder holds the two generated files.
                Directory.Delete(dir, recursive: true);
            }
        }
        catch
        {
            // See PruneStale.
        }
    }

    private static string Loc(string key) => Localization.Loc.Get(key);
}
