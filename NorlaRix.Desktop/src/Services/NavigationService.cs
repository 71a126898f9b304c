/*
 * Keeps the current page view model and a back stack of earlier ones, and raises CurrentChanged
 * after each change.
 */
namespace NorlaRix.Desktop.Services;

/// <summary>The shell's in-memory navigation stack.</summary>
public sealed class NavigationService : INavigationService
{
    private readonly Stack<object> _history = new();

    public object? Current { get; private set; }

    public bool CanGoBack => _history.Count > 0;

    public event EventHandler? CurrentChanged;

    public void NavigateTo(object viewModel)
    {
        // Navigating to the view model that is already current pushes nothing, so repeating a
        // navigation adds no extra back step; the event still fires.
        if (Current is not null && !ReferenceEquals(Current, viewModel))
        {
            _history.Push(Current);
        }

        Current = viewModel;
        CurrentChanged?.Invoke(this, EventArgs.Empty);
    }

    public void GoBack()
    {
        // GoBack on an empty history changes nothing and raises no event.
        if (_history.Count is 0)
        {
            return;
        }

        Current = _history.Pop();
        CurrentChanged?.Invoke(this, EventArgs.Empty);
    }
}
