using NorlaRix.Core.Common;
using NorlaRix.Core.Models;

namespace NorlaRix.Core.Stacks.Scala;

/// <summary>Call-site primitives shared across the Scala modules.</summary>
internal static class ScalaCalls
{
    /// <summary>
    /// A membership gate: one entry for each non-test source whose text
    /// satisfies <paramref name="qualifies"/>.
    /// </summary>
    public static PathIndex<bool> Gate(ScalaContext ctx, Func<string, bool> qualifies)
    {
        // Test sources never enter the gate, whatever their text.
        var gate = new PathIndex<bool>();
        foreach (var file in ctx.Files)
            if (!TestFiles.IsTest(file.Path) && qualifies(file.Text))
                gate.Add(file.Path, true);
        return gate;
    }

    /// <summary>
    /// Reconstructs a call's path from its recorded argument at
    /// <paramref name="argIndex"/>: the argument's segments, joined with '/',
    /// when it has any (null when a later segment is joined by another
    /// operator), otherwise its string argument.
    /// </summary>
    public static string? PathOf(CallFact call, int argIndex = 0)
    {
        var segments = call.ArgSegments.Where(s => s.ArgIndex == argIndex).ToList();
        if (segments.Count > 0)
        {
            // A segment after the first joined by anything but '/' (say '+') gives no reliable
            // path, so the whole call is dropped.
            if (segments.Skip(1).Any(s => s.Operator != "/")) return null;
            // Literal segments keep their text and others become ":name" params, so "users" then
            // id gives "users/:id".
            return RouteText.RoutePath(string.Join('/', segments.Select(SegmentText)));
        }
        // Without segments the string argument at that index is used; a call with fewer string
        // arguments yields null.
        return call.StringArgs.Count > argIndex ? RouteText.RoutePath(call.StringArgs[argIndex]) : null;
    }

    private static string SegmentText(CallArgSegment segment)
    {
        if (segment.IsLiteral) return segment.Text;
        var text = segment.Text;
        var quote = text.IndexOf('"');
        // A quoted name inside a non-literal segment becomes the parameter name; an empty pair of
        // quotes falls through.
        if (quote >= 0 && text.IndexOf('"', quote + 1) is var close && close > quote + 1)
            return ":" + text[(quote + 1)..close];
        var cut = text.IndexOfAny(['[', '(', ' ', '.']);
        var head = (cut > 0 ? text[..cut] : text).Trim();
        // A segment starting with a cut character has no head and becomes the ":param"
        // placeholder.
        return head.Length > 0 ? ":" + head : ":param";
    }
}
