using System.Diagnostics;
using Microsoft.Extensions.DependencyInjection;
using NorlaRix.Core.Abstractions;
using NorlaRix.Core.Feedback;
using NorlaRix.Core.Licensing;
using NorlaRix.Core.Models;
using NorlaRix.Core.Settings;
using NorlaRix.Desktop.Localization;
using NorlaRix.Desktop.ViewModels.Pages;

namespace NorlaRix.Tests;

/// <summary>Sign-in, prices, feedback and refresh against stubs/cloud/server.py, and with nothing listening.</summary>
[Collection("Project registry")]
public class CloudTests
{
    private static readonly string Server = Path.Combine(FindRoot(AppContext.BaseDirectory), "stubs", "cloud", "server.py");

    /// <summary>
    /// Walks up from the test output folder to the first folder holding stubs/cloud. Past the
    /// filesystem root GetDirectoryName gives null and the walk fails.
    /// </summary>
    private static string FindRoot(string from) =>
        Directory.Exists(Path.Combine(from, "stubs", "cloud")) ? from : FindRoot(Path.GetDirectoryName(from)!);

    /// <summary>A session a test hands the auth service, as the OS token store would on restore.</summary>
    internal sealed class HandedSession : ITokenStore
    {
        /// <summary>
        /// The session is valid for an hour from construction, so it is still unexpired when
        /// restored. Its Free tier keeps IsPro false.
        /// </summary>
        private StoredTokens? _tokens = new("access-from-test", "refresh-from-test", DateTimeOffset.UtcNow.AddHours(1), null,
            "", "account", "someone@example.org", Tier.Free, DateTimeOffset.UtcNow);
        public Task SaveAsync(StoredTokens tokens, CancellationToken cancellationToken = default) { _tokens = tokens; return Task.CompletedTask; }
        public Task<StoredTokens?> LoadAsync(CancellationToken cancellationToken = default) => Task.FromResult(_tokens);
        public Task ClearAsync(CancellationToken cancellationToken = default) { _tokens = null; return Task.CompletedTask; }
    }

    private static ServiceProvider Services(bool withSession)
    {
        var collection = TestHost.Collection();
        if (withSession) collection.AddSingleton<ITokenStore, HandedSession>();
        var services = collection.BuildServiceProvider();
        var auth = (CloudAuthService)services.GetRequiredService<IAuthService>();
        // OpenBrowser is replaced so that sign-in never opens a real browser. The short callback
        // timeout bounds a sign-in that gets no callback.
        auth.OpenBrowser = Follow;
        auth.CallbackTimeout = TimeSpan.FromSeconds(2);
        // Restore runs synchronously, so the provider is returned already holding the handed
        // session when there is one.
        auth.RestoreFromStoreAsync().GetAwaiter().GetResult();
        return services;
    }

    /// <summary>The browser: follows the authorize page's redirect back to the loopback callback.</summary>
    private static bool Follow(string url)
    {
        // The request runs in the background because sign-in is still waiting for the callback
        // this redirect leads to. A refused connection is swallowed.
        _ = Task.Run(async () => { try { await new HttpClient().GetAsync(url); } catch (HttpRequestException) { } });
        return true;
    }

    private static FeedbackReport Report => new(FeedbackKind.Idea, "Group the checks by folder", "1.0.0", "linux", "free");

    [Avalonia.Headless.XUnit.AvaloniaFact]
    public async Task AgainstTheStandInSignInIsRefusedPricesComeFromItAndFeedbackIsRecorded()
    {
        var work = Directory.CreateTempSubdirectory("norlarix-cloud-").FullName;
        var feedback = Path.Combine(work, "feedback.jsonl");
        var updates = Directory.CreateDirectory(Path.Combine(work, "updates")).FullName;
        // A release and its signature file give the feed a newer version to offer. The download is
        // expected to be refused below.
        File.WriteAllText(Path.Combine(updates, "NorlaRix-99.0.0-linux-x64.tar.gz"), "a release");
        File.WriteAllText(Path.Combine(updates, "NorlaRix-99.0.0-linux-x64.tar.gz.sig"), Convert.ToBase64String(new byte[64]));
        var info = new ProcessStartInfo("python3") { RedirectStandardOutput = true, RedirectStandardError = true };
        // Port 0 lets the server pick a free port. Its first stdout line ends with the address,
        // read next.
        foreach (var a in (string[])[Server, "--port", "0", "--feedback", feedback, "--updates", updates]) info.ArgumentList.Add(a);
        using var server = Process.Start(info)!;
        try
        {
            // The last space-separated word of that first line is the base URL.
            var url = (await server.StandardOutput.ReadLineAsync())!.Split(' ')[^1];
            Environment.SetEnvironmentVariable("DALLAZO_CLOUD_URL", url);

            using (var services = Services(withSession: false))
            {
                var signIn = await services.GetRequiredService<IAuthService>().SignInAsync();
                Assert.Equal((SignInOutcomeKind.Failed, "This server does not sign anyone in."), (signIn.Kind, signIn.Message));
                Assert.False(services.GetRequiredService<ILicenseService>().IsPro);

                var pricing = services.GetRequiredService<IPricingService>();
                await pricing.RefreshAsync();
                Assert.True(pricing.IsFromServer);
                var annual = pricing.Current.Plans.Single(p => p.Period == "annual");
                // The annual plan shown per month; the desktop check below expects $144/year for
                // it.
                Assert.Equal("$12", PriceFormat.Money(annual.PerMonthCents, pricing.Current.Currency, AppLanguage.English));

                Assert.Equal(FeedbackFailure.NotSignedIn, (await services.GetRequiredService<IFeedbackService>().SendAsync(Report)).Failure);
            }

            // The desktop: the License page shows the prices and a refused sign-in; Settings finds the
            // newer release in the feed and its download is refused (the signature does not check).
            using (var desktop = NorlaRix.Desktop.App.BuildServiceProvider())
            {
                LocalizationManager.SetLanguage(AppLanguage.English);
                var projects = desktop.GetRequiredService<IProjectManager>();
                // Earlier registrations are removed so that the usage text reads 0 of 1.
                foreach (var p in projects.Projects.ToList()) projects.Remove(p.Id);
                var auth = (CloudAuthService)desktop.GetRequiredService<IAuthService>();
                auth.OpenBrowser = Follow;
                var license = desktop.GetRequiredService<LicenseViewModel>();
                await license.RefreshPricesAsync();
                Assert.Equal(("$15/month", "$144/year", "0 of 1 project"), (license.MonthlyPrice, license.AnnualPrice, license.UsageText));
                await license.SignInCommand.ExecuteAsync(null);
                Assert.Equal("This server does not sign anyone in.", license.Status);
                Assert.False(license.IsPro);

                var settings = desktop.GetRequiredService<SettingsViewModel>();
                await settings.CheckForUpdatesCommand.ExecuteAsync(null);
                Assert.Equal("Version 99.0.0 is available.", settings.UpdateStatus);
                await settings.InstallUpdateCommand.ExecuteAsync(null);
                Assert.Equal(Loc.Get("Settings_Update_Failed"), settings.UpdateStatus);
            }

            using (var services = Services(withSession: true))
            {
                Assert.Equal(new FeedbackResult(true), await services.GetRequiredService<IFeedbackService>().SendAsync(Report));
                Assert.Contains("Group the checks by folder", File.ReadAllText(feedback));

                var auth = services.GetRequiredService<IAuthService>();
                Assert.False(await auth.RefreshAccessTokenAsync());
                Assert.False(auth.IsAuthenticated);
            }
        }
        finally
        {
            // This runs even when an assertion fails, so later tests neither see the variable nor
            // a leftover server.
            server.Kill();
            Environment.SetEnvironmentVariable("DALLAZO_CLOUD_URL", null);
        }
    }

    [Fact]
    public async Task WithNothingListeningEveryCallIsUnreachableAndNothingBreaks()
    {
        // Nothing is started here, so every cloud call fails on the network without throwing.
        using var services = Services(withSession: true);
        var auth = services.GetRequiredService<IAuthService>();

        Assert.Equal(SignInOutcomeKind.Failed, (await auth.SignInAsync()).Kind);
        Assert.Equal(FeedbackFailure.Network, (await services.GetRequiredService<IFeedbackService>().SendAsync(Report)).Failure);
        Assert.False(await auth.RefreshAccessTokenAsync());
        // An unreachable server leaves the restored session in place, unlike a refused refresh.
        Assert.True(auth.IsAuthenticated);

        var pricing = services.GetRequiredService<IPricingService>();
        await pricing.RefreshAsync();
        Assert.False(pricing.IsFromServer);
        Assert.False(services.GetRequiredService<ILicenseService>().IsPro);

        using var desktop = NorlaRix.Desktop.App.BuildServiceProvider();
        Assert.Null(await desktop.GetRequiredService<IUpdateService>().CheckAsync());
    }
}
