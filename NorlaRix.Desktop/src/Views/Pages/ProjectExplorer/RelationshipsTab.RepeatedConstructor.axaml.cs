/*
 * Avalonia user control whose constructor loads its markup-defined content through
 * InitializeComponent.
 */
using Avalonia.Controls;

namespace NorlaRix.Desktop.Views.Pages.ProjectExplorer;

public partial class RelationshipsTab : UserControl
{
  public RelationshipsTab()
  {
    InitializeComponent();
  }
}
