/*
 * Architectural roles a symbol can take; Plain, the zero default, comes first.
 */
namespace NorlaRix.Core.Models;

public enum SymbolRole
{
    Plain,
    Controller,
    Service,
    Repository,
    Entity,
    Component,
    Template,
    Store,
    Entry,
    Routing,
    Middleware,
    Helper,
    Lifecycle,
}
