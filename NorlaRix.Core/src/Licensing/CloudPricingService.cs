using System.Net.Http;
using System.Text.Json;
using NorlaRix.Core.Abstractions;
using NorlaRix.Core.Common;
using Microsoft.Extensions.Logging;

namespace NorlaRix.Core.Licensing;

/// <summary>
/// Keeps the desk's prices honest by reading them from the server.
///
/// <para>
/// A successful response is cached to disk and used on the next start. When a refresh fails, the
/// cached or built-in figures stay in place, so nothing depends on the network holding up.
/// </para>
/// </summary>
public sealed class CloudPricingService : IPricingService
{
    /// <summary>
    /// What this build knows without asking anyone.
    ///
    /// This is the last stop, not the first — it stands in only when neither the server nor the cache
    /// has supplied a book.
    /// </summary>
    private static readonly PriceBook Fallback = new PriceBook(
        "USD",
        2.2,
        DallazoUrls.Pricing,
        new[]
        {
            new PricePlan("monthly", 1200, 1200, 1, null, false, false, DallazoUrls.Pricing),
            new PricePlan("annual", 9900, 825, 12, null, false, false, DallazoUrls.Pricing),
            new PricePlan("perpetual", 21900, 21900, 0, null, true, false, DallazoUrls.Pricing),
        },
        null);

    private readonly HttpClient _http;
    private readonly ILogger<CloudPricingService> _logger;
    private readonly string _cachePath;
    private readonly object _gate = new();
    /// <summary>
    /// Starts at Fallback, and the constructor's LoadCache may replace it. Fallback's annual
    /// per-month 825 is 9900 cents / 12 months.
    /// </summary>
    private PriceBook _current = Fallback;

    /// <remarks>
    /// Scopes the fetch to plans this build's checkout can open.
    /// </remarks>
    private const int ClientGeneration = 2;

    public CloudPricingService(HttpClient http, ILogger<CloudPricingService> logger)
    {
        _http = http;
        _logger = logger;
        _cachePath = Path.Combine(AppPaths.DataRoot, "pricing.json");
        // LoadCache runs during construction, before anyone can subscribe, so its Changed reaches
        // no handler. A cached book leaves IsFromServer false.
        LoadCache();
    }

    public PriceBook Current { get { lock (_gate) return _current; } }

    public bool IsFromServer { get; private set; }

    public event EventHandler? Changed;

    public async Task RefreshAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            var url = $"{CloudConfig.BaseUrl}/api/pricing/code_helper?client={ClientGeneration}";
            using var response = await _http.GetAsync(url, cancellationToken).ConfigureAwait(false);
            // A non-success status keeps the current book and throws nothing.
            if (!response.IsSuccessStatusCode)
            {
                _logger.LogDebug("Pricing returned {Status}; keeping the cached figures", (int)response.StatusCode);
                return;
            }

            var json = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            var parsed = Parse(json);
            if (parsed is null)
            {
                _logger.LogDebug("Pricing response could not be read; keeping the cached figures");
                return;
            }

            // The raw server JSON is cached, so the next start parses it under the same tolerant
            // rules. It is saved only after a successful parse, so an unreadable response never
            // overwrites a good cache.
            Publish(parsed, fromServer: true);
            SaveCache(json);
        }
        catch (Exception ex)
        {
            // Cancellation lands here as well and is logged, not rethrown.
            _logger.LogDebug(ex, "Could not refresh pricing; keeping the cached figures");
        }
    }

    /// <summary>Tolerant by design: a missing field is a missing price, not a failed parse</summary>
    private static PriceBook? Parse(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;

            if (!root.TryGetProperty("plans", out var plansElement) || plansElement.ValueKind != JsonValueKind.Array)
                return null;

            var plans = new List<PricePlan>();
            foreach (var p in plansElement.EnumerateArray())
            {
                var period = Str(p, "period");
                // A plan without a period is dropped. Missing numbers become 0, a missing savings
                // figure becomes null, and flags stay false unless the JSON value is literally
                // true.
                if (string.IsNullOrWhiteSpace(period)) continue;
                plans.Add(new PricePlan(
                    period,
                    Int(p, "total_cents"),
                    Int(p, "per_month_cents"),
                    Int(p, "billing_months"),
                    NullableInt(p, "savings_percent"),
                    Bool(p, "is_one_time"),
                    Bool(p, "buyable"),
                    Str(p, "checkout_url") ?? DallazoUrls.Pricing));
            }

            // A book with no plans is not worth displaying. Refuse here and keep what the desk is
            // already showing.
            if (plans.Count == 0) return null;

            string currency = Str(root, "currency") ?? "USD";
            // The break-even figure is kept only when it is a JSON number; anything else gives
            // null.
            double? breakEven = root.TryGetProperty("break_even_years", out var be) && be.ValueKind == JsonValueKind.Number
                ? be.GetDouble()
                : null;
            string url = Str(root, "pricing_url") ?? DallazoUrls.Pricing;

            return new PriceBook(currency, breakEven, url, plans, ParseEdition(root));
        }
        catch
        {
            // Fail toward the book we already have, never toward none at all.
            return null;
        }
    }

    private static LimitedEdition? ParseEdition(JsonElement root)
    {
        if (!root.TryGetProperty("limited_edition", out var le) || le.ValueKind != JsonValueKind.Object)
            return null;

        return new LimitedEdition(
            Bool(le, "open"),
            Str(le, "closes_at"),
            Int(le, "days_remaining"),
            Bool(le, "show_countdown"),
            Int(le, "update_window_months"));
    }

    private void LoadCache()
    {
        try
        {
            if (!File.Exists(_cachePath)) return;
            var book = Parse(File.ReadAllText(_cachePath));
            // A cached book never sets IsFromServer; only a refresh does.
            if (book is not null) Publish(book, fromServer: false);
        }
        catch
        {
            // A corrupt cache is ignored rather than fatal: built-ins remain.
        }
    }

    private void SaveCache(string json)
    {
        try
        {
            // The directory may not exist on first run, so it is created before the whole file is
            // overwritten.
            Directory.CreateDirectory(AppPaths.DataRoot);
            File.WriteAllText(_cachePath, json);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Could not cache pricing to disk");
        }
    }

    private void Publish(PriceBook book, bool fromServer)
    {
        lock (_gate) _current = book;
        // Once true, IsFromServer is never reset.
        if (fromServer) IsFromServer = true;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    private static string? Str(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>
    /// A number that is fractional or outside the Int32 range, such as 12.5 or 3000000000, throws
    /// here. Parse then rejects the whole book.
    /// </summary>
    private static int Int(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetInt32() : 0;

    private static int? NullableInt(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetInt32() : null;

    /// <summary>
    /// Only JSON true counts, so the string "true" reads as false.
    /// </summary>
    private static bool Bool(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.True;
}
