/*
 * Maps symbols, references and call sites to anonymous objects with short lowercase keys for tool
 * results. Each one is a direct field-by-field projection with no filtering or lookup.
 */
using NorlaRix.Core.CallGraph;
using NorlaRix.Core.Models;

namespace NorlaRix.Mcp.Payloads;

/// <summary>Payloads for symbols, references and call sites; enums are sent as their names.</summary>
internal static class SymbolPayloads
{
    /// <summary>
    /// line and endLine carry the symbol's span as StartLine and EndLine.
    /// </summary>
    internal static object Sym(CodeSymbol s) => new
    {
        name = s.Name,
        fullName = s.FullName,
        kind = s.Kind.ToString(),
        container = s.ContainerFullName,
        file = s.FilePath,
        line = s.StartLine,
        endLine = s.EndLine,
        signature = s.Signature,
        language = s.Language,
    };

    internal static object Ref(SymbolReference r) => new
    {
        name = r.TargetName,
        file = r.FilePath,
        line = r.Line,
        from = r.FromSymbolFullName,
        snippet = r.Snippet,
    };

    internal static object Site(CallSite c) => new
    {
        name = c.Name,
        fullName = c.SymbolFullName,
        file = c.FilePath,
        line = c.Line,
        snippet = c.Snippet,
        ambiguous = c.IsAmbiguous,
    };
}
