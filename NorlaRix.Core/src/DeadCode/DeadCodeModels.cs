/*
 * Enums that grade dead-code findings by confidence and name the evidence behind each.
 */
using NorlaRix.Core.Models;

namespace NorlaRix.Core.DeadCode;

public enum DeadCodeConfidence
{
    High,
    Medium,
    Low,
}

public enum DeadCodeEvidence
{
    NameNeverCalled,
    CallsResolveElsewhere,
}
