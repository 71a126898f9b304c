using Avalonia.Controls;
using Avalonia.Controls.Templates;

namespace NorlaRix.Desktop;

/// <summary>
/// Shows a view model through the view of the same name in the app's views ("DashboardViewModel"
/// → "DashboardView", "OverviewTabViewModel" → "OverviewTab"); a view model without a view shows its name.
/// </summary>
public sealed class ViewLocator : IDataTemplate
{
    private static readonly Dictionary<Type, Type?> Views = new();

    public bool Match(object? data) => data is ViewModels.PageViewModelBase or ViewModels.Quick.QuickPanelViewModel;

    public Control? Build(object? data)
    {
        if (data is null) return null;
        var type = data.GetType();
        Type? view;
        lock (Views)
        {
            if (!Views.TryGetValue(type, out view))
            {
                // "DashboardViewModel" is shown by "DashboardView", "OverviewTabViewModel" by "OverviewTab".
                string[] names = [type.Name.Replace("ViewModel", "View", StringComparison.Ordinal), type.Name.Replace("ViewModel", "", StringComparison.Ordinal)];
                view = Views[type] = typeof(ViewLocator).Assembly.GetTypes()
                    .FirstOrDefault(t => names.Contains(t.Name) && typeof(Control).IsAssignableFrom(t) && t.Namespace?.StartsWith("NorlaRix.Desktop.Views", StringComparison.Ordinal) == true);
            }
        }
        return view is null ? new TextBlock { Text = type.Name } : (Control)Activator.CreateInstance(view)!;
    }
}
