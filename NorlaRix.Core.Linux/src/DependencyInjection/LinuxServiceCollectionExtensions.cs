/*
 * Registers the Linux implementations of the external launcher, editor catalog and system-info
 * services as singletons on a service collection.
 */
using NorlaRix.Core.Abstractions;
using NorlaRix.Core.Linux.Editors;
using NorlaRix.Core.Linux.Environment;
using NorlaRix.Core.Linux.Launching;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace NorlaRix.Core.Linux.DependencyInjection;

public static class LinuxServiceCollectionExtensions
{
    public static IServiceCollection AddDallazoLinux(this IServiceCollection services)
    {
        // Replace removes an existing registration for the same service type before adding, so
        // these swap out earlier default registrations instead of sitting beside them.
        services.Replace(ServiceDescriptor.Singleton<IExternalLauncher, LinuxExternalLauncher>());
        services.Replace(ServiceDescriptor.Singleton<IEditorCatalog, LinuxEditorCatalog>());
        services.Replace(ServiceDescriptor.Singleton<ISystemInfoProvider, LinuxSystemInfoProvider>());
        return services;
    }
}
