namespace NorlaRix.Core.Stacks;

/// <summary>A server entry point — an HTTP verb bound to a route, handled by a rule.</summary>
/// <param name="HttpMethod">The verb as written — never normalised.</param>
/// <param name="Route">Resolved to literal text where resolvable, left symbolic where not.</param>
/// <param name="Handler">The receiving rule, kind-qualified by the extractor.</param>
/// <param name="SourceFile">The dispatch site — never the handler's file.</param>
/// <remarks>
/// Endpoints are edges: they may terminate at a rule in a <i>different</i> file. This is why
/// endpoints are not recorded against the handler's rule identity — a multi-dispatch
/// controller would silently overwrite every verb but the last. <see cref="Origin"/> carries
/// where the endpoint was read from so the dispatch site is never conflated with the handler.
/// </remarks>
public sealed record Endpoint(string HttpMethod, string Route, string Handler, string SourceFile) : ISourceAttributed
{
    /// <summary>
    /// Where this endpoint was read from.
    ///
    /// For attribute-routed controllers the dispatch site (<see cref="SourceFile"/>) and the
    /// handler's file differ, so the origin must be carried explicitly — recording the endpoint
    /// against <see cref="Handler"/>'s file is exactly the conflation this record exists to prevent.
    /// </summary>
    public EndpointOrigin Origin { get; init; }

    /// <summary>
    /// The receiving rule's source file — the handler's file for an
    /// attribute-routed controller. Null for a minimal-API dispatch, where
    /// <see cref="Handler"/> is an inline lambda and there is no file to name.
    /// </summary>
    public string? HandlerFile { get; init; }

    /// <summary>
    /// The verb is left-aligned and padded to six characters so routes line up in a column: "GET"
    /// becomes "GET" plus three spaces, then the separating space and "/users". A longer verb such
    /// as "OPTIONS" is not cut, so it pushes its route one column right. Handler, source file and
    /// origin are left out, so two endpoints with the same verb and route print alike.
    /// </summary>
    public override string ToString() => $"{HttpMethod,-6} {Route}";
}
