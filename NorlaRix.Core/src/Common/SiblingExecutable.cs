namespace NorlaRix.Core.Common;

/// <summary>
/// Locates a helper binary that another product feature drives as a subprocess: the launcher
/// behind the command shim runs the application, and the application drives the orchestrator and
/// MCP. Four methods each carried the same search — the running directory, PATH, then a dev build
/// under bin/Debug — and disagreed on everything after it: one filtered PATH entries through
/// <c>File.Exists</c> (deliberately, so Windows does not fall back to the working directory), one
/// did not, one also tried the bin directory a level up.
/// </summary>
public static class SiblingExecutable
{
	/// <summary>The file name this host actually runs.</summary>
	public static string NameOf(string stem)
		=> OperatingSystem.IsWindows() ? stem + ".exe" : stem;

	/// <summary>
	/// Resolution order: the directory a runner or a published install lays its binaries out in,
	/// then the shell, then — during development — a dev build of whichever project produces it.
	///
	/// <paramref name="searchPath"/> is FALSE where a caller detects whether the application is
	/// installed BY resolving this at all, so a development build on PATH would make the answer
	/// depend on the developer's environment.
	/// </summary>
	public static string? Resolve(string stem, string? devProject, bool searchPath = true)
	{
		// On Windows the stem gains ".exe", so "NorlaRix.Desktop" is looked up as
		// "NorlaRix.Desktop.exe".
		var exe = NameOf(stem);

		var beside = Path.Combine(AppContext.BaseDirectory, exe);
		if (File.Exists(beside))
			return beside;

		if (searchPath)
		{
			var onPath = ExecutableProbe.Resolve(exe);
			if (onPath is not null)
				return onPath;
		}

		// The dev build is the last resort and may be null when nothing has been built.
		if (devProject is not null)
			return NewestDevBuild(devProject, exe);

		return null;
	}

	/// <summary>
	/// Walks up from this assembly to the repository root and then <c>src/&lt;project&gt;/bin</c>,
	/// returning the most recently written match.
	///
	/// A search that enumerates ALL matches and takes the newest is independent of how the build
	/// nests configuration, target framework and runtime identifier beneath <c>bin</c>.
	/// </summary>
	private static string? NewestDevBuild(string project, string exe)
	{
		var repoRoot = RepositoryRoot();
		if (repoRoot is null)
			return null;

		var packageRoot = Path.Combine(repoRoot, "src", project, "bin");
		if (!Directory.Exists(packageRoot))
			return null;

		try
		{
			// Enumeration failures such as an inaccessible subfolder end the search with null
			// rather than a partial answer.
			return Directory.EnumerateFiles(packageRoot, exe, SearchOption.AllDirectories)
				.OrderByDescending(File.GetLastWriteTimeUtc)
				.FirstOrDefault();
		}
		catch
		{
			return null;
		}
	}

	private static string? RepositoryRoot()
	{
		// Climbs to the filesystem root; a published install with no solution file above it gets
		// null.
		for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir is not null; dir = dir.Parent)
		{
			if (File.Exists(Path.Combine(dir.FullName, "NorlaRix.slnx")))
				return dir.FullName;
		}

		return null;
	}
}
