/*
 * Exposes one argument-free MCP tool that loads the registered projects from IProjectStore and
 * returns each one's id, name, path, language and framework as JSON.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using NorlaRix.Core.Abstractions;
using NorlaRix.Mcp.Protocol;

namespace NorlaRix.Mcp.Tools;

public sealed class ProjectTools
{
    private readonly IProjectStore _projects;

    public ProjectTools(IProjectStore projects)
    {
        _projects = projects;
    }

    internal IReadOnlyList<ToolSpec> Tools =>
    [
        new("list_projects", "List the repositories registered in NorlaRix.",
            SchemaBuilder.Schema(new { }),
            _ => ListProjects()),
    ];

    /// <summary>
    /// Each call reloads the project store rather than keeping a copy.
    /// </summary>
    internal string ListProjects() => ToolJson.Json(
        _projects.Load().Select(p => new { p.Id, p.Name, p.Path, p.Language, p.Framework }));
}
