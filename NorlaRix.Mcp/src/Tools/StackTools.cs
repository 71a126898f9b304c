/*
 * Exposes one MCP tool, detect_stack, which takes a repository path, asks the session cache for
 * that repository's stack report, and serialises it through StackPayloads.
 */
using System.Collections.Generic;
using NorlaRix.Mcp.Payloads;
using NorlaRix.Mcp.Protocol;
using NorlaRix.Mcp.Session;
using NorlaRix.Core.Stacks;

namespace NorlaRix.Mcp.Tools;

public sealed class StackTools
{
    private readonly RepoSessionCache _repos;

    public StackTools(RepoSessionCache repos)
    {
        _repos = repos;
    }

    internal IReadOnlyList<ToolSpec> Tools =>
    [
        new("detect_stack", "Detect the tech stack: primary language, frameworks, the integration surfaces it "
                + "exposes (DesktopUi/WebUi/ApiServer/ApiClient/Database/MessageQueue/Cache/ObjectStorage/Auth/Jobs) "
                + "with evidence, the HTTP endpoints it EXPOSES + the ones it CONSUMES, ORM entities + "
                + "relations, page routes, request middleware, framework entry points, frontend state artifacts, "
                + "and CMS role (plugin/theme vs whole app). The 'what is this built with, and what does it "
                + "talk to' call.",
            SchemaBuilder.Schema(new { path = SchemaBuilder.RepoPath }, "path"),
            args => DetectStack(ToolArgs.ReqPath(args))),
    ];

    /// <summary>
    /// When the cache has no report for the path, StackReport.Empty is serialised instead. The
    /// caller then gets an empty report shape rather than a JSON null.
    /// </summary>
    internal string DetectStack(string path)
        => ToolJson.Json(StackPayloads.StackDto(_repos.Stack(path) ?? StackReport.Empty));
}
