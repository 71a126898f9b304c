/*
 * Quick settings panel that mirrors a SettingsViewModel. Reads and the auto-reindex setter pass
 * straight through to the page, and the commands run the page's matching commands. Every page
 * PropertyChanged event is raised again here, so bindings on this panel refresh. Dispose removes
 * that subscription; until then the page's event keeps a reference to this panel.
 */
using NorlaRix.Desktop.ViewModels.Pages;
using CommunityToolkit.Mvvm.Input;
using System;
using System.ComponentModel;

namespace NorlaRix.Desktop.ViewModels.Quick
{
    public sealed partial class QuickSettingsViewModel : QuickPanelViewModel, IDisposable
    {
        private readonly SettingsViewModel _page;

        public QuickSettingsViewModel(SettingsViewModel page, string title,
            Action close, Action promote) : base(title, close, promote)
        {
            _page = page;
            _page.PropertyChanged += OnPageChanged;
        }

        /// <summary>
        /// The event is raised again under the same name, which relies on the properties here
        /// matching the page's names; for example, a page IsDark change refreshes IsDark here.
        /// </summary>
        private void OnPageChanged(object? sender, PropertyChangedEventArgs e)
            => OnPropertyChanged(e.PropertyName);

        public bool IsDark => _page.IsDark;
        public bool IsLight => _page.IsLight;
        public bool IsEnglish => _page.IsEnglish;
        public bool IsFrench => _page.IsFrench;
        public bool IsAutoReindex
        {
            get => _page.IsAutoReindex;
            set => _page.IsAutoReindex = value;
        }

        [RelayCommand] private void UseDark() => _page.UseDarkCommand.Execute(null);
        [RelayCommand] private void UseLight() => _page.UseLightCommand.Execute(null);
        [RelayCommand] private void UseEnglish() => _page.UseEnglishCommand.Execute(null);
        [RelayCommand] private void UseFrench() => _page.UseFrenchCommand.Execute(null);

        public void Dispose() => _page.PropertyChanged -= OnPageChanged;
    }
}
