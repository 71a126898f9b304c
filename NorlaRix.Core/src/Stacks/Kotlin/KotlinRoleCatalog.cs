/*
 * Holds two lookup tables that give a Kotlin class a SymbolRole: one is keyed by annotation name,
 * the other by the name of a base type the class extends. Both are read-only views over ordinal
 * dictionaries, so a key matches only with exact case and spelling.
 */
using NorlaRix.Core.Models;

namespace NorlaRix.Core.Stacks.Kotlin;

internal static class KotlinRoleCatalog
{
    /// <summary>
    /// Functions marked Composable become Component and classes marked HiltViewModel become
    /// Controller; an annotation not listed here has no entry.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, SymbolRole> AnnotationRoles =
        new Dictionary<string, SymbolRole>(StringComparer.Ordinal)
        {
            ["Composable"] = SymbolRole.Component,
            ["HiltViewModel"] = SymbolRole.Controller,
        };

    /// <summary>
    /// Android supertypes are grouped by role: UI hosts, views and adapters are Component, view
    /// models are Controller, storage and paging types are Repository, interceptors and receivers
    /// are Middleware, and background work is Service. Both the qualified RecyclerView.ViewHolder
    /// and the bare ViewHolder are keys, because lookup is exact.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, SymbolRole> BaseRoles =
        new Dictionary<string, SymbolRole>(StringComparer.Ordinal)
        {
            ["Activity"] = SymbolRole.Component,
            ["AppCompatActivity"] = SymbolRole.Component,
            ["ComponentActivity"] = SymbolRole.Component,
            ["FragmentActivity"] = SymbolRole.Component,
            ["Fragment"] = SymbolRole.Component,
            ["DialogFragment"] = SymbolRole.Component,
            ["BottomSheetDialogFragment"] = SymbolRole.Component,
            ["PreferenceFragmentCompat"] = SymbolRole.Component,
            ["View"] = SymbolRole.Component,
            ["ViewGroup"] = SymbolRole.Component,
            ["RecyclerView.Adapter"] = SymbolRole.Component,
            ["ListAdapter"] = SymbolRole.Component,
            ["RecyclerView.ViewHolder"] = SymbolRole.Component,
            ["ViewHolder"] = SymbolRole.Component,
            ["ViewModel"] = SymbolRole.Controller,
            ["AndroidViewModel"] = SymbolRole.Controller,
            ["RoomDatabase"] = SymbolRole.Repository,
            ["SQLiteOpenHelper"] = SymbolRole.Repository,
            ["ContentProvider"] = SymbolRole.Repository,
            ["PagingSource"] = SymbolRole.Repository,
            ["RemoteMediator"] = SymbolRole.Repository,
            ["Interceptor"] = SymbolRole.Middleware,
            ["BroadcastReceiver"] = SymbolRole.Middleware,
            ["ContentObserver"] = SymbolRole.Middleware,
            ["Service"] = SymbolRole.Service,
            ["LifecycleService"] = SymbolRole.Service,
            ["JobService"] = SymbolRole.Service,
            ["Worker"] = SymbolRole.Service,
            ["CoroutineWorker"] = SymbolRole.Service,
            ["ListenableWorker"] = SymbolRole.Service,
            ["FirebaseMessagingService"] = SymbolRole.Service,
            ["Application"] = SymbolRole.Entry,
            ["Migration"] = SymbolRole.Lifecycle,
        };
}
