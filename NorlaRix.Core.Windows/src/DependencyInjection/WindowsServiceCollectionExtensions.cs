/*
 * Registers the Windows implementations of seven platform services as singletons. Each Replace
 * call removes the first existing registration for that service type before adding the new one, so
 * any earlier default is superseded instead of duplicated.
 */
using System.Runtime.Versioning;
using NorlaRix.Core.Abstractions;
using NorlaRix.Core.Windows.Auth;
using NorlaRix.Core.Windows.Editors;
using NorlaRix.Core.Windows.Environment;
using NorlaRix.Core.Windows.Launching;
using NorlaRix.Core.Windows.Shells;
using NorlaRix.Core.Windows.Terminal;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace NorlaRix.Core.Windows.DependencyInjection;

public static class WindowsServiceCollectionExtensions
{
    [SupportedOSPlatform("windows")]
    public static IServiceCollection AddDallazoWindows(this IServiceCollection services)
    {
        // Replace only removes a registration that already exists. A registration added after this
        // method runs would still sit alongside these, and a single-service resolve returns the
        // last registration.
        services.Replace(ServiceDescriptor.Singleton<IExternalLauncher, WindowsExternalLauncher>());
        services.Replace(ServiceDescriptor.Singleton<IEditorCatalog, WindowsEditorCatalog>());
        services.Replace(ServiceDescriptor.Singleton<ISystemInfoProvider, WindowsSystemInfoProvider>());
        services.Replace(ServiceDescriptor.Singleton<ITerminalSessionFactory, WindowsTerminalSessionFactory>());
        services.Replace(ServiceDescriptor.Singleton<IShellCatalog, WindowsShellCatalog>());
        services.Replace(ServiceDescriptor.Singleton<ITokenStore, DpapiTokenStore>());
        services.Replace(ServiceDescriptor.Singleton<IDeviceFingerprintProvider, WindowsDeviceFingerprintProvider>());
        // The same collection is returned so further registrations can be chained.
        return services;
    }
}
