using NorlaRix.Core.Abstractions;
using NorlaRix.Core.Models;
using NorlaRix.Core.Stacks;

namespace NorlaRix.Core.Frameworks;

/// <summary>
/// The stack-independent framework entry points: the entry, router and lifecycle vocabulary
/// every stack catalog declares (<see cref="StackSymbolOverlay"/> over no report), route and
/// handler decorators (FastAPI, Flask, Django, ASP.NET, Spring), Python's dunder methods and
/// Go's <c>init</c>, which the runtime calls.
/// </summary>
public sealed class FrameworkEntryPointDetector : IFrameworkEntryPointDetector
{
    /// <summary>Decorator and attribute names, last segment, that register a handler with its framework.</summary>
    private static readonly HashSet<string> HandlerMarkers = new(StringComparer.OrdinalIgnoreCase)
    {
        "route", "get", "post", "put", "delete", "patch", "head", "options", "websocket",
        "api_view", "action", "receiver", "task", "shared_task", "command",
        "HttpGet", "HttpPost", "HttpPut", "HttpDelete", "HttpPatch",
        "GetMapping", "PostMapping", "PutMapping", "DeleteMapping", "PatchMapping", "RequestMapping",
        "EventListener", "Scheduled", "Bean",
    };

    private static readonly StackSymbolOverlay Catalogs = StackSymbolOverlay.From(null);

    public bool IsEntryPoint(CodeSymbol symbol)
    {
        if (Catalogs.IsFrameworkEntryPoint(symbol)) return true;
        if (symbol.Annotations.Any(a => HandlerMarkers.Contains(StackSymbolOverlay.AnnotationName(a)))) return true;
        if (symbol.Language == "Python" && symbol.Name.Length > 4 && symbol.Name.StartsWith("__") && symbol.Name.EndsWith("__")) return true;
        return symbol.Language == "Go" && symbol.Name == "init";
    }
}
