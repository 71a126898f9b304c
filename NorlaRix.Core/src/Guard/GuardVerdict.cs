using NorlaRix.Core.Storage;

namespace NorlaRix.Core.Guard;

/// <summary>What the guard found and what it told the agent (for the invocation log).</summary>
public sealed record GuardVerdict(string Symbol, SymbolNameFacts Facts, GuardAction Action, string Output);
