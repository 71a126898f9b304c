using Microsoft.Extensions.DependencyInjection;

namespace NorlaRix.Tests;

public class CoreServicesTests
{
    [Fact]
    public void EveryRegisteredServiceResolves()
    {
        var collection = TestHost.Collection();
        using var services = collection.BuildServiceProvider(new ServiceProviderOptions { ValidateOnBuild = true });

        foreach (var type in collection.Select(d => d.ServiceType).Where(t => !t.IsGenericTypeDefinition).Distinct())
            Assert.NotNull(services.GetRequiredService(type));
    }
}
