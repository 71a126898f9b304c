using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using NorlaRix.Core.Abstractions;

namespace NorlaRix.Core.Windows.Terminal;

// Terminal backend for Windows, built on the documented Windows Pseudoconsole API
// (ConPTY, available since Windows 10 1809). There is intentionally no forkpty/dlopen-libpty
// equivalent in user mode; child processes (pwsh.exe, bash.exe, …) own the pseudoconsole handles,
// which is the standard, supported model.

/// <summary>Raw P/Invoke surface for <c>kernel32.dll</c> used to host one ConPTY session.</summary>
[SupportedOSPlatform("windows")]
internal static class ConPty
{
    /// <summary>
    /// Constants passed to CreateProcess and UpdateProcThreadAttribute; their values are fixed by
    /// the Win32 headers and must not be changed.
    /// </summary>
    internal const uint EXTENDED_STARTUPINFO_PRESENT = 0x00080000;
    internal const int PROC_THREAD_ATTRIBUTE_PSEUDOCONSOLE = 0x00020016;
    internal const uint CREATE_UNICODE_ENVIRONMENT = 0x00000400;
    internal const int STILL_ACTIVE = 259;

    /// <summary>
    /// Field order and types mirror the native struct because Sequential layout is marshalled field
    /// by field.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct SECURITY_ATTRIBUTES
    {
        public int nLength;
        public nint lpSecurityDescriptor;
        public int bInheritHandle;
    }

    /// <summary>
    /// Passed by value to the pseudoconsole calls, so X is the column count and Y the row count,
    /// both limited to the short range.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct COORD
    {
        public short X;
        public short Y;
    }

    /// <summary>
    /// cb must be set to the size of the enclosing STARTUPINFOEX, otherwise CreateProcess ignores
    /// lpAttributeList.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct STARTUPINFO
    {
        public int cb;
        public nint lpReserved;
        public nint lpDesktop;
        public nint lpTitle;
        public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute;
        public int dwFlags;
        public short wShowWindow;
        public short cbReserved2;
        public nint lpReserved2;
        public nint hStdInput, hStdOutput, hStdError;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct STARTUPINFOEX
    {
        public STARTUPINFO StartupInfo;
        public nint lpAttributeList;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct PROCESS_INFORMATION
    {
        public nint hProcess, hThread;
        public int dwProcessId, dwThreadId;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern bool CreatePipe(out nint hReadPipe, out nint hWritePipe, nint lpPipeAttributes, int nSize);

    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern bool CloseHandle(nint hObject);

    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern bool ReadFile(nint hFile, byte[] lpBuffer, int nNumberOfBytesToRead, out int lpNumberOfBytesRead, nint lpOverlapped);

    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern bool WriteFile(nint hFile, byte[] lpBuffer, int nNumberOfBytesToWrite, out int lpNumberOfBytesWritten, nint lpOverlapped);

    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern bool InitializeProcThreadAttributeList(nint lpAttributeList, int dwAttributeCount, int dwFlags, ref nint lpSize);

    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern bool UpdateProcThreadAttribute(nint lpAttributeList, uint dwFlags, nint attribute, nint lpValue, nint cbSize, nint lpPreviousValue, nint lpReturnSize);

    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern void DeleteProcThreadAttributeList(nint lpAttributeList);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    internal static extern bool CreateProcess(
        string? lpApplicationName,
        string lpCommandLine,
        nint lpProcessAttributes,
        nint lpThreadAttributes,
        bool bInheritHandles,
        uint dwCreationFlags,
        nint lpEnvironment,
        string? lpCurrentDirectory,
        ref STARTUPINFOEX lpStartupInfo,
        out PROCESS_INFORMATION lpProcessInformation);

    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern uint WaitForSingleObject(nint hHandle, uint dwMilliseconds);

    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern bool GetExitCodeProcess(nint hProcess, out int lpExitCode);

    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern bool TerminateProcess(nint hProcess, uint uExitCode);

    // The console-hosting calls (CreatePseudoConsole/ResizePseudoConsole/ClosePseudoConsole) only
    // exist on Windows 10 1809+ — older builds do not export them. Their presence is therefore probed
    // at runtime through <see cref="Api"/>, and the imports below are only called once
    // <see cref="IsAvailable"/> is true; on a machine without ConPTY the terminal alone stays off.
    private delegate int CreatePseudoConsoleDelegate(COORD size, nint hInput, nint hOutput, uint flags, out nint phPC);
    private delegate int ResizePseudoConsoleDelegate(nint hPC, COORD size);
    private delegate void ClosePseudoConsoleDelegate(nint hPC);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Ansi)]
    private static extern nint GetModuleHandleA(string lpModuleName);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Ansi)]
    private static extern nint GetProcAddress(nint hModule, string procName);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern int CreatePseudoConsole(COORD size, nint hInput, nint hOutput, uint dwFlags, out nint phPC);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern int ResizePseudoConsole(nint hPC, COORD size);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern void ClosePseudoConsole(nint hPC);

    // kernel32.dll itself is always mapped on every supported Windows, so probing
    // GetProcAddress("CreatePseudoConsole") is a version check that loads nothing.
    private static readonly Lazy<(CreatePseudoConsoleDelegate? Create, ResizePseudoConsoleDelegate? Resize, ClosePseudoConsoleDelegate? Close)> Api =
        new(Resolve);

    private static (CreatePseudoConsoleDelegate?, ResizePseudoConsoleDelegate?, ClosePseudoConsoleDelegate?) Resolve()
    {
        try
        {
            var kernel32 = GetModuleHandleA("kernel32.dll");
            if (kernel32 == nint.Zero) return (null, null, null);

            var create = GetProcAddress(kernel32, "CreatePseudoConsole");
            var resize = GetProcAddress(kernel32, "ResizePseudoConsole");
            var close = GetProcAddress(kernel32, "ClosePseudoConsole");
            // All three exports must be present; a partial set is treated as no ConPTY, so
            // IsAvailable never reports a half-usable API.
            if (create == nint.Zero || resize == nint.Zero || close == nint.Zero) return (null, null, null);

            return (Marshal.GetDelegateForFunctionPointer<CreatePseudoConsoleDelegate>(create),
                Marshal.GetDelegateForFunctionPointer<ResizePseudoConsoleDelegate>(resize),
                Marshal.GetDelegateForFunctionPointer<ClosePseudoConsoleDelegate>(close));
        }
        catch
        {
            return (null, null, null);
        }
    }

    /// <summary>
    /// Checks only Create, which is sound because Resolve returns either all three delegates or
    /// none.
    /// </summary>
    internal static bool IsAvailable => Api.Value.Create != null;

    internal static int CreatePseudoConsole(COORD size, nint input, nint output, out nint handle)
    {
        handle = nint.Zero;
        // Without ConPTY the failure comes back as an HRESULT, so callers see the same failure
        // path as a real CreatePseudoConsole error.
        return IsAvailable ? CreatePseudoConsole(size, input, output, 0, out handle) : unchecked((int)0x80004001); // E_NOTIMPL
    }

    internal static void ResizeConsole(nint handle, COORD size)
    {
        if (IsAvailable) ResizePseudoConsole(handle, size);
    }

    internal static void CloseConsole(nint handle)
    {
        if (IsAvailable) ClosePseudoConsole(handle);
    }
}

/// <summary>
/// A live ConPTY-hosted shell session.
/// <para><b>Threading.</b> The parent side deals in plain anonymous pipe handles
/// (<c>CreatePipe</c>), so all I/O is blocking <c>ReadFile</c>/<c>WriteFile</c> — no
/// overlapped I/O. One dedicated thread pumps stdout into <see cref="Output"/>; one waits
/// on the process handle for the exit event. Writes are serialized privately.</para>
/// <para><b>Environment.</b> When the caller supplies extra variables, the block is built
/// explicitly for every start: this process's environment as the base, then the caller's
/// overlay. Otherwise the child inherits this process's block.</para>
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed class ConPtySession : ITerminalSession
{
    // Wide diagnostics for terminal start-up, gated so normal use stays silent:
    //   DALLAZO_PTY_DEBUG=1 dotnet run --project src/NorlaRix.App
    //   DALLAZO_PTY_DEBUG=1 ./NorlaRixGui
    private static readonly bool DebugEnabled =
        System.Environment.GetEnvironmentVariable("DALLAZO_PTY_DEBUG") == "1";

    private const int ReadBufferSize = 16 * 1024;
    private readonly object _writeLock = new();
    private readonly object _lifecycle = new();

    private nint _pseudoConsole = nint.Zero;
    private nint _stdinWrite = nint.Zero;    // parent writes shell input here
    private nint _stdoutRead = nint.Zero;    // parent reads shell output here
    private nint _process = nint.Zero;
    private nint _thread = nint.Zero;
    private nint _attributeList = nint.Zero;

    private Thread? _reader;
    private Thread? _waiter;
    private volatile bool _disposed;
    private volatile bool _running;
    private int? _exitCode;

    internal ConPtySession(TerminalStartInfo info, EventHandler<TerminalOutputEventArgs> onOutput)
    {
        Output += onOutput;

        // Clamping to 1..short.MaxValue keeps the narrowing cast from wrapping; for example 0
        // columns becomes 1 and 40000 becomes 32767.
        var columns = (short)Math.Clamp(info.Columns, 1, short.MaxValue);
        var rows = (short)Math.Clamp(info.Rows, 1, short.MaxValue);

        nint childInput = nint.Zero, childOutput = nint.Zero;
        try
        {
            // Two anonymous pipes: one into the pseudoconsole (input) and one out (output).
            if (!ConPty.CreatePipe(out childInput, out _stdinWrite, nint.Zero, 0))
                throw Win32("CreatePipe (stdin)");
            // Every handle gets its final owner before the next step, so the catch block and
            // Dispose can release whatever was already created.
            if (!ConPty.CreatePipe(out _stdoutRead, out childOutput, nint.Zero, 0))
                throw Win32("CreatePipe (stdout)");

            var hr = ConPty.CreatePseudoConsole(new ConPty.COORD { X = columns, Y = rows }, childInput, childOutput, out _pseudoConsole);
            if (hr != 0)
                throw new InvalidOperationException($"CreatePseudoConsole failed (HRESULT 0x{hr:X8}).");

            // Must come after the pseudoconsole exists, because the attribute list passes
            // _pseudoConsole by value.
            StartProcess(info);

            // The pseudoconsole holds its own copies of the child ends now, so the parent's
            // originals are closed here.
            var closers = (childInput, childOutput);
            // Zeroed before the close so that the catch block does not close the same handles a
            // second time.
            childInput = childOutput = nint.Zero;
            ConPty.CloseHandle(closers.childInput);
            ConPty.CloseHandle(closers.childOutput);

            // Only on a successful start does the session become observable as running. A
            // start-time failure above leaves IsRunning false.
            _running = true;

            // The threads start only after _running is set, so the first Output or Exited event
            // never sees IsRunning as false before it ends.
            _reader = new Thread(ReadLoop) { IsBackground = true, Name = "conpty-read" };
            _reader.Start();
            _waiter = new Thread(WaitLoop) { IsBackground = true, Name = "conpty-wait" };
            _waiter.Start();
        }
        catch
        {
            // Dispose closes only the parent-owned fields, so the child ends still held locally
            // are released here first.
            if (childInput != nint.Zero) ConPty.CloseHandle(childInput);
            if (childOutput != nint.Zero) ConPty.CloseHandle(childOutput);
            Dispose();
            throw;
        }
    }

    public event EventHandler<TerminalOutputEventArgs>? Output;
    public event EventHandler? Exited;

    public bool IsRunning => _running;
    public int? ExitCode => _exitCode;

    private void StartProcess(TerminalStartInfo info)
    {
        var startup = new ConPty.STARTUPINFOEX();
        startup.StartupInfo.cb = Marshal.SizeOf<ConPty.STARTUPINFOEX>();
        var size = nint.Zero;

        // Two-step attribute-list initialization: size query with a null list, then for real.
        ConPty.InitializeProcThreadAttributeList(nint.Zero, 1, 0, ref size);
        _attributeList = Marshal.AllocHGlobal(size);
        if (!ConPty.InitializeProcThreadAttributeList(_attributeList, 1, 0, ref size))
            throw Win32("InitializeProcThreadAttributeList");

        if (!ConPty.UpdateProcThreadAttribute(
                _attributeList,
                0,
                new nint(ConPty.PROC_THREAD_ATTRIBUTE_PSEUDOCONSOLE),
                _pseudoConsole,
                nint.Size,
                nint.Zero,
                nint.Zero))
            throw Win32("UpdateProcThreadAttribute");

        startup.lpAttributeList = _attributeList;

        var environmentBlock = BuildEnvironment(info.Environment);
        var pinned = nint.Zero;
        try
        {
            var flags = ConPty.EXTENDED_STARTUPINFO_PRESENT;
            // A null block makes the child inherit this process's environment;
            // CREATE_UNICODE_ENVIRONMENT is set only when a UTF-16 block is passed.
            if (environmentBlock != null)
            {
                pinned = Marshal.StringToHGlobalUni(environmentBlock);
                flags |= ConPty.CREATE_UNICODE_ENVIRONMENT;
            }

            var commandLine = BuildCommandLine(info.Executable, info.Args);
            // A missing directory falls back to the child inheriting this process's current
            // directory instead of failing CreateProcess.
            var cwd = Directory.Exists(info.WorkingDirectory) ? info.WorkingDirectory : null;

            if (!ConPty.CreateProcess(
                    null,
                    commandLine,
                    nint.Zero,
                    nint.Zero,
                    false,
                    flags,
                    pinned,
                    cwd,
                    ref startup,
                    out var pi))
            {
                throw Win32($"CreateProcess ('{info.Executable}')");
            }

            _process = pi.hProcess;
            _thread = pi.hThread;
            Debug($"CreateProcess ok, pid={pi.dwProcessId}, cmd={commandLine}");
        }
        finally
        {
            // CreateProcess (W) reads the block synchronously before returning —
            // nothing references it afterwards, on success or failure alike.
            if (pinned != nint.Zero)
            {
                Marshal.FreeHGlobal(pinned);
            }
        }
    }

    /// <summary>
    /// This process's environment with <paramref name="extra"/> overlaid — a complete <c>\0</c>
    /// separated <c>CREATE_UNICODE_ENVIRONMENT</c> block. <c>null</c> when there is no extra,
    /// which passes a null block through unchanged. Names compare case-insensitively; the block
    /// is emitted sorted by name as <c>CreateProcess</c> expects.
    /// </summary>
    private static string? BuildEnvironment(IReadOnlyDictionary<string, string>? extra)
    {
        if (extra == null || extra.Count == 0)
        {
            return null;
        }

        // The sorted, case-insensitive map means an overlay key such as "path" replaces the
        // inherited "Path" and does not add a duplicate.
        var merged = new SortedDictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (System.Collections.DictionaryEntry entry in System.Environment.GetEnvironmentVariables())
        {
            if (entry.Key is not string name || entry.Value is not string value)
            {
                continue;
            }

            merged[name] = value;
        }

        foreach (var kvp in extra)
        {
            merged[kvp.Key] = kvp.Value;
        }

        var block = new System.Text.StringBuilder();
        foreach (var kvp in merged)
        {
            block.Append(kvp.Key).Append('=').Append(kvp.Value).Append('\0');
        }

        // The extra NUL after the last "name=value\0" marks the end of the block, so an empty map
        // would still yield a valid terminator.
        block.Append('\0');
        return block.ToString();
    }

    /// <summary>
    /// Builds the command line from the executable and its arguments. The executable is quoted
    /// like every argument, so an exe path with a space (e.g. under <c>Program Files</c>) stays
    /// one argv entry, and the documented backslash/quote escape rule keeps paths with spaces
    /// and inner quotes intact.
    /// </summary>
    internal static string BuildCommandLine(string executable, IReadOnlyList<string> args)
    {
        var sb = new System.Text.StringBuilder();
        AppendQuoted(sb, executable);
        foreach (var arg in args)
        {
            sb.Append(' ');
            AppendQuoted(sb, arg);
        }

        return sb.ToString();
    }

    // Standard CommandLineToArgvW-compatible escaping: quote only when needed, backslashes
    // are only special when they directly precede a quote.
    private static void AppendQuoted(System.Text.StringBuilder sb, string value)
    {
        // An empty argument still gets quoted as "" so it stays a separate argv entry and is not
        // dropped.
        if (value.Length > 0 && value.IndexOfAny(new[] { ' ', '\t', '"' }) < 0)
        {
            sb.Append(value);
            return;
        }

        sb.Append('"');
        var backslashes = 0;
        foreach (var c in value)
        {
            if (c == '\\')
            {
                backslashes++;
                continue;
            }

            if (c == '"')
            {
                // Backslashes before a quote are doubled and one more escapes the quote; for
                // example a\"b becomes a\\\"b inside the quotes.
                sb.Append('\\', backslashes * 2 + 1);
                backslashes = 0;
            }
            else if (backslashes > 0)
            {
                sb.Append('\\', backslashes);
                backslashes = 0;
            }

            sb.Append(c);
        }

        // Trailing backslashes are doubled so the closing quote is not escaped; for example
        // C:\dir\ becomes "C:\dir\\".
        sb.Append('\\', backslashes * 2);
        sb.Append('"');
    }

    private void ReadLoop()
    {
        var buffer = new byte[ReadBufferSize];
        while (!_disposed)
        {
            if (!ConPty.ReadFile(_stdoutRead, buffer, buffer.Length, out var read, nint.Zero) || read <= 0)
            {
                Debug($"read loop ending: read={read}, lastError={Marshal.GetLastWin32Error()}");
                // On process exit the console is closed, which surfaces here as
                // ERROR_BROKEN_PIPE — an expected, quiet end of the stream.
                return;
            }

            try
            {
                // The same buffer is reused on the next read, so subscribers must copy the bytes
                // before they return.
                Output?.Invoke(this, new TerminalOutputEventArgs(buffer, read));
            }
            catch
            {
                // A faulting subscriber must not kill the pump.
            }
        }
    }

    private void WaitLoop()
    {
        // An infinite wait; this thread ends only when the process exits, or when the handle stops
        // being waitable.
        ConPty.WaitForSingleObject(_process, uint.MaxValue);
        if (ConPty.GetExitCodeProcess(_process, out var code))
        {
            _exitCode = code;
        }

        _running = false;
        try { Exited?.Invoke(this, EventArgs.Empty); } catch { }
    }

    public void Write(ReadOnlySpan<byte> data)
    {
        if (_disposed || data.IsEmpty || _stdinWrite == nint.Zero)
        {
            return;
        }

        // The span is copied outside the lock because a span cannot be captured, and WriteFile
        // needs an array.
        var buffer = data.ToArray();
        lock (_writeLock)
        {
            if (_disposed || _stdinWrite == nint.Zero)
            {
                return;
            }

            var offset = 0;
            while (offset < buffer.Length)
            {
                // Partial writes are resumed from the remainder; a failed or zero-byte write drops
                // the rest silently.
                var chunk = offset == 0 ? buffer : buffer[offset..];
                if (!ConPty.WriteFile(_stdinWrite, chunk, chunk.Length, out var written, nint.Zero) || written <= 0)
                {
                    return;
                }

                offset += written;
            }
        }
    }

    public void Resize(int columns, int rows)
    {
        if (_disposed || _pseudoConsole == nint.Zero)
        {
            return;
        }

        ConPty.ResizeConsole(_pseudoConsole, new ConPty.COORD
        {
            X = (short)Math.Clamp(columns, 1, short.MaxValue),
            Y = (short)Math.Clamp(rows, 1, short.MaxValue)
        });
    }

    public void Dispose()
    {
        lock (_lifecycle)
        {
            // The check-and-set is done under the lock so concurrent Dispose calls run the
            // teardown only once.
            if (_disposed)
            {
                return;
            }

            _disposed = true;
        }

        // Closing the pseudoconsole lets conhost tear the child down; the ReadFile loop then
        // fails with ERROR_BROKEN_PIPE and exits.
        // ClosePseudoConsole can block while the child stays alive, so close on a background
        // thread, wait briefly, and on timeout terminate the child process directly, after
        // which the close call itself returns promptly.
        var pseudoConsole = _pseudoConsole;
        _pseudoConsole = nint.Zero;
        if (pseudoConsole != nint.Zero)
        {
            var closer = new Thread(() => ConPty.CloseConsole(pseudoConsole)) { IsBackground = true, Name = "conpty-close" };
            closer.Start();
            if (!closer.Join(TimeSpan.FromSeconds(2)) && _process != nint.Zero)
            {
                ConPty.TerminateProcess(_process, 1);
                closer.Join(TimeSpan.FromSeconds(1));
            }
        }

        // Taking the write lock waits out any Write in progress before its handle is closed under
        // it.
        lock (_writeLock)
        {
            CloseHandle(ref _stdinWrite);
        }

        // The reader is joined before _stdoutRead is closed, so a pending ReadFile does not run
        // against a closed or reused handle.
        _reader?.Join(TimeSpan.FromSeconds(1));
        CloseHandle(ref _stdoutRead);

        _waiter?.Join(TimeSpan.FromSeconds(1));
        CloseHandle(ref _thread);
        CloseHandle(ref _process);

        // The attribute list references the pseudoconsole, so it is freed only after the console
        // is closed.
        if (_attributeList != nint.Zero)
        {
            ConPty.DeleteProcThreadAttributeList(_attributeList);
            Marshal.FreeHGlobal(_attributeList);
            _attributeList = nint.Zero;
        }

        _running = false;
    }

    private static Exception Win32(string what)
    {
        return new InvalidOperationException($"{what} failed: {Marshal.GetLastWin32Error()}");
    }

    internal static void CloseHandle(ref nint handle)
    {
        if (handle != nint.Zero)
        {
            ConPty.CloseHandle(handle);
            // The handle is zeroed through ref, so a repeat call is a no-op.
            handle = nint.Zero;
        }
    }

    private static void Debug(string message)
    {
        if (DebugEnabled)
        {
            Console.Error.WriteLine($"[conpty] {message}");
        }
    }
}

/// <summary>
/// Windows factory for ConPTY shell sessions; produces <see cref="ITerminalSession"/>s.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsTerminalSessionFactory : ITerminalSessionFactory
{
    /// <summary>
    /// The factory reports itself supported only when all three ConPTY exports resolved.
    /// </summary>
    public bool IsSupported => ConPty.IsAvailable;

    public ITerminalSession Start(TerminalStartInfo info, EventHandler<TerminalOutputEventArgs> onOutput)
    {
        return new ConPtySession(info, onOutput);
    }
}
