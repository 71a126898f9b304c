namespace NorlaRix.Core.Common;

/// <summary>
/// Vendored-dependency layouts shared across language analyzers. Centralizes the "is this `packages/` a vendored tree,
/// or a monorepo's own package directory?" decision that bare path matches can't (a `packages/` segment
/// matches BOTH). Each analyzer keeps its own prune segments; only this cross-cutting structural fallback is shared.
/// </summary>
internal static class VendorDirs
{
	/// <summary>
	/// The one segment name that can mean either layout.
	/// </summary>
	private const string Ambiguous = "packages"; // Composer type-grouped dir vs pnpm/npm/uv workspace convention

	/// <summary>A `packages/` directory is a vendored tree (NuGet) rather than a monorepo's own package directory
	/// when it carries NuGet's markers (repositories.config or a *.nupkg at its root, or a *.nuspec in one of its
	/// folders) and none of the package folders it contains holds a workspace manifest
	/// (package.json/composer.json/pyproject.toml).</summary>
	public static bool IsVendoredPackagesDir(string fullPath)
	{
		// Compared case-insensitively, so `Packages` is recognized as well as `packages`.
		if (string.IsNullOrEmpty(fullPath) || !string.Equals(Path.GetFileName(fullPath), Ambiguous, StringComparison.OrdinalIgnoreCase))
			return false;
		try {
			// NuGet's packages/ folder carries repositories.config or .nupkg files at its root.
			if (File.Exists(Path.Combine(fullPath, "repositories.config")) ||
				Directory.EnumerateFiles(fullPath, "*.nupkg", SearchOption.TopDirectoryOnly).Any())
				return true;
			// A monorepo workspace is one package directory per package and therefore has a package
			// manifest in its children. A NuGet version folder has *.nuspec as its recognizable marker.
			foreach (var package in Directory.EnumerateDirectories(fullPath)) {
				// Any workspace manifest vetoes the fallback, checked before the nuspec scan so a
				// mixed directory is treated as a workspace.
				if (File.Exists(Path.Combine(package, "package.json")) ||
					File.Exists(Path.Combine(package, "composer.json")) ||
					File.Exists(Path.Combine(package, "pyproject.toml")))
				{
					return false;
				}
			}
			foreach (var directory in Directory.EnumerateDirectories(fullPath))
				if (Directory.EnumerateFiles(directory, "*.nuspec", SearchOption.TopDirectoryOnly).Any())
					return true;
			// Do not treat arbitrary include globs and dotfiles as vendor manifests; only exact
			// version folders can establish this fallback without hardcoding package names.
			return false;
		} catch { return false; }
	}
}
