/*
 * Matches pack catalog signals against a project's extracted data. EvalDeps scans manifest text
 * for each dependency needle and reports hits to the shared SurfaceAccumulator. AnyBase and
 * AnyAnnotation test parsed type shapes by comparing bare simple names case-insensitively.
 */
using NorlaRix.Core.Models;

namespace NorlaRix.Core.Stacks;

/// <summary>Pure matching of extracted signals against a pack's catalog.</summary>
internal static class StackSignal
{
    public static void EvalDeps(
        SurfaceAccumulator acc, string manifestText, DepSignal[] signals,
        Confidence confidence = Confidence.High)
    {
        // Only the manifest is lowercased, and needles are compared ordinally, so a needle
        // containing uppercase letters never matches.
        var text = manifestText.ToLowerInvariant();
        foreach (var signal in signals)
        {
            if (!text.Contains(signal.Needle, StringComparison.Ordinal))
            {
                continue;
            }

            // Clean trims quotes, angle brackets, colons and spaces, so "\"spring-boot\":" is
            // reported as pkg spring-boot.
            var evidence = $"pkg {Clean(signal.Needle)}";
            acc.Add(signal.Surface, confidence, evidence);
            // A signal without a framework only flags its surface.
            if (signal.Framework != null)
            {
                acc.Framework(signal.Framework);
                acc.Technology(signal.Surface, signal.Framework, TechnologyRole.Library, confidence, evidence);
            }
        }
    }

    public static bool AnyBase(IReadOnlyList<TypeShape> types, params string[] baseNames)
        => types.Any(t => t.BaseTypes.Any(b => Contains(baseNames, SimpleName(b))));

    public static bool AnyAnnotation(IReadOnlyList<TypeShape> types, params string[] names)
        => types.Any(t => t.Annotations.Any(a => Contains(names, SimpleName(a))));

    private static bool Contains(string[] names, string candidate)
        => names.Any(n => string.Equals(n, candidate, StringComparison.OrdinalIgnoreCase));

    private static string Clean(string needle)
        => needle.Trim('"', '<', '>', ':', ' ').Replace("\"", "", StringComparison.Ordinal);

    /// <summary>
    /// Reduces a written type name (possibly generic, possibly qualified) to a bare simple name:
    /// "Repository&lt;Article, Guid&gt;" -> "Repository".
    /// </summary>
    private static string SimpleName(string written)
    {
        var s = written;
        // Cutting at the first '<' before looking for the last dot stops dots inside type
        // arguments from counting, so "Foo<Bar.Baz>" gives "Foo".
        var generic = s.IndexOf('<');
        if (generic >= 0)
        {
            s = s[..generic];
        }

        s = s.Trim();
        var dot = s.LastIndexOf('.');
        if (dot >= 0)
        {
            s = s[(dot + 1)..];
        }

        return s.Trim();
    }
}
