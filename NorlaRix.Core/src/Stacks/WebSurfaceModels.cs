using NorlaRix.Core.Models;

namespace NorlaRix.Core.Stacks;

/// <summary>
/// How much trust an observation carries, because the three things this feature says are
/// not the same kind of claim.
///
/// A route string is read *in* the source, so it is as true as the file. An HTTP client is
/// a *reading* — the destination is a string literal or missing, and the service it really
/// means is somewhere else. And which <i>application</i> a page belongs to is an
/// *inference*, which is why that one is not a field on <see cref="ServerPage"/> at all but
/// a label computed for display.
/// </summary>
public enum Confidence
{
    /// <summary>
    /// Declared lowest first, so comparisons read from weakest to strongest.
    /// </summary>
    Low,
    Medium,
    High,
}

/// <summary>
/// Handler: found at the code that serves it; RouteTable: found in a routing table.
/// </summary>
public enum EndpointOrigin
{
    Handler,
    RouteTable,
}

/// <summary>
/// Where a page route was found: a page itself, or a row in the application's own
/// routing table.
/// </summary>
public enum PageRouteOrigin
{
    Page,
    RouteTable,
}
