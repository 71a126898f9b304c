using System.Diagnostics;

namespace NorlaRix.Core.Guard;

/// <summary>
/// Entry point for the PreToolUse hook.
///
/// Claude Code runs it once per Grep/Glob with the tool call on stdin as JSON, and reads stdout:
/// nothing means "do not interfere", a refusal stops the call, an advisory lets it through and is put in
/// front of the agent with the query that would have answered better. Exit code 0 in every case — a
/// hook that crashes with code 2 blocks the call, so any failure here must collapse to "do not interfere".
/// </summary>
public static class GuardEntryPoint
{
    public const string Verb = "guard";

    public const string Usage = """
        dallazo-mcp guard - the NorlaRix PreToolUse hook.

          dallazo-mcp guard --repo <path> --state <dir>

        Reads a Claude Code PreToolUse payload on stdin. If the Grep/Glob pattern names a symbol the
        repository's index declares, it names the MCP call that answers it better -- once per pattern
        per session. Usually as a note that lets the search run; as a refusal only when the name has
        several declarations and the agent is neither planning nor a subagent. Otherwise it prints
        nothing, which means "no decision".

        It is not registered by hand: the desktop app writes the hook when it launches an agent.
        """;

    public static int Run(string[] args, TextReader stdin, TextWriter stdout, TextWriter stderr)
    {
        // The stopwatch starts before parsing so the logged time covers the whole hook run.
        var clock = Stopwatch.StartNew();

        // Help is answered before the try block; it writes only usage text and still exits 0.
        if (args.Contains("--help") || args.Contains("-h"))
        {
            stdout.WriteLine(Usage);
            return 0;
        }

        try
        {
            var opts = GuardOptions.Parse(args);
            var payload = HookPayload.Read(stdin);

            // A missing index path means there is no store to consult, so the hook makes no
            // decision.
            if (payload is null || opts.IndexPath is null)
            {
                return 0;                                  // unparseable payload / no store: do not interfere
            }

            var verdict = Redirector.Evaluate(payload, opts);

            // No output is the "no decision" signal, so nothing at all is written for a None
            // verdict.
            if (verdict.Output is not null)
            {
                stdout.Write(verdict.Output);
                // Flush before logging, so the verdict reaches the reader even if logging is slow.
                stdout.Flush();
            }

            // Logging runs after the verdict is written, so a slow or failing log never delays or
            // changes the answer.
            GuardLog.Record(opts, payload, verdict, clock.Elapsed);
            return 0;
        }
        catch (Exception e)
        {
            // Writing to stderr can itself throw when the stream is closed; that is swallowed so
            // the exit code stays 0.
            try { stderr.WriteLine("dallazo-guard: " + e.Message); } catch { /* stderr closed is fine */ }
            return 0;                                       // never block the agent because the hook broke
        }
    }
}
