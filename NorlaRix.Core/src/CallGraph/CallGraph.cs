/*
 * Groups call edges by caller name and by callee name once, at construction, so either direction
 * is a single dictionary lookup; keys compare ordinally, so case matters.
 */
using NorlaRix.Core.Models;

namespace NorlaRix.Core.CallGraph;

public sealed class CallGraph
{
	private readonly Dictionary<string, List<CallEdge>> _byCaller;
	private readonly Dictionary<string, List<CallEdge>> _byCallee;

	public CallGraph(IReadOnlyList<CodeSymbol> nodes, IReadOnlyList<CallEdge> edges)
	{
		Nodes = nodes;
		Edges = edges;
		_byCaller = new Dictionary<string, List<CallEdge>>(StringComparer.Ordinal);
		_byCallee = new Dictionary<string, List<CallEdge>>(StringComparer.Ordinal);

		foreach (var e in edges)
		{
			// An empty caller name keeps the edge out of the caller map, and a null callee keeps
			// it out of the callee map; Edges still lists it.
			if (e.CallerFullName.Length > 0)
				Add(_byCaller, e.CallerFullName, e);
			if (e.CalleeFullName is { } callee)
				Add(_byCallee, callee, e);
		}
	}

	public IReadOnlyList<CodeSymbol> Nodes { get; }
	public IReadOnlyList<CallEdge> Edges { get; }

	/// <summary>
	/// An unknown name gets a new empty list, never null.
	/// </summary>
	public IReadOnlyList<CallEdge> CalleesOf(string callerFullName)
		=> _byCaller.TryGetValue(callerFullName, out var list) ? list : new List<CallEdge>();

	public IReadOnlyList<CallEdge> CallersOf(string calleeFullName)
		=> _byCallee.TryGetValue(calleeFullName, out var list) ? list : new List<CallEdge>();

	private static void Add(Dictionary<string, List<CallEdge>> map, string key, CallEdge edge)
	{
		if (!map.TryGetValue(key, out var list))
		{
			list = new List<CallEdge>();
			map[key] = list;
		}
		list.Add(edge);
	}
}
