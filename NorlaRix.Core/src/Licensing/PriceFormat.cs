using System.Globalization;
using NorlaRix.Core.Settings;

namespace NorlaRix.Core.Licensing;

/// <summary>
/// Renders LemonSqueezy's <c>subtotal</c> minor-unit amounts the way the storefront does: $39, £0.99,
/// or "35,99 €" in French - whole amounts bare. Outside French the symbol (or the ISO code and a space
/// for currencies with no single glyph) goes before the value; in French the value uses a comma decimal
/// point and a no-break space as group separator, followed by a no-break space and the symbol.
///
/// A static class rather than an injected service: it is a pure function of (cents, currency, language).
/// </summary>
public static class PriceFormat
{
    private const char Nbsp = '\u00A0';
    private const char Parked = '\uE000'; // private-use area: survives the group→decimal swap, then becomes the no-break space

    /// <summary><paramref name="cents"/> is the minor-unit amount; <paramref name="currency"/> the ISO code of the checkout sale.</summary>
    public static string Money(int cents, string currency, AppLanguage language)
    {
        // Null or empty currency is handled in SymbolFor and falls back to "$".
        var symbol = SymbolFor(currency);
        // For example, 3999 becomes "39.99", 3900 becomes "39" and 150000 becomes "1,500", because
        // N0 and N2 add comma grouping.
        var amount = cents % 100 == 0
            ? (cents / 100).ToString("N0", CultureInfo.InvariantCulture)
            : ((decimal)cents / 100).ToString("N2", CultureInfo.InvariantCulture);
        // In French, "35.99" becomes "35,99" followed by a no-break space and "€". Other languages
        // put the symbol first with no space.
        return language == AppLanguage.French ? Frenchify(amount) + Nbsp + symbol : symbol + amount;
    }

    /// <summary>A plain number with at most one decimal, written for the given language.</summary>
    public static string Number(double value, AppLanguage language)
    {
        // "0.#" keeps at most one decimal and adds no grouping, so 1500.46 becomes "1500.5". In
        // French only the decimal point changes.
        var s = value.ToString("0.#", CultureInfo.InvariantCulture);
        return language == AppLanguage.French ? Frenchify(s) : s;
    }

    /// <summary>"1,500.5" -> "1 500,5" - group separator then decimal point, via a private-use-area placeholder so the two swaps don't fight.</summary>
    private static string Frenchify(string invariant) =>
        invariant.Replace(',', Parked).Replace('.', ',').Replace(Parked, Nbsp);

    /// <summary>
    /// The sale's currency as a storefront symbol; anything without a single glyph (AUD/CAD/SGD/HKD/
    /// NZD/MXN...) falls back to its ISO code with a trailing space. No currency means "$".
    /// </summary>
    private static string SymbolFor(string currency) => currency?.ToUpperInvariant() switch
    {
        "USD" => "$",
        "EUR" => "€",
        "GBP" => "£",
        null or "" => "$",
        var iso => $"{iso} ",
    };
}
