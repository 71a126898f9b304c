using System.Net.Http.Json;
using System.Text.Json;
using NorlaRix.Core.Common;

namespace NorlaRix.Core.CommandLine;

/// <summary>
/// <c>dallazo open [path]</c>: hand a project to a RUNNING window, or start one. It posts to that
/// window's <c>POST /open</c>.
///
/// A window already showing the project is the one that answers, so two windows never index one
/// repository and fight over one index file; otherwise a window with nothing open is reused. A
/// window showing a DIFFERENT project is never the one that answers, or "opened the project you
/// asked for" would be true of a server that opened nothing.
///
/// The window that answers is found the way a client reaches it: each live window's session file
/// names its address and token (AppSessions), and its <c>GET /state</c> reports the project it
/// holds. Session files left by windows that have since exited are skipped, not reported.
/// </summary>
public static class OpenCommand
{
	/// <summary>How long a session file gets to answer its health probe. Short: this is
	/// interactive, and a dead window's file must not add seconds to every invocation.</summary>
	private static readonly TimeSpan Probe = TimeSpan.FromSeconds(2);

	public const string Verb = "open";

	public const string Usage =
		"dallazo - open a project in NorlaRix.\r\n\r\n" +
		"  dallazo .                  open the current folder\r\n" +
		"  dallazo <path>             open that folder\r\n" +
		"  dallazo --help             this\r\n\r\n" +
		"A folder that is already open is brought to the front rather than opened twice - two windows on\r\n" +
		"one repository would both re-index it and fight over the same index file. A window with nothing\r\n" +
		"open is reused. Otherwise a new window starts.";

	public static int Run(string[] args, TextWriter stdout, TextWriter stderr)
	{
		// Help wins even when a path is also given.
		if (args.Contains("--help") || args.Contains("-h"))
		{
			stdout.WriteLine(Usage);
			return 0;
		}

		// The first non-flag argument is the project; without one, the current folder.
		var argument = args.FirstOrDefault(a => !a.StartsWith('-')) ?? ".";

		string root;
		try
		{
			// GetFullPath also resolves "." against the working directory.
			root = Path.GetFullPath(argument);
		}
		catch (Exception ex)
		{
			stderr.WriteLine("dallazo: " + argument + ": " + ex.Message);
			return 1;
		}

		// A path that neither exists as a file nor as a folder is rejected before any window is
		// contacted.
		if (!Directory.Exists(root) && !File.Exists(root))
		{
			stderr.WriteLine("dallazo: " + root + ": no such file or directory");
			return 1;
		}

		// Handed a file, the project is its folder, so "already open" cannot disagree about which
		// folder it means.
		if (File.Exists(root))
			root = Path.GetDirectoryName(root) ?? root;

		var window = FindWindow(root);
		if (window is { } running)
			return Post(running.Session, root, stdout, stderr);

		return Spawn(root, stdout, stderr);
	}

	/// <summary>
	/// The window that would open this project: one holding it already wins (so the same folder is
	/// never open twice), otherwise any window with nothing open. A window holding a DIFFERENT
	/// project is skipped — co-located instances each serve one project, so there may be several.
	/// </summary>
	private static WindowState? FindWindow(string path)
	{
		// Only the first reachable empty window is kept; a window already holding the project
		// still takes precedence if found later.
		WindowState? empty = null;

		foreach (var session in AppSessions.All())
		{
			var state = State(session);
			if (state is null)
				continue;

			if (state.HasProject)
			{
				// Matches when the requested folder is the window's project or inside it, so
				// opening a subfolder reuses that window.
				if (Contains(state.ProjectPath, path))
					return state with { AlreadyHasProject = true };
				continue;
			}

			empty ??= state;
		}

		return empty;
	}

	/// <summary>Null = not reachable, which is the answer for a session file left by a window that
	/// has since exited: an unreachable window is one that would not accept the request.</summary>
	private static WindowState? State(AppSession session)
	{
		try
		{
			using var http = new HttpClient();
			http.Timeout = Probe;
			// Each window authenticates with its own session token.
			http.DefaultRequestHeaders.Add("X-Dallazo-Token", session.Token);

			var body = http.GetStringAsync(session.BaseUrl + "/state").GetAwaiter().GetResult();

			// The HTTP API speaks snake_case.
			using var doc = JsonDocument.Parse(body);
			var root = doc.RootElement;
			// A missing has_project counts as no project; a non-boolean value throws and the
			// window is treated as unreachable.
			var hasProject = root.TryGetProperty("has_project", out var has) && has.GetBoolean();
			var projectPath = root.TryGetProperty("project_path", out var path)
				? path.GetString() ?? string.Empty
				: string.Empty;

			return new WindowState(session, hasProject, projectPath);
		}
		catch
		{
			return null;
		}
	}

	/// <summary>True when <paramref name="path"/> is <paramref name="root"/> or beneath it, under
	/// the platform's path rules — case-insensitive where the platform folds case.</summary>
	private static bool Contains(string root, string path)
	{
		if (string.IsNullOrWhiteSpace(root))
			return false;

		// Both sides are normalized so trailing separators and case differences on folding
		// platforms do not break the match.
		var rootFull = PathPolicy.Normalize(root);
		var full = PathPolicy.Normalize(path);
		return string.Equals(rootFull, full, PathPolicy.Comparison)
			|| full.StartsWith(rootFull + Path.DirectorySeparatorChar, PathPolicy.Comparison)
			|| full.StartsWith(rootFull + Path.AltDirectorySeparatorChar, PathPolicy.Comparison);
	}

	private static int Post(AppSession session, string path, TextWriter stdout, TextWriter stderr)
	{
		try
		{
			using var http = new HttpClient();
			// Longer than the two-second probe, since opening a project is real work for the
			// window.
			http.Timeout = TimeSpan.FromSeconds(10);
			http.DefaultRequestHeaders.Add("X-Dallazo-Token", session.Token);

			var content = new StringContent(
				PayloadJson.Serialize(new { project_path = path }),
				System.Text.Encoding.UTF8, "application/json");

			var response = http.PostAsync(session.BaseUrl + "/open", content).GetAwaiter().GetResult();
			var body = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();

			// A non-JSON error body throws here and is reported through the catch as a rejected
			// request.
			using var document = JsonDocument.Parse(body);
			var message = Str(document.RootElement, "message");
			var error = Str(document.RootElement, "error");

			if (response.IsSuccessStatusCode)
			{
				stdout.WriteLine(string.IsNullOrWhiteSpace(message) ? "Opened " + path : message);
				return 0;
			}

			// Report the application's own reason — "a window with files open cannot be replaced",
			// "already open", an unknown path — rather than an HTTP status the agent cannot act on.
			var reason = FirstNonEmpty(error, message) ?? body;
			stderr.WriteLine("dallazo: " + reason);
			return 1;
		}
		catch (Exception ex)
		{
			stderr.WriteLine("dallazo: the running window did not accept the request: " + ex.Message);
			return 1;
		}
	}

	/// <summary>
	/// Start a window on the project. ArgumentList, not Arguments: the path is whatever bytes the
	/// filesystem returned, and joining it into one string would split a path with a space.
	/// </summary>
	private static int Spawn(string path, TextWriter stdout, TextWriter stderr)
	{
		// PATH is searched here, so an installed copy outranks a dev build.
		var application = SiblingExecutable.Resolve(
			"NorlaRix.Desktop", "NorlaRix.Desktop");
		if (application is null)
		{
			stderr.WriteLine("dallazo: could not find the NorlaRix application beside this command.");
			return 1;
		}

		try
		{
			// The caller returns immediately; the window runs on its own.
			var info = new System.Diagnostics.ProcessStartInfo(application) { UseShellExecute = OperatingSystem.IsWindows() };
			info.ArgumentList.Add(path);
			System.Diagnostics.Process.Start(info);

			stdout.WriteLine("Opening " + path + "…");
			return 0;
		}
		catch (Exception ex)
		{
			stderr.WriteLine("dallazo: could not start the application: " + ex.Message);
			return 1;
		}
	}

	private static string? FirstNonEmpty(params string?[] values)
		=> values.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v));

	private static string? Str(JsonElement obj, string name)
		=> obj.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

	private sealed record WindowState(AppSession Session, bool HasProject, string ProjectPath, bool AlreadyHasProject = false);
}
