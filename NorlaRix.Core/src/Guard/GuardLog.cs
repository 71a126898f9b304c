using System.Globalization;

namespace NorlaRix.Core.Guard;

/// <summary>
/// What the redirector decided, one line per decision, so the difference between "never ran" and
/// "ran and found nothing" is visible.
///
/// Only <i>decisions that matter</i> are written: a refusal, an advisory, and a repeat that was swallowed.
/// A <c>None</c> verdict — the common case of a grep for a string that is not a symbol — is not logged,
/// because the hook runs on every Grep/Glob and would turn this into noise.
/// </summary>
internal static class GuardLog
{
    private const string FileName = "redirects.log";

    /// <summary>
    /// Best-effort, like every other write in the guard: the log is a diagnostic and must never be able
    /// to turn an allowed call into a blocked one.
    /// </summary>
    public static void Record(GuardOptions opts, HookPayload payload, GuardVerdict verdict, TimeSpan elapsed)
    {
        // A null symbol marks a None verdict; only decisions that name a symbol are logged.
        if (verdict.Symbol is null)
        {
            return;                                        // nothing decided — see class remarks
        }

        // Example: "3 decl in 2 file(s)".
        var facts = $"{verdict.Facts.Declarations} decl in {verdict.Facts.Files} file(s)";

        switch (verdict.Action)
        {
            case GuardAction.Deny:
                // The verb labels are padded to seven characters so the columns line up in the
                // log.
                Write(opts, "deny   ", payload, verdict.Symbol, facts, elapsed);
                break;

            case GuardAction.Suggest:
                Write(opts, "suggest", payload, verdict.Symbol, facts + " · " + WhyNotDenied(verdict, payload), elapsed);
                break;

            case GuardAction.Repeat:
                Write(opts, "repeat ", payload, verdict.Symbol, "already spoken to once this session", elapsed);
                break;
        }
    }

    /// <summary>
    /// Why a symbol that <i>would</i> make a denial was left as a note — the one fact that lets the log
    /// show, per run, that the plan-mode exception and the subagent exception are firing at all.
    /// </summary>
    private static string WhyNotDenied(GuardVerdict verdict, HookPayload payload) =>
        payload.IsPlanMode ? "plan mode"
            : payload.IsSubagent ? "subagent " + payload.AgentId
            : verdict.Facts.Declarations > 1 ? "not denied"
            : "unique name — grep answers it fine";

    private static void Write(GuardOptions opts, string verdict, HookPayload payload, string symbol, string detail, TimeSpan elapsed)
    {
        // With no state directory the log is skipped quietly rather than written to a default
        // location.
        if (opts.StateDirectory is null)
        {
            return;
        }

        try
        {
            Directory.CreateDirectory(opts.StateDirectory);

            var line = string.Join("  ", [
                DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
                verdict,
                $"{elapsed.TotalMilliseconds,6:0.0}ms",
                payload.ToolName.PadRight(5),
                symbol,
                detail,
                "pattern=" + payload.Pattern.Replace('\n', ' ').Replace('\r', ' '),
            ]);

            // Each line is appended, so the file grows across sessions and is never rotated here.
            File.AppendAllText(Path.Combine(opts.StateDirectory, FileName), line + Environment.NewLine);
        }
        catch
        {
            // Same rule as everywhere else in the guard: a log that cannot be written never blocks the agent.
        }
    }
}
