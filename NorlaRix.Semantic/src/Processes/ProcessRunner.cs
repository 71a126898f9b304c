/*
 * Runs one external program and reports how it ended. RunAsync starts the process with all three
 * streams redirected. It begins draining stdout and stderr before writing standard input, so a
 * child that fills an output pipe cannot stall the write. It then waits under a linked token that
 * fires on either the caller's cancellation or the timeout. Capture reads each stream to its end
 * but keeps only up to its cap.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Text;

namespace NorlaRix.Semantic.Processes;

/// <summary>
/// Starts one process from an argument vector (never through a shell), feeds its standard input,
/// captures its output up to the byte caps and stops it at the time limit or on cancellation.
/// </summary>
public sealed class ProcessRunner
{
    public async Task<ProcessRunResult> RunAsync(ProcessRequest request, ProcessLimits limits, CancellationToken ct = default)
    {
        var info = new ProcessStartInfo(request.Executable)
        {
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            CreateNoWindow = true,
        };
        // ArgumentList passes each argument as its own entry, so no quoting is done here.
        foreach (var argument in request.Arguments) info.ArgumentList.Add(argument);
        if (request.WorkingDirectory is { } directory) info.WorkingDirectory = directory;
        foreach (var (name, value) in request.Environment ?? new Dictionary<string, string>())
            info.Environment[name] = value;

        var clock = Stopwatch.StartNew();
        using var process = new Process { StartInfo = info };
        try
        {
            process.Start();
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or IOException)
        {
            return ProcessRunResult.Failed(ProcessOutcome.LaunchFailed, clock.Elapsed, ex.Message);
        }

        var stdout = Capture(process.StandardOutput.BaseStream, limits.MaxStandardOutputBytes);
        var stderr = Capture(process.StandardError.BaseStream, limits.MaxStandardErrorBytes);
        try
        {
            await process.StandardInput.WriteAsync(request.StandardInput ?? string.Empty);
            process.StandardInput.Close();
        }
        catch (IOException)
        {
            // The process closed its input early; what it printed still tells what happened.
        }

        using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
        limit.CancelAfter(limits.Timeout);
        try
        {
            await process.WaitForExitAsync(limit.Token);
        }
        catch (OperationCanceledException)
        {
            // Kill throws InvalidOperationException when the process has already exited, and that
            // case is ignored.
            try { process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
            // Both the caller's token and the timeout cancel the linked token, so checking ct
            // tells the two apart.
            return ProcessRunResult.Failed(ct.IsCancellationRequested ? ProcessOutcome.Cancelled : ProcessOutcome.TimedOut, clock.Elapsed);
        }

        var (output, outputTruncated) = await stdout;
        var (error, errorTruncated) = await stderr;
        return new ProcessRunResult(ProcessOutcome.Exited, process.ExitCode, output, error,
            outputTruncated, errorTruncated, clock.Elapsed);
    }

    /// <summary>Reads the stream to its end, keeping the first <paramref name="cap"/> bytes.</summary>
    private static async Task<(string Text, bool Truncated)> Capture(Stream stream, int cap)
    {
        var kept = new MemoryStream();
        var buffer = new byte[8192];
        var truncated = false;
        int read;
        while ((read = await stream.ReadAsync(buffer)) > 0)
        {
            // Example: with a cap of 10, 8 bytes already kept and a read of 5, room is 2, so
            // truncated is set and 2 bytes are written. Later reads have room 0 or less, write
            // nothing, and the loop still drains the stream.
            var room = cap - (int)kept.Length;
            if (read > room) truncated = true;
            kept.Write(buffer, 0, Math.Min(read, Math.Max(room, 0)));
        }
        // GetBuffer can be longer than the data, so only kept.Length bytes are decoded. A
        // multibyte character cut at the cap decodes as a replacement character.
        return (Encoding.UTF8.GetString(kept.GetBuffer(), 0, (int)kept.Length), truncated);
    }
}
