/*
 * Flattens a StackReport into an anonymous object for tool output, turning each nested record list
 * into small objects with lowercase keys. The surfaces value and each entity relation go out as
 * their ToString text. Frameworks, evidence, technologies and entry points pass through unchanged.
 */
using NorlaRix.Core.Stacks;

namespace NorlaRix.Mcp.Payloads;

/// <summary>Payload for a stack report: detection, contract, anatomy and the CMS role.</summary>
internal static class StackPayloads
{
    /// <summary>
    /// The null-conditional makes cms null when the report has no Cms.
    /// </summary>
    internal static object StackDto(StackReport r) => new
    {
        language = r.Language,
        frameworks = r.Frameworks,
        surfaces = r.Surfaces.ToString(),
        evidence = r.Evidence,
        endpoints = r.Endpoints.Select(e => new { method = e.HttpMethod, route = e.Route, handler = e.Handler, file = e.SourceFile }),
        consumedEndpoints = r.ConsumedEndpoints.Select(e => new { method = e.HttpMethod, route = e.Route, file = e.SourceFile }),
        pageRoutes = r.PageRoutes.Select(p => new { path = p.Path, component = p.Component, framework = p.Framework, file = p.SourceFile }),
        entities = r.Entities.Select(e => new { name = e.Name, source = e.Source, fields = e.Fields, relations = e.Relations.Select(x => x.ToString()), file = e.SourceFile }),
        middleware = r.Middleware.Select(m => new { name = m.Name, scope = m.Scope, framework = m.Framework, file = m.SourceFile }),
        technologies = r.Technologies,
        entryPoints = r.EntryPoints,
        stateArtifacts = r.StateArtifacts.Select(s => new { kind = s.Kind, name = s.Name, library = s.Library, file = s.File }),
        cms = r.Cms?.Label,
    };
}
