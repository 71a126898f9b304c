/*
 * Quick panel listing recent projects, taken from the dashboard page when the panel is built.
 */
using NorlaRix.Desktop.ViewModels.Pages;
using System;
using System.Collections.ObjectModel;

namespace NorlaRix.Desktop.ViewModels.Quick
{
    public sealed class QuickProjectsViewModel : QuickPanelViewModel
    {
        public QuickProjectsViewModel(DashboardViewModel page, string title,
            Action close, Action promote) : base(title, close, promote)
        {
            // The constructor copies the items once, so later changes to page.Recent do not appear
            // here, and HasProjects raises no change notification of its own.
            Projects = new ObservableCollection<ProjectCardViewModel>(page.Recent);
        }

        public ObservableCollection<ProjectCardViewModel> Projects { get; }
        public bool HasProjects => Projects.Count > 0;
    }
}
