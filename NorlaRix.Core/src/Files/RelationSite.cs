/*
 * Value record for one relation at a file line, linking to another file; Via may be null.
 */
namespace NorlaRix.Core.Files;

public sealed record RelationSite(
    string File,
    int Line,
    Relationships.RelationKind Kind,
    string? Via,
    string OtherFile,
    bool Outgoing);
