/*
 * Two parallel enums with the same four members, classifying call-graph roles and pivots.
 */
using NorlaRix.Core.Models;

namespace NorlaRix.Core.CallGraph;

public enum HubRole
{
    Ordinary,
    Hub,
    Orchestrator,
    Both,
}

public enum PivotKind
{
    Ordinary,
    Hub,
    Orchestrator,
    Both,
}
