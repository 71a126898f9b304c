using System.Text.Json;
using System.Text.Json.Serialization;

namespace NorlaRix.Core.Common;

/// <summary>
/// The ONE JSON encoding the command surface uses, in both directions.
///
/// Five bins each built their payload differently — the CLI through a naming policy plus
/// <c>WhenWritingNull</c>, Mcp by hand-placing each field as snake_case, the orchestrator with no
/// policy at all, and the analysis bins by reusing their own model records. Hand-placed properties
/// round-trip (writer and reader wrote the same literal), so a compiler cannot see that Mcp emits
/// <c>symbol_qualified_name</c> where the CLI emitted <c>qualified_name</c>; the first consequence
/// was the language server resolving the origin the agent named and then rejecting it.
/// </summary>
public static class PayloadJson
{
	/// <summary>
	/// Shared instance: mutating it changes the encoding for every caller.
	/// </summary>
	public static JsonSerializerOptions Options { get; } = new()
	{
		PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
		DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
	};

	/// <summary>
	/// Null properties are omitted, so a reader must treat an absent field as null.
	/// </summary>
	public static string Serialize(object? value) => JsonSerializer.Serialize(value, Options);
}
