using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Channels;
using Avalonia.Threading;
using NorlaRix.Core.Common;
using NorlaRix.Core.Relationships;

namespace NorlaRix.Desktop.Services.Live;

/// <summary>
/// How the desktop app serves <see cref="LiveProtocol">/live/v1</see>. One HTTP
/// listener on a loopback port, handling each request on its own task so a stream
/// subscriber never holds up a request.
///
/// Every event passes through a single outbound channel consumed by one pump task,
/// which writes each frame to every subscriber in turn. A subscriber whose write
/// fails is dropped.
/// </summary>
public sealed class LiveBridge : IDisposable
{
    /// <summary>Fired on the UI thread when a client attaches to or leaves <c>/events</c>.</summary>
    public event Action? ClientsChanged;

    public Func<LiveState>? StateProvider { get; set; }

    public Func<string, bool, int?, string?, FlowView>? FlowProvider { get; set; }

    public Func<string, string?>? AppLabelProvider { get; set; }

    public Func<RevealRequest, RevealResult>? RevealHandler { get; set; }

    /// <summary>Opens a project folder the way the UI does.</summary>
    public Func<string, RevealResult>? OpenHandler { get; set; }

    /// <summary>Called on the UI thread when a client asks the app to show itself.</summary>
    public Action? WindowActivator { get; set; }

    // Publish only queues frames into the outbound channel; the pump task is the one
    // that writes them to the subscriber streams.
    private readonly ConcurrentDictionary<Guid, Stream> _subscribers = new();
    // Serializes writes to subscriber streams between the pump and a new subscriber's snapshot.
    private readonly SemaphoreSlim _writeGate = new(1, 1);
    private HttpListener? _listener;
    private CancellationTokenSource? _stopping;
    private Channel<byte[]>? _outbound;
    private string _token = string.Empty;

    public bool HasClients => !_subscribers.IsEmpty;

    /// <summary>The bound loopback port, or 0 while stopped.</summary>
    public int Port { get; private set; }

    public bool IsRunning => _listener is not null;

    public string? LastError { get; private set; }

    public void Start()
    {
        // Start is a no-op while a listener exists, so a second call keeps the current port and
        // token.
        if (_listener is not null)
            return;

        try
        {
            // The probe port is released before HttpListener binds it, so another process could
            // take it in between; the catch below covers that failure.
            Port = FreeLoopbackPort();
            // 16 random bytes give a 32-character hex token, renewed on every start, so an old
            // session file never authorizes a new run.
            _token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));

            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{Port}/");
            listener.Start();
            _listener = listener;
            _stopping = new CancellationTokenSource();
            _outbound = Channel.CreateUnbounded<byte[]>(new UnboundedChannelOptions { SingleReader = true });
            // The session file is written only after the listener is live, so a client reading it
            // finds a port that already answers.
            WriteSessionFile();
            _ = Task.Run(() => AcceptLoopAsync(listener, _stopping.Token));
            _ = Task.Run(() => PumpAsync(_outbound.Reader, _stopping.Token));
        }
        catch (Exception ex)
        {
            // Stop resets whatever part of startup succeeded, and LastError is set after it
            // because Stop does not clear it.
            Stop();
            LastError = ex.Message;
        }
    }

    public void Stop()
    {
        try
        {
            // Cancelling first ends the pump and accept loops before their streams and listener
            // are disposed beneath them.
            _stopping?.Cancel();
            _outbound?.Writer.TryComplete();
            foreach (var id in _subscribers.Keys)
                Detach(id);
            _listener?.Close();
        }
        catch
        {
            // Best effort: the process may be closing down behind us.
        }
        // These are cleared outside the try so that a throwing close still leaves IsRunning false
        // and Start usable again.
        _listener = null;
        _stopping = null;
        _outbound = null;
        DeleteSessionFile();
    }

    public void Dispose() => Stop();

    /// <summary>Tells every subscriber the application's state just changed.</summary>
    public void NotifyStateChanged() => Publish("state", () => StateJsonSafe());

    /// <summary>Tells every subscriber a reindex just completed.</summary>
    public void NotifyReindexed() => Publish("reindexed", () => StateJsonSafe());

    /// <summary>
    /// Tells every subscriber to open a file at a line. The JSON is only built
    /// when at least one subscriber is attached.
    /// </summary>
    public void RequestOpen(string file, int line)
        => Publish("open", () => PayloadJson.Serialize(new { file, line }));

    /// <summary>The state snapshot as JSON, falling back to the unknown state if the provider throws.</summary>
    private string StateJsonSafe()
    {
        // A null provider and a throwing provider both yield the same unknown state, so
        // subscribers always receive a well-formed frame.
        try { return PayloadJson.Serialize(StateProvider?.Invoke() ?? Unknown); }
        catch { return PayloadJson.Serialize(Unknown); }
    }

    private void Publish(string name, Func<string> json)
    {
        // With no subscribers the payload delegate is never invoked, so events with nobody
        // listening cost no serialization.
        if (_subscribers.IsEmpty)
            return;

        // Each frame follows the server-sent events format: an event line, a data line, then a
        // blank line ending the frame.
        _outbound?.Writer.TryWrite(Encoding.UTF8.GetBytes($"event: {name}\ndata: {json()}\n\n"));
    }

    private async Task PumpAsync(ChannelReader<byte[]> frames, CancellationToken token)
    {
        try
        {
            await foreach (var frame in frames.ReadAllAsync(token))
            {
                await _writeGate.WaitAsync(token);
                try
                {
                    // Frames are written to subscribers one after another, so a slow subscriber delays
                    // delivery to the others that follow it.
                    foreach (var (id, stream) in _subscribers)
                    {
                        try
                        {
                            await stream.WriteAsync(frame, token);
                            await stream.FlushAsync(token);
                        }
                        catch
                        {
                            // A failed write drops only that subscriber, and the loop goes on to the
                            // rest for the same frame.
                            Detach(id);
                        }
                    }
                }
                finally
                {
                    _writeGate.Release();
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    private void Detach(Guid id)
    {
        // TryRemove ensures that when the pump and Stop both detach one id, only one disposes the
        // stream and raises ClientsChanged.
        if (_subscribers.TryRemove(id, out var stream))
        {
            try
            {
                stream.Dispose();
            }
            catch
            {
                // Already gone.
            }

            Dispatcher.UIThread.Post(() => ClientsChanged?.Invoke());
        }
    }

    private async Task AcceptLoopAsync(HttpListener listener, CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            HttpListenerContext context;
            try
            {
                // Closing the listener makes this await throw, which is how the loop stops after
                // Stop.
                context = await listener.GetContextAsync();
            }
            catch
            {
                break;
            }

            // One subscriber must not hold up another request. Awaited here, the first
            // /events connection would park every later caller in accept.
            _ = Task.Run(() => HandleAsync(context));
        }
    }

    private async Task HandleAsync(HttpListenerContext context)
    {
        try
        {
            // Every endpoint requires the token, and an unknown path returns 401 before 404.
            if (!Authorized(context.Request))
            {
                await WriteJson(context, 401, new { error = "Missing or wrong session token." });
                return;
            }

            var path = context.Request.Url?.AbsolutePath;
            switch (path)
            {
                case "/state":
                    await WriteJson(context, 200, await OnUi(() => StateProvider?.Invoke() ?? Unknown));
                    return;
                case "/palette":
                    await WriteJson(context, 200, FlowPayload.Palette());
                    return;
                case "/flow":
                    await WriteFlow(context);
                    return;
                case "/reveal":
                    await WriteReveal(context);
                    return;
                case "/open":
                    await WriteOpen(context);
                    return;
                case "/events":
                    // The response is deliberately left open; the stream remains registered until
                    // a write to it fails or Stop detaches it.
                    Subscribe(context);
                    return;
                default:
                    await WriteJson(context, 404, new { error = "Unknown endpoint." });
                    return;
            }
        }
        catch (Exception ex)
        {
            // If headers or the body were already sent, writing the 500 fails too, and that
            // failure is swallowed.
            try { await WriteJson(context, 500, new { error = ex.Message }); } catch { }
        }
    }

    private async Task WriteFlow(HttpListenerContext context)
    {
        var query = context.Request.QueryString;
        var focus = string.IsNullOrWhiteSpace(query["focus"]) ? null : query["focus"];
        // Only a case-insensitive "true" enables separation; any other value or a missing one
        // reads as false.
        var separated = string.Equals(query["separated"], "true", StringComparison.OrdinalIgnoreCase);
        // "band" names the composition to show; "app" names another application whose
        // layout is requested. An unparseable "band" reads as none.
        int? band = int.TryParse(query["band"], out var parsed) ? parsed : null;
        var app = string.IsNullOrWhiteSpace(query["app"]) ? null : query["app"];

        var view = await OnUi(() => FlowProvider?.Invoke(focus, separated, band, app));
        if (view is null)
        {
            // A null view is explained from the state: either no project is open or its flow has
            // not been built yet.
            var snapshot = await OnUi(() => StateProvider?.Invoke() ?? Unknown);
            await WriteJson(context, 409, new
            {
                error = snapshot.HasProject
                    ? "The desktop app has not built the project flow for " + snapshot.ProjectName
                      + " yet — open its Relationships tab once."
                    : "The desktop app has no project open.",
            });
            return;
        }

        var appLabel = app is null ? null : await OnUi(() => AppLabelProvider?.Invoke(app));
        await WriteJson(context, 200, FlowPayload.View(view, focus, separated, band, app: app, appLabel: appLabel));
    }

    private async Task WriteReveal(HttpListenerContext context)
    {
        using var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8);
        var body = await reader.ReadToEndAsync();
        // An empty body parses as an empty object, which then fails the file check with 400;
        // malformed JSON throws and becomes 500.
        using var document = System.Text.Json.JsonDocument.Parse(
            string.IsNullOrWhiteSpace(body) ? "{}" : body);

        var file = document.RootElement.TryGetProperty("file", out var f) ? f.GetString() : null;
        var root = document.RootElement.TryGetProperty("root", out var r) ? r.GetString() : null;
        if (string.IsNullOrWhiteSpace(file))
        {
            await WriteJson(context, 400, new { error = "reveal requires a 'file'." });
            return;
        }

        // The handler is copied once so a concurrent reassignment cannot change between the null
        // check and the call.
        var handler = RevealHandler;
        if (handler is null)
        {
            await WriteJson(context, 409, new { ok = false, message = "The desktop app cannot navigate right now." });
            return;
        }

        var result = await OnUi(() =>
        {
            // The window is raised before navigating, so a refused reveal is still visible to the
            // user.
            WindowActivator?.Invoke();
            return handler(new RevealRequest(file, root));
        });
        await WriteJson(context, result.Ok ? 200 : 409, result);
    }

    private async Task WriteOpen(HttpListenerContext context)
    {
        using var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8);
        var body = await reader.ReadToEndAsync();
        using var document = System.Text.Json.JsonDocument.Parse(
            string.IsNullOrWhiteSpace(body) ? "{}" : body);

        // Unlike reveal there is no root: the path names the project folder itself.
        var path = document.RootElement.TryGetProperty("project_path", out var p) ? p.GetString() : null;
        if (string.IsNullOrWhiteSpace(path))
        {
            await WriteJson(context, 400, new { error = "open requires a 'project_path'." });
            return;
        }

        var handler = OpenHandler;
        if (handler is null)
        {
            await WriteJson(context, 409, new { ok = false, message = "The desktop app cannot open a project right now." });
            return;
        }

        // Activated either way: the caller asked for a project, so a refused open
        // should be visible rather than appear to do nothing.
        var result = await OnUi(() =>
        {
            WindowActivator?.Invoke();
            return handler(path);
        });
        await WriteJson(context, result.Ok ? 200 : 409, result);
    }

    private void Subscribe(HttpListenerContext context)
    {
        var response = context.Response;
        response.StatusCode = 200;
        response.ContentType = "text/event-stream";
        response.Headers.Add("Cache-Control", "no-cache");
        // Chunked encoding is needed because an event stream has no known content length.
        response.SendChunked = true;

        var id = Guid.NewGuid();
        // The subscriber is registered before the snapshot write, so a frame published meanwhile
        // may reach it ahead of the snapshot.
        _subscribers[id] = response.OutputStream;
        Dispatcher.UIThread.Post(() => ClientsChanged?.Invoke());

        // The current state goes straight to the new subscriber.
        _writeGate.Wait();
        try
        {
            var snapshot = Encoding.UTF8.GetBytes("event: state\ndata: " + StateJsonSafe() + "\n\n");
            // This write is synchronous and holds the write gate, so the pump cannot write to the
            // same stream concurrently.
            response.OutputStream.Write(snapshot);
            response.OutputStream.Flush();
        }
        catch
        {
            Detach(id);
        }
        finally
        {
            _writeGate.Release();
        }
    }

    private bool Authorized(HttpListenerRequest request) =>
        _token.Length > 0
        && (string.Equals(request.Headers["X-Dallazo-Token"], _token, StringComparison.Ordinal)
            || string.Equals(request.QueryString["token"], _token, StringComparison.Ordinal));

    /// <summary>Runs the work on the UI thread, which owns every view model.</summary>
    private static Task<T> OnUi<T>(Func<T> work) => Dispatcher.UIThread.InvokeAsync(work).GetTask();

    private static async Task WriteJson(HttpListenerContext context, int status, object payload)
    {
        var bytes = Encoding.UTF8.GetBytes(PayloadJson.Serialize(payload));
        context.Response.StatusCode = status;
        context.Response.ContentType = "application/json; charset=utf-8";
        // A fixed content length lets the client detect the end of the body once Close runs.
        context.Response.ContentLength64 = bytes.Length;
        await context.Response.OutputStream.WriteAsync(bytes);
        context.Response.Close();
    }

    private void WriteSessionFile()
    {
        AppSessions.Prune();
        AppSessions.Write(Environment.ProcessId, Port, _token);
    }

    private static void DeleteSessionFile() => AppSessions.Delete(Environment.ProcessId);

    private static int FreeLoopbackPort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    /// <summary>
    /// No project and empty names, so error messages and the stream have a state to report when
    /// there is no provider.
    /// </summary>
    private static readonly LiveState Unknown = new(false, string.Empty, string.Empty, false, null, false, null, null, null);
}
