using System;
using NorlaRix.Core.Models;
using NorlaRix.Core.Relationships;

namespace NorlaRix.Desktop.ViewModels;

/// <summary>
/// One clickable breadcrumb in the Project flow panel.
/// </summary>
public sealed record FlowCrumb(string Label, string Focus)
{
    /// <summary>
    /// Not a positional parameter, so it defaults to false unless set in an initializer; record
    /// equality still compares it.
    /// </summary>
    public bool IsLast { get; init; }

    /// <param name="role">A <see cref="SymbolRole"/> name (a sketch item's <c>flow</c>).</param>
    public static string RoleLabel(string role) =>
        ProjectFlow.ClusterLabel(Enum.TryParse<SymbolRole>(role, out var parsed) ? parsed : SymbolRole.Plain);
}
