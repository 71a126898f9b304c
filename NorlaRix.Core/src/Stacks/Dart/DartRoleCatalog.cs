/*
 * Maps Flutter and Dart framework base-class names to architectural roles through one read-only
 * table. Keys are simple class names and values are SymbolRole members, grouped by widgets, state
 * holders, controllers, interceptors and observers, navigation, data models and database access.
 */
using NorlaRix.Core.Models;

namespace NorlaRix.Core.Stacks.Dart;

/// <summary>
/// Maps Flutter / Dart framework base-class names to architectural roles.
/// </summary>
internal static class DartRoleCatalog
{
    /// <summary>
    /// Keys use ordinal comparison, so a name matches only with the exact spelling and case shown.
    /// "State" maps to Store while "Store" maps to Controller, and Drift's "Table" counts as
    /// Entity. "_$AppDatabase" is matched only under that literal name.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, SymbolRole> BaseRoles =
        new Dictionary<string, SymbolRole>(StringComparer.Ordinal)
    {
        // Widgets
        ["StatelessWidget"] = SymbolRole.Component, ["StatefulWidget"] = SymbolRole.Component,
        ["InheritedWidget"] = SymbolRole.Component, ["ConsumerWidget"] = SymbolRole.Component,
        ["ConsumerStatefulWidget"] = SymbolRole.Component, ["HookWidget"] = SymbolRole.Component,
        ["HookConsumerWidget"] = SymbolRole.Component, ["StatelessElement"] = SymbolRole.Component,
        ["RenderObjectWidget"] = SymbolRole.Component, ["CustomPainter"] = SymbolRole.Component,

        // Flutter state management
        ["State"] = SymbolRole.Store, ["ConsumerState"] = SymbolRole.Store,

        // BLoC / ChangeNotifier controllers
        ["ChangeNotifier"] = SymbolRole.Controller, ["ValueNotifier"] = SymbolRole.Controller,
        ["StateNotifier"] = SymbolRole.Controller, ["Notifier"] = SymbolRole.Controller,
        ["AsyncNotifier"] = SymbolRole.Controller, ["Bloc"] = SymbolRole.Controller,
        ["Cubit"] = SymbolRole.Controller, ["GetxController"] = SymbolRole.Controller,
        ["Store"] = SymbolRole.Controller,

        // Dio / HTTP interceptors
        ["Interceptor"] = SymbolRole.Middleware, ["InterceptorsWrapper"] = SymbolRole.Middleware,
        ["NavigatorObserver"] = SymbolRole.Middleware, ["RouteObserver"] = SymbolRole.Middleware,

        // Navigation
        ["RouterDelegate"] = SymbolRole.Routing, ["RouteInformationParser"] = SymbolRole.Routing,

        // Data models
        ["Equatable"] = SymbolRole.Entity,
        ["DataClass"] = SymbolRole.Entity, ["Table"] = SymbolRole.Entity,

        // Database access
        ["DatabaseAccessor"] = SymbolRole.Repository, ["_$AppDatabase"] = SymbolRole.Repository,
    };
}
