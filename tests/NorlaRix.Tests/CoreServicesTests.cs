/*
 * Checks the core DI setup. Every non-generic service that TestHost.Collection registers must
 * resolve. The file logger must write app.log under the given folder unless the
 * DALLAZO_NO_FILE_LOG environment variable is set.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using NorlaRix.Core.DependencyInjection;

namespace NorlaRix.Tests;

public class CoreServicesTests
{
    [Fact]
    public void EveryRegisteredServiceResolves()
    {
        var collection = TestHost.Collection();
        // ValidateOnBuild makes the build itself throw when a registration's dependencies cannot
        // be met, before any service is asked for.
        using var services = collection.BuildServiceProvider(new ServiceProviderOptions { ValidateOnBuild = true });

        // Open generic definitions are skipped because they cannot be resolved without type
        // arguments; Distinct asks for each service type once even if it is registered several
        // times.
        foreach (var type in collection.Select(d => d.ServiceType).Where(t => !t.IsGenericTypeDefinition).Distinct())
            Assert.NotNull(services.GetRequiredService(type));
    }

    [Fact]
    public void TheLogFileIsWrittenUnlessTurnedOff()
    {
        // The variable is process-wide, so its prior value is kept here and put back in the
        // finally block.
        var before = Environment.GetEnvironmentVariable("DALLAZO_NO_FILE_LOG");
        try
        {
            foreach (var off in new[] { false, true })
            {
                // Passing null removes the variable, which is the "logging on" case.
                Environment.SetEnvironmentVariable("DALLAZO_NO_FILE_LOG", off ? "1" : null);
                var root = Directory.CreateTempSubdirectory("norlarix-logs-").FullName;
                using (var services = new ServiceCollection().AddDallazoCore().AddDallazoFileLogging("app", root).BuildServiceProvider())
                    services.GetRequiredService<ILogger<CoreServicesTests>>().LogWarning("hello from the test");
                var log = Path.Combine(root, "app.log");
                Assert.Equal(!off, File.Exists(log));
                if (!off) Assert.Contains("hello from the test", File.ReadAllText(log));
            }
        }
        finally
        {
            Environment.SetEnvironmentVariable("DALLAZO_NO_FILE_LOG", before);
        }
    }
}
