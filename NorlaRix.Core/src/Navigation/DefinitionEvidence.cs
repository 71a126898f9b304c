/*
 * The basis on which a definition was resolved; None is the zero default.
 */
namespace NorlaRix.Core.Navigation;

public enum DefinitionEvidence
{
    None,
    UniqueInProject,
    SameFile,
    Ambiguous,
    FileName,
    External,
}
