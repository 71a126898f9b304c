using NorlaRix.Core.Models;
using NorlaRix.Core.Stacks.Config;

namespace NorlaRix.Core.Stacks;

/// <summary>
/// Shared deterministic helpers for the stack scan.
///
/// <see cref="FoldConfig"/> turns a runtime-config scan into ranked evidence and
/// structured technology records, so it lands in the same accumulator as framework
/// dependencies.
/// </summary>
internal static class StackShared
{
    /// <summary>Forward the runtime-config evidence into the stack accumulator: one
    /// database line per database target, one surface line per cache/queue target, and a
    /// structured technology record for each (its engine / product).
    /// </summary>
    public static void FoldConfig(SurfaceAccumulator acc, ConfigFindings config)
    {
        // Each database yields two records: a ranked evidence line naming where it runs, and a
        // technology record carrying the engine, its config source, host and port.
        foreach (var database in config.Databases)
        {
            // A missing host leaves just the engine name, e.g. "postgres"; with a host it reads
            // "postgres @ db1".
            var where = database.Host is null ? database.Engine : $"{database.Engine} @ {database.Host}";
            acc.Add(ProjectSurface.Database, Confidence.High, "config: " + where);
            acc.Technology(ProjectSurface.Database, database.Engine, TechnologyRole.Engine, Confidence.High, "config: " + database.Source, database.Host, database.Port);
        }

        foreach (var service in config.Services)
        {
            // Only cache and message-queue services are folded; a service on any other surface
            // gets no role and is skipped entirely.
            var role = service.Surface == ProjectSurface.Cache ? "cache" : service.Surface == ProjectSurface.MessageQueue ? "queue" : null;
            if (role is not null)
            {
                acc.Add(service.Surface, Confidence.High, $"config: {service.Product} ({role})");
                acc.Technology(service.Surface, service.Product, TechnologyRole.Engine, Confidence.High, "config: " + service.Source, service.Host, service.Port);
            }
        }
    }

}
