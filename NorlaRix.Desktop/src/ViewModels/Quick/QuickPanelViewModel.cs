/*
 * Base view model for small quick panels: it holds an observable title and exposes Close and
 * Promote commands that only invoke the callbacks passed in, so the creator decides what each
 * action does.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;

namespace NorlaRix.Desktop.ViewModels.Quick
{
    public abstract partial class QuickPanelViewModel : ObservableObject
    {
        private readonly Action _close;
        private readonly Action _promote;

        /// <summary>
        /// The toolkit generates a Title property from this field that raises change notifications.
        /// </summary>
        [ObservableProperty] private string _title;

        protected QuickPanelViewModel(string title, Action close, Action promote)
        {
            Title = title;
            _close = close;
            _promote = promote;
        }

        [RelayCommand]
        private void Close() => _close();

        [RelayCommand]
        private void Promote() => _promote();
    }
}
