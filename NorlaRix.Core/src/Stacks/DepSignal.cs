using NorlaRix.Core.Models;

namespace NorlaRix.Core.Stacks;

/// <summary>A dependency needle and the surface (and optionally framework) it signals.</summary>
internal readonly record struct DepSignal(string Needle, ProjectSurface Surface, string? Framework = null);
