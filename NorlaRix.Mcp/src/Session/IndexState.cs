/*
 * Pairs an index freshness flag with its statistics as one immutable value.
 */
using NorlaRix.Core.Models;

namespace NorlaRix.Mcp.Session;

/// <summary>
/// Two states are equal only when both Fresh and Stats are equal.
/// </summary>
public readonly record struct IndexState(bool Fresh, IndexStats Stats);
