namespace NorlaRix.Semantic.Agents;

/// <summary>
/// An agent that is both defined and resolvable on this machine.
/// </summary>
public sealed record InstalledAgent(AgentDefinition Definition, ResolvedExecutable Command)
{
    public string Id => Definition.Id;

    public string Name => Definition.Name;

    /// <summary>
    /// The argument vector to spawn for <paramref name="request"/>: the
    /// executable's own prefix first, then the definition's argument builder.
    /// </summary>
    public IReadOnlyList<string> ArgumentsFor(SemanticRequest request)
    {
        var prefix = Command.PrefixArguments;
        var payload = Definition.Invocation.BuildArguments(request);

        // Prefix stays first, so prefix ["a"] plus payload ["-p","q"] gives ["a","-p","q"]; an
        // empty prefix leaves the payload unchanged.
        return [.. prefix, .. payload];
    }
}
