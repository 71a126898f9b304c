/*
 * Immutable records describe page sections: display text paired with delegates that count or build
 * rows from a StackReport, plus a family-and-key target and a labeled choice.
 */
using System;
using System.Collections.Generic;
using NorlaRix.Core;
using NorlaRix.Core.Stacks;
using NorlaRix.Desktop.Localization;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;

namespace NorlaRix.Desktop.ViewModels.Pages;

/// <summary>
/// Unless set, CountsTowardAttribution is true.
/// </summary>
public sealed record FilesSectionDescriptor(
    string Key,
    string Title,
    string ShortTitle,
    string Subtitle,
    string Icon,
    string PaletteKind,
    Func<StackReport, int> Count,
    Func<StackReport, string, IEnumerable<SurfaceRowViewModel>> Rows,
    bool CountsTowardAttribution = true);

public readonly record struct FilesSectionTarget(FilesSectionFamily Family, string Key);

public sealed record FilesSectionChoice(
    FilesSectionTarget Target,
    string Label,
    string Family,
    int Count,
    IBrush Accent)
{
    /// <summary>
    /// Uses int.ToString(), so the current culture formats the number.
    /// </summary>
    public string CountText => Count.ToString();
}
