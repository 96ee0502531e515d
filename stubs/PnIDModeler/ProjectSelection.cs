// Stand-in for the view model of the P&ID project selection dialog of
// Autodesk.ProcessPower.ProjectManagerUI. No WPF type is used here; the dialog itself is in
// Views.cs.
using System;
using System.Collections.Generic;
using Autodesk.ProcessPower.P360.Data;
using PnIDModeler.Web;

namespace Autodesk.ProcessPower.ProjectManagerUI
{
    /// <summary>The project picker: the server's projects, the picked one and how the dialog ended.</summary>
    public class P360OpenProjectDialogViewModel
    {
        public P360OpenProjectDialogViewModel()
        {
        }

        /// <summary>Closes the dialog; set by whoever shows it.</summary>
        public Action CloseAction { get; set; }

        /// <summary>False shows that the user may not open the document's linked project.</summary>
        public bool HasPermissionToAssociatedProject { get; set; } = true;

        public bool? DialogResult { get; private set; }

        public ProjectInfo SelectedProject { get; private set; }

        /// <summary>True once the error page is shown instead of the project list.</summary>
        internal bool IsErrorPageShown { get; private set; }

        /// <summary>The projects the dialog lists.</summary>
        internal List<ProjectInfo> Projects => ProjectServer.GetProjects();

        public void ShowErrorMessagePage()
        {
            IsErrorPageShown = true;
        }

        /// <summary>The user picked a project (OK).</summary>
        internal void Accept(ProjectInfo project)
        {
            SelectedProject = project;
            DialogResult = project != null;
            CloseAction?.Invoke();
        }

        /// <summary>The user cancelled.</summary>
        internal void Cancel()
        {
            SelectedProject = null;
            DialogResult = false;
            CloseAction?.Invoke();
        }

        /// <summary>
        /// The server's project with that id, or null when the server has none (or is not set).
        /// showError asks for an error message on failure; this stand-in has no one to show it to.
        /// </summary>
        public static ProjectInfo OpenPnIdProject(string projectId, bool showError)
        {
            return ProjectServer.GetProjectInfo(projectId);
        }
    }
}
