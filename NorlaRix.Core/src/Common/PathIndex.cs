using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.InteropServices;

namespace NorlaRix.Core.Common;

/// <summary>
/// A path→document index that survives what an agent actually writes.
///
/// Every producer in the tree spells the same document differently, and exact-key lookup failed
/// across the whole seam: <c>SearchHit.FilePath</c> is native (backslashed on Windows), the SCIP
/// index reports forward slashes, and an agent names <c>Infrastructure/Foo.cs</c> — not the
/// <c>src/Dallazo.Work/Infrastructure/Foo.cs</c> the commands echo. A miss returned an empty queue
/// rather than a fact, so an agent concluded "no references" where ground truth existed.
///
/// Two keys —
/// <list type="bullet">
///   <item>A full key: the path with separators folded to <c>/</c> and case folded where the
///         platform folds it.</item>
///   <item>The trailing <see cref="SuffixSegments"/> path segments, for a partial path.</item>
/// </list>
/// — plus <see cref="TryGet"/>, which resolves a suffix only when it names exactly one document. An
/// ambiguous partial is not guessed at: guessing is how the wrong file gets read while looking
/// right.
/// </summary>
public sealed class PathIndex<T>
{
	/// <summary>Enough segments to usually be unique, little enough that an agent remembers it:
	/// <c>Infrastructure/Persistence/Repositories/OrderSheetInfoRepository.cs</c>.</summary>
	private const int SuffixSegments = 3;

	/// <summary>
	/// Ordinal because keys are already case-folded by PathPolicy where the platform folds case.
	/// </summary>
	private readonly Dictionary<string, T> _exact = new(StringComparer.Ordinal);
	/// <summary>
	/// Maps each suffix key to every distinct full key ending in it; a list longer than one means
	/// that suffix is ambiguous.
	/// </summary>
	private readonly Dictionary<string, List<string>> _bySuffix = new(StringComparer.Ordinal);

	public int Count => _exact.Count;

	public void Add(string path, T value)
	{
		var full = PathPolicy.JoinKey(path);
		// A blank path yields an empty key and is not indexed.
		if (full.Length == 0)
			return;

		// A second Add for the same full key replaces the value but leaves the suffix lists
		// untouched, so the document is not counted twice.
		_exact[full] = value;

		// One entry per suffix length, so a partial naming the same three segments a later document
		// happens to share still fails by ambiguity rather than by collision.
		for (var length = 1; length <= SuffixSegments; length++)
		{
			// Lengths 1 to 3: for "a/b/c/d.cs" that is "d.cs", "c/d.cs" and "b/c/d.cs".
			var suffix = PathPolicy.SuffixKey(path, length);
			if (suffix.Length == 0)
				continue;

			if (!_bySuffix.TryGetValue(suffix, out var list))
				_bySuffix[suffix] = list = new List<string>();

			if (!list.Contains(full, StringComparer.Ordinal))
				list.Add(full);
		}
	}

	/// <summary>
	/// Resolves a producer's path or an agent's partial of it. An exact key always wins; a suffix
	/// resolves only to a unique document — two files ending in the same three segments would make
	/// "Program.cs" silently mean one of them, which is worse than not resolving at all.
	/// </summary>
	public bool TryGet(string path, [MaybeNullWhen(false)] out T value)
	{
		var full = PathPolicy.JoinKey(path);
		// The exact key is tried first, so a full path resolves even when its suffix is shared
		// with another document.
		if (full.Length > 0 && _exact.TryGetValue(full, out value))
			return true;

		// Only the three-segment suffix is looked up; a one- or two-segment partial like "Foo.cs"
		// finds a three-segment key only if the query itself has exactly three segments.
		if (full.Length > 0 &&
			_bySuffix.TryGetValue(PathPolicy.SuffixKey(path, SuffixSegments), out var owners) &&
			owners.Count == 1)
		{
			return _exact.TryGetValue(owners[0], out value);
		}

		value = default;
		return false;
	}

	public bool Contains(string path) => TryGet(path, out _);
}

public static class PathPolicy
{
	/// <summary>
	/// How filesystem paths compare on this host: case-sensitive on Linux, case-insensitive
	/// elsewhere. Folding the decision here means "is this the same file" and "do these share a
	/// case-insensitive prefix" can no longer disagree.
	/// </summary>
	public static StringComparison Comparison { get; } =
		RuntimeInformation.IsOSPlatform(OSPlatform.Linux) ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;

	/// <summary>The comparer counterpart of <see cref="Comparison"/>.</summary>
	public static StringComparer Comparer { get; } =
		RuntimeInformation.IsOSPlatform(OSPlatform.Linux) ? StringComparer.Ordinal : StringComparer.OrdinalIgnoreCase;

	public static string Normalize(string path)
	{
		// Trailing separators are removed so "C:\work\" and "C:\work" compare equal; lowercasing
		// happens only where the host compares case-insensitively.
		var full = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
		return Comparison == StringComparison.OrdinalIgnoreCase ? full.ToLowerInvariant() : full;
	}

	/// <summary>
	/// Separator-folded and case-folded: the full KEY under which <see cref="PathIndex{T}"/> stores
	/// a document and under which a lookup finds one. Distinct from <see cref="Normalize"/>, which
	/// must not fold separators — a repository's root is not a candidate to be given forward
	/// slashes, and <see cref="Contains"/> depends on <see cref="System.IO.Path.DirectorySeparatorChar"/>
	/// being the separator that follows it.
	/// </summary>
	public static string JoinKey(string path)
	{
		if (string.IsNullOrWhiteSpace(path))
			return string.Empty;

		string full;
		// A path GetFullPath rejects is still keyed from its raw text rather than dropped.
		try { full = Path.GetFullPath(path); } catch { full = path; }

		// Backslashes are folded even on Linux, so a Windows-spelled producer path matches a
		// slash-spelled one.
		full = full.Replace('\\', '/').TrimEnd('/');
		return Comparison == StringComparison.OrdinalIgnoreCase ? full.ToLowerInvariant() : full;
	}

	/// <summary>
	/// The slash-spelled form git expects for a pathspec. <c>--since &lt;floor&gt; -- &lt;file&gt;</c>
	/// hands the file over unchanged, and git matches the working tree with slashes: a backslash
	/// pathspec is matched as a literal file name, if at all.
	/// </summary>
	public static string ToGitPath(string path)
		=> OperatingSystem.IsWindows() ? path.Replace('\\', '/') : path;

	/// <summary>
	/// Whether <paramref name="candidate"/> names <paramref name="root"/> or something beneath it.
	/// This is CONTAINMENT, not a prefix test: <c>candidate.StartsWith(root)</c> wrongly admits a
	/// SIBLING whose name begins with the root — <c>work</c> would contain <c>work-old\x.cs</c>,
	/// whose relative path would then be <c>-old\x.cs</c>. The boundary is tested ordinally on the
	/// raw forms the caller passes in.
	/// </summary>
	public static bool Contains(string root, string candidate)
		=> string.Equals(root, candidate, StringComparison.Ordinal)
			|| candidate.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.Ordinal)
			|| candidate.StartsWith(root + Path.AltDirectorySeparatorChar, StringComparison.Ordinal);

	/// <summary>
	/// The trailing <paramref name="segments"/> segments of a path, joined by '/'. Deliberately
	/// uses the same folding as a full key: a suffix that round-tripped through different casing or
	/// separators should find what the full key would have found.
	/// </summary>
	public static string SuffixKey(string path, int segments)
	{
		// A null path gives an empty suffix; fewer parts than requested yield all of them.
		var parts = (path ?? string.Empty).Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries);
		var suffix = string.Join('/', parts.TakeLast(segments));
		return Comparison == StringComparison.OrdinalIgnoreCase ? suffix.ToLowerInvariant() : suffix;
	}
}
