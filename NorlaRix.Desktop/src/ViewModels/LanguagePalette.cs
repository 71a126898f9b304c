/*
 * Maps a programming language name to a display colour and wraps that colour in solid brushes,
 * full-strength or translucent, with one shared fallback colour for unknown names.
 */
using System;
using System.Collections.Generic;
using Avalonia.Media;

namespace NorlaRix.Desktop.ViewModels;

internal static class LanguagePalette {
  /// <summary>
  /// Lookups ignore case, so "python" finds the "Python" entry; Dart and Flutter share one colour.
  /// </summary>
  private static readonly Dictionary<string, Color> Colors = new(StringComparer.OrdinalIgnoreCase) {
    ["C#"] = Color.Parse("#9B72CF"),
    ["JavaScript"] = Color.Parse("#E8C55F"),
    ["TypeScript"] = Color.Parse("#3178C6"),
    ["Python"] = Color.Parse("#4B8BBE"),
    ["Rust"] = Color.Parse("#DEA584"),
    ["Go"] = Color.Parse("#00ADD8"),
    ["Java"] = Color.Parse("#B07219"),
    ["PHP"] = Color.Parse("#8892BF"),
    ["Ruby"] = Color.Parse("#D5604E"),
    ["Dart"] = Color.Parse("#00B4AB"),
    ["Flutter"] = Color.Parse("#00B4AB"),
    ["Kotlin"] = Color.Parse("#A97BFF"),
    ["Scala"] = Color.Parse("#C22D40"),
    ["C++"] = Color.Parse("#F34B7D")
  };

  private static readonly Color Fallback = Color.Parse("#8B95A7");

  /// <summary>
  /// A null or unlisted name returns Fallback rather than throwing.
  /// </summary>
  public static Color ColorFor(string? language) => language != null && Colors.TryGetValue(language, out Color c) ? c : Fallback;

  /// <summary>
  /// Each call creates a new brush.
  /// </summary>
  public static IBrush BrushFor(string? language) => new SolidColorBrush(LanguagePalette.ColorFor(language));

  public static IBrush SoftBrushFor(string? language) {
    Color c = LanguagePalette.ColorFor(language);
    // Alpha 38 of 255 (about 15% opacity) keeps the language's hue but lightens it.
    return new SolidColorBrush(Color.FromArgb(38, c.R, c.G, c.B));
  }
}
