/*
 * Groups one agent launch's session ID, config directory, command line, MCP server path and guard
 * flag.
 */
namespace NorlaRix.Desktop.Services;

public sealed record AgentLaunchPlan(string SessionId, string ConfigDirectory,
    string CommandLine, string McpServerPath, bool GuardEnabled);
