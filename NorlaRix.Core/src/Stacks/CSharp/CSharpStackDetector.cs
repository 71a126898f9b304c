using NorlaRix.Core.Models;
using NorlaRix.Core.Stacks.Config;
using NorlaRix.Core.Stacks.CSharp.AspNetCore;
using NorlaRix.Core.Stacks.CSharp.Desktop;
using NorlaRix.Core.Stacks.CSharp.EntityFramework;
using NorlaRix.Core.Stacks.CSharp.Generic;

namespace NorlaRix.Core.Stacks.CSharp;

/// <summary>
/// A .NET project is detected by .csproj/.sln/.slnx presence. The result is built
/// by registered modules: each <see cref="ICSharpModule"/> examines the
/// CSharpContext and contributes to a shared result. Generic runs last,
/// so the dispatch set is the union of the specialised modules' declared markers.
/// </summary>
public sealed class CSharpStackDetector : ILanguageStackDetector {
	/// <summary>
	/// Order matters: Generic must stay last, because the dispatch set is built from the earlier
	/// modules' markers and Generic declares none of its own. A new specialised module goes before
	/// it.
	/// </summary>
	private static readonly ICSharpModule[] Modules = [
		new AspNetCoreModule(),
		new DesktopModule(),
		new EntityFrameworkModule(),
		new GenericCSharpModule()
	];

	/// <summary>
	/// These projections expose each module's vocabularies to other stages in Modules order, one
	/// entry per module, whether or not the module matched a given repository.
	/// </summary>
	internal static IEnumerable<InfraSeams> ModuleSeams => Modules.Select(m => m.Seams);
	internal static IEnumerable<IReadOnlyCollection<string>> ModuleNonPivots => Modules.Select(m => m.NonPivotMethods);
	internal static IEnumerable<IReadOnlyCollection<string>> ModuleStdlib => Modules.Select(m => m.StdlibMethods);
	internal static IEnumerable<FrameworkEntryPoints> ModuleEntryPoints => Modules.Select(m => m.EntryPoints);
	internal static IEnumerable<MarkupVocabulary> ModuleMarkup => Modules.Select(m => m.Markup);
	internal static IEnumerable<ReferenceVocabulary> ModuleReferences => Modules.Select(m => m.References);

	/// <summary>
	/// A repository with only a .sln or .slnx and no .csproj still counts as .NET.
	/// </summary>
	public bool Matches(RepoScan scan) =>
		scan.Any("*.csproj") || scan.Any("*.sln") || scan.Any("*.slnx");

	/// <summary>
	/// Same globs as Matches; keep the two lists in step.
	/// </summary>
	public IReadOnlyList<string> ExclusiveMarkers => ["*.csproj", "*.sln", "*.slnx"];

	public StackReport Detect(RepoScan scan, IReadOnlyList<TypeShape> types,
		IReadOnlyList<CallFact> callSites, ConfigFindings config, bool deep) {
		string matchText = ManifestParser.DotNet(scan).MatchText;
		// Only .cs files reach the modules, so types and call facts from other languages in the
		// repository are ignored, compared case-insensitively.
		List<TypeShape> sources = types.Where(t => t.FilePath.EndsWith(".cs", StringComparison.OrdinalIgnoreCase)).ToList();
		List<CallFact> sites = callSites.Where(c => c.FilePath.EndsWith(".cs", StringComparison.OrdinalIgnoreCase)).ToList();
		CSharpContext ctx = new(scan, sources, matchText, deep, sites);
		CSharpModuleResult r = new();
		HashSet<string> dispatched = new(StringComparer.Ordinal);
		foreach (ICSharpModule module in Modules) {
			// Every module whose Matches succeeds contributes to the one shared result, so later
			// modules see and can add to earlier findings.
			if (!module.Matches(ctx)) continue;
			module.Contribute(ctx, r);
			// Markers come only from modules that matched. Ordinal comparison keeps markers
			// differing only in case as separate entries.
			dispatched.UnionWith(module.DispatchedMarkers);
		}
		// Config findings are folded in after all modules have run, so they cannot affect which
		// modules match.
		StackShared.FoldConfig(r.Surfaces, config);
		// With no framework found, the report still carries the title ".NET".
		IReadOnlyList<string> titles = r.Surfaces.Frameworks.Count > 0 ? r.Surfaces.Frameworks : [".NET"];
		// Endpoints are capped at the first 100 in contribution order, so earlier modules'
		// endpoints win when the cap is hit.
		return new StackReport("C#", titles, r.Surfaces.Surfaces, r.Surfaces.Evidence, r.Endpoints.Take(100).ToList(), []) {
			Middleware = r.Middleware,
			Entities = r.Entities.GroupBy(e => e.Name).Select(g => g.First()).ToList(),
			Technologies = r.Surfaces.Technologies,
			DispatchedMarkers = dispatched.ToArray()
		};
	}
}

/// <summary>
/// Mutable accumulator shared by all modules in one Detect call; it is created fresh per call, so
/// nothing leaks between repositories.
/// </summary>
internal sealed class CSharpModuleResult {
	public SurfaceAccumulator Surfaces { get; } = new();
	public List<Endpoint> Endpoints { get; } = [];
	public List<MiddlewareInfo> Middleware { get; } = [];
	public List<DataEntity> Entities { get; } = [];
}

internal interface ICSharpModule {
	bool Matches(CSharpContext ctx);
	void Contribute(CSharpContext ctx, CSharpModuleResult result);

	/// <summary>Every source-marker SearchText it reads; collected into the report's dispatch set.</summary>
	IReadOnlyCollection<string> DispatchedMarkers => [];

	/// <summary>Infrastructure types the module binds clients for.</summary>
	InfraSeams Seams => InfraSeams.None;

	/// <summary>Verb-shaped BCL methods the module knows by name.</summary>
	IReadOnlyCollection<string> StdlibMethods => [];

	/// <summary>BCL/collection method names that defeat a pivot's substance, in addition to the substrate's blanket room verbs.</summary>
	IReadOnlyCollection<string> NonPivotMethods => [];

	/// <summary>The framework's wired call sites — the roots its invocation keeps alive.</summary>
	FrameworkEntryPoints EntryPoints => FrameworkEntryPoints.None;

	/// <summary>The markup notation's attribute/element grammar (RoutingTarget discovery).</summary>
	MarkupVocabulary Markup => MarkupVocabulary.None;

	/// <summary>Names counted out of the List-0 dependency drain.</summary>
	ReferenceVocabulary References => ReferenceVocabulary.None;
}
