/*
 * Resolves a definition query against whichever ISymbolStore is passed in.
 */
using NorlaRix.Core.Abstractions;

namespace NorlaRix.Core.Navigation;

public interface ISymbolNavigator
{
    DefinitionResult Resolve(ISymbolStore store, DefinitionQuery query);
}
