/*
 * Broad application archetypes; Unknown is the zero default.
 */
namespace NorlaRix.Core.Semantic;

public enum ArchetypeKind
{
    Unknown,
    Desktop,
    Mobile,
    WebFrontend,
    ApiServer,
    Cli,
    Library,
}
