/*
 * Holds what a PHP module writes into: a surface accumulator, two endpoint lists, middleware and
 * data entities, each created empty.
 */
using NorlaRix.Core.Models;

namespace NorlaRix.Core.Stacks.Php;

internal sealed class PhpModuleResult
{
    public SurfaceAccumulator Surfaces { get; } = new();
    public List<Endpoint> Endpoints { get; } = new();
    public List<Endpoint> Consumed { get; } = new();
    public List<MiddlewareInfo> Middleware { get; } = new();
    public List<DataEntity> Entities { get; } = new();
}
