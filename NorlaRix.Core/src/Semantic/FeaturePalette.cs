namespace NorlaRix.Core.Semantic;

/// <summary>
/// The colour wheel a feature is drawn from, named once so every renderer puts a feature
/// under the same colour.
/// </summary>
public static class FeaturePalette
{
    /// <summary>(light, dark) pairs, taken round-robin by feature position.</summary>
    private static readonly (string Light, string Dark)[] Wheel =
    {
        ("#FCE4EC", "#AD1457"), ("#E0F2F1", "#00695C"), ("#FFF3E0", "#E65100"), ("#EDE7F6", "#4527A0"),
        ("#E8F5E9", "#2E7D32"), ("#E3F2FD", "#1565C0"), ("#FFF9C4", "#F57F17"), ("#FBE9E7", "#BF360C"),
        ("#F3E5F5", "#6A1B9A"),
    };

    /// <summary>The neutral pair for the Shared bucket; kept out of the wheel so no feature takes it.</summary>
    private static readonly (string Light, string Dark) SharedPair = ("#ECEFF1", "#546E7A");

    /// <summary>
    /// (light, dark) by position, wrapping round the wheel; a negative position takes the first pair.
    /// </summary>
    public static (string Light, string Dark) At(int ordinal)
        => ordinal < 0 ? Wheel[0] : Wheel[ordinal % Wheel.Length];

    /// <summary>
    /// One feature's pair by its position among the map's features — <c>"Shared"</c> takes the
    /// neutral pair.
    /// </summary>
    public static (string Light, string Dark) For(string featureName, IReadOnlyList<string> order)
        => string.Equals(featureName, FeatureMap.SharedName, StringComparison.Ordinal) ? SharedPair
            : At(order.ToList().FindIndex(f => string.Equals(f, featureName, StringComparison.Ordinal)));
}
