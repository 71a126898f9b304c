namespace NorlaRix.Core.Relationships.Flow;

/// <summary>
/// HTTP contract declared by a backend handler (e.g. <c>GET /users/:id</c>).
/// </summary>
internal sealed record ContractCall(string Verb, string Route)
{
    /// <summary>
    /// Left-pads the verb to six characters so routes align; longer verbs overflow.
    /// </summary>
    public override string ToString() => $"{Verb,-6} {Route}";
}
