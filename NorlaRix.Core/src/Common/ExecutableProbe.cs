namespace NorlaRix.Core.Common;

/// <summary>
/// Whether an executable of a given name resolves on PATH. On Unix a PATH entry must be executable
/// (a non-executable file of that name is not a runnable tool), and on Windows the filename needs a
/// PATHEXT/executable extension.
/// </summary>
public static class ExecutableProbe
{
	/// <summary>True when <paramref name="fileName"/> (or any provided alternative) is a real
	/// file/command on PATH. Exceptions from a malformed environment are swallowed — "not found"
	/// is the correct answer there.</summary>
	public static bool IsOnPath(string fileName, IEnumerable<string>? alsoTry = null)
		=> Resolve(fileName, alsoTry) is not null;

	/// <summary>The full path of the first match, or null.</summary>
	public static string? Resolve(string fileName, IEnumerable<string>? alsoTry = null)
	{
		// The primary name is tried first, then alternatives in the order given; within each
		// directory every name is tried before moving to the next directory, so PATH order
		// outranks name order.
		var names = new List<string> { fileName };
		if (alsoTry != null)
			names.AddRange(alsoTry);

		var path = Environment.GetEnvironmentVariable("PATH");
		if (string.IsNullOrEmpty(path))
			return null;

		// Empty entries from a leading, trailing or doubled separator are dropped rather than
		// combined into a relative path.
		foreach (var dir in path.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
		{
			foreach (var name in names)
			{
				try
				{
					// Quotes are stripped because Windows PATH entries may be quoted to hold a
					// semicolon or space.
					var candidate = Path.Combine(dir.Trim('"'), name);
					if (File.Exists(candidate) && IsExecutable(candidate))
						return candidate;
				}
				catch
				{
					// malformed PATH entry — skip it
				}
			}
		}

		return null;
	}

	private static bool IsExecutable(string path)
	{
		if (OperatingSystem.IsWindows())
			return HasWindowsExecutableExtension(path);

		try
		{
			// Any one of the three execute bits counts; whether this process may actually run it
			// is not checked.
			return (File.GetUnixFileMode(path) &
				(UnixFileMode.UserExecute | UnixFileMode.GroupExecute | UnixFileMode.OtherExecute)) != 0;
		}
		catch
		{
			return true; // permission probing failed; treat as runnable and let the launch tell us.
		}
	}

	private static bool HasWindowsExecutableExtension(string path)
	{
		var extension = Path.GetExtension(path);
		// A bare name like "git" is never executable on Windows, since PATHEXT matching needs an
		// extension.
		if (string.IsNullOrEmpty(extension))
			return false;

		var pathExt = Environment.GetEnvironmentVariable("PATHEXT");
		if (string.IsNullOrWhiteSpace(pathExt))
			pathExt = ".COM;.EXE;.BAT;.CMD;.VBS;.VBE;.JS;.JSE;.WSF;.WSH;.MSC";
		foreach (var candidate in pathExt.Split(';', StringSplitOptions.RemoveEmptyEntries))
		{
			// Entries are trimmed, so ".EXE ; .CMD" still matches ".cmd" case-insensitively.
			if (extension.Equals(candidate.Trim(), StringComparison.OrdinalIgnoreCase))
				return true;
		}

		return false;
	}
}
