/*
 * Avalonia user control whose constructor builds its visual content from its paired markup.
 */
using Avalonia.Controls;
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;

namespace NorlaRix.Desktop.Views.Pages.Dashboard;

public partial class StatsRowCard : UserControl
{
    /// <summary>
    /// Content only exists after InitializeComponent runs, so it must come first.
    /// </summary>
    public StatsRowCard() { InitializeComponent(true); }
}
