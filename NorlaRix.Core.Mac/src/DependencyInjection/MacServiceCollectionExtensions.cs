/*
 * Registers the macOS implementations of five platform services as singletons, replacing any
 * earlier registration of each service type, so calling this after a default registration makes
 * the macOS versions win.
 */
using System.Runtime.Versioning;
using NorlaRix.Core.Abstractions;
using NorlaRix.Core.Mac.Auth;
using NorlaRix.Core.Mac.Editors;
using NorlaRix.Core.Mac.Environment;
using NorlaRix.Core.Mac.Launching;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace NorlaRix.Core.Mac.DependencyInjection;

/// <summary>
/// Registers the macOS platform implementations into an <see cref="IServiceCollection"/>,
/// replacing any registrations of the same service types.
/// </summary>
public static class MacServiceCollectionExtensions
{
    /// <summary>
    /// Marked macOS-only because it registers KeychainTokenStore, whose keychain calls work only on
    /// that platform.
    /// </summary>
    [SupportedOSPlatform("macos")]
    public static IServiceCollection AddDallazoMac(this IServiceCollection services)
    {
        // Replace removes an existing descriptor for the same service type and adds this one; if
        // none exists, it simply adds it.
        services.Replace(ServiceDescriptor.Singleton<IExternalLauncher, MacExternalLauncher>());
        services.Replace(ServiceDescriptor.Singleton<IEditorCatalog, MacEditorCatalog>());
        services.Replace(ServiceDescriptor.Singleton<ISystemInfoProvider, MacSystemInfoProvider>());
        services.Replace(ServiceDescriptor.Singleton<ITokenStore, KeychainTokenStore>());
        services.Replace(ServiceDescriptor.Singleton<IDeviceFingerprintProvider, MacDeviceFingerprintProvider>());
        // The same collection is returned so further registrations can be chained.
        return services;
    }
}
