using System;
using System.Collections.Generic;
using Avalonia.Media;
using NorlaRix.Desktop.ViewModels.Pages;
using PathSegment = NorlaRix.Desktop.ViewModels.Pages.PathSegment;

namespace NorlaRix.Desktop.ViewModels;

// ── Read model ───────────────────────────────────────────────────────────────

/// <summary>One fact line. When it starts with a verb, the verb is split out and
/// painted in that relation colour (the "verb/rest" look); otherwise it is just a plain line.</summary>
public sealed record FactRowViewModel(string Verb, IBrush VerbBrush, string Text)
{
	public static FactRowViewModel Parse(string line, string section = "")
	{
		// Only the end is trimmed, so leading indentation survives into the plain-line text.
		string trimmed = line.TrimEnd();
		int space = trimmed.IndexOf(' ');
		// A line with no space, such as a bare "GET", is never split. Because only the end is
		// trimmed, a line that starts with a space gives index 0 and is not split either.
		if (space > 0)
		{
			string head = trimmed[..space];
			// The match is ordinal and case-sensitive, so "get /x" stays a plain line. The verb
			// check runs before the section check, so a verb line inside Entities still becomes a
			// route row.
			if (Array.Exists(Verbs, v => string.Equals(v, head, StringComparison.Ordinal)))
				return new FactRowViewModel(head, SurfaceRowViewModel.BrushForVerb(head), trimmed[(space + 1)..].TrimStart());
		}
		// Callers that leave the section at its default never get Entities tokens.
		if (section.Equals("Entities", StringComparison.OrdinalIgnoreCase))
		{
			// Requiring the arrow past index 0 means a line that starts with an arrow keeps the
			// whole line as the token. For example, "Order, Item → aggregate root" gives the token
			// "Order, Item" and the comment "aggregate root".
			int arrow = trimmed.IndexOf('→');
			string refs = (arrow > 0 ? trimmed[..arrow] : trimmed).Trim();
			string comment = arrow > 0 ? trimmed[(arrow + 1)..].Trim() : string.Empty;
			// A blank or whitespace-only line gives empty refs and falls through to the plain
			// line, so no empty chip is shown.
			if (refs.Length > 0) {
				return new FactRowViewModel(string.Empty, Brushes.Transparent, comment) {
					Token = refs,
					TokenBrush = NodeDetailsViewModel.BrushForHeader(section),
					TokenSoft = NodeDetailsViewModel.SoftForHeader(section)
				};
			}
		}
		return new FactRowViewModel(string.Empty, Brushes.Transparent, trimmed);
	}
	private static readonly string[] Verbs = { "GET", "HEAD", "POST", "PUT", "PATCH", "DELETE", "OPTIONS", "WS", "SUB", "ANY" };

	/// <summary>True when the row carries the verb badge (a route line).</summary>
	public bool HasVerb => Verb.Length > 0;

	/// <summary>An extracted leading header: a coloured mono chip painted by
	/// <see cref="TokenBrush"/>, separate from the comment in <see cref="Text"/>. Only the
	/// <c>Entities</c> section produces one — there the part before the arrow becomes the
	/// token and the part after it the comment. Empty for every other section.</summary>
	public string Token { get; init; } = string.Empty;

	/// <summary>The chip colour for <see cref="Token"/>. Transparent when none (the chip is
	/// hidden behind <see cref="HasToken"/>).</summary>
	public IBrush TokenBrush { get; init; } = Brushes.Transparent;

	/// <summary>The chip's soft tint, painted behind <see cref="Token"/>. Transparent when none.</summary>
	public IBrush TokenSoft { get; init; } = Brushes.Transparent;

	/// <summary>True when the row carries a coloured leading header (<see cref="Token"/>).</summary>
	public bool HasToken => Token.Length > 0;

	/// <summary>
	/// Parse never fills this, so it stays empty unless set through an initializer.
	/// </summary>
	public IReadOnlyList<PathSegment> Segments { get; init; } = Array.Empty<PathSegment>();

	/// <summary>True when the row carries at least one coloured header segment.</summary>
	public bool HasSegments => Segments.Count > 0;

	/// <summary>Source file, stored discretely (never embedded in <see cref="Text"/>).</summary>
	public string SourceFile { get; init; } = string.Empty;

	/// <summary>File name for this line.</summary>
	public string FileName { get; init; } = string.Empty;

	/// <summary>True when the row carries a source file (shows the file link).</summary>
	public bool HasFile => SourceFile.Length > 0;
}

/// <summary>Info showcase for a boundary: key metadata rows plus what composes it
/// (child stats with click-to-drill), then a snapshot of its child facts; the single
/// <see cref="Description"/> composition line is the fallback.</summary>
public sealed record BoundaryDetail
{
	public string Description { get; init; } = string.Empty;
	public IReadOnlyList<InfoRowViewModel> Info { get; init; } = Array.Empty<InfoRowViewModel>();
	public IReadOnlyList<CompositionRowViewModel> Composition { get; init; } = Array.Empty<CompositionRowViewModel>();
	public IReadOnlyList<FactGroupViewModel> ExtraGroups { get; init; } = Array.Empty<FactGroupViewModel>();

	/// <summary>When true this detail replaces the boundary's facts view.</summary>
	public bool ReplacesFacts { get; init; }
}

/// <summary>One metadata card in the About grid: a leading icon, a short label and
/// its value, read at a glance. The <see cref="Value"/> is the single-value fallback
/// for rows without chips.</summary>
public sealed record InfoRowViewModel(string Icon, string Label, string Value)
{
	/// <summary>
	/// When any chip is present, the chips win and Value is hidden.
	/// </summary>
	public IReadOnlyList<InfoChipViewModel> Chips { get; init; } = Array.Empty<InfoChipViewModel>();

	/// <summary>True when the row carries chips to show.</summary>
	public bool HasChips => Chips.Count > 0;

	/// <summary>True when the row carries the single-value fallback.</summary>
	public bool HasValue => !HasChips && Value.Length > 0;
}

/// <summary>One value pill inside an <see cref="InfoRowViewModel"/>: the value as a
/// coloured chip.</summary>
public sealed record InfoChipViewModel(string Text, IBrush Accent, IBrush Soft);

/// <summary>One row of a boundary's composition block: what the focused boundary
/// consumes below it. Declared facts drill to those facts; locked-in / function
/// sub-boundaries recurse their own composition, so the user steps down one layer
/// per click.</summary>
public sealed record CompositionRowViewModel(string Icon, IBrush Accent, string Label, string Count, string Focus)
{
	/// <summary>True when clicking the row points the semantic explorer at the
	/// sub-boundary (a declared-fact row has nothing to point at yet).</summary>
	public bool CanDrill => !string.IsNullOrEmpty(Focus);
}
