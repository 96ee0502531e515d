/*
 * Checks how RevitHostApp answers the browser about the session. A reported error is queued and
 * appears as a task dialog only when the host next idles. The project id and name come from the
 * active document, and journal comments get a fixed prefix. Switching project needs the second
 * command link. Help URLs are built from the product, the version, a language code and the page
 * GUID.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading;
using Autodesk.Revit.UI;
using PnIDModeler;
using RevitModelingHost.Resources;
using Xunit;

namespace RevitModelingHost.Tests
{
    /// <summary>
    /// The browser's questions about the session and the linked project, its error reports and
    /// its help links.
    /// </summary>
    public class HostQueryTests
    {
        readonly TestHost host = new TestHost();
        readonly RevitHostApp app = (RevitHostApp)ClientApp.HostApp;

        [Fact]
        public void ReportedErrorIsShownAtTheNextIdle()
        {
            app.ReportError("Sync failed", "Server down");
            // The call itself shows nothing; the dialog waits for the Idling event that
            // RaiseIdling fires below.
            Assert.Empty(TaskDialog.ShownDialogs);

            host.UIApp.RaiseIdling();

            TaskDialog shown = TaskDialog.ShownDialogs.Single();
            // The title comes from the resources, while the instruction and content are the two
            // strings passed to ReportError.
            Assert.Equal(ResourceMain.Error, shown.Title);
            Assert.Equal("Sync failed", shown.MainInstruction);
            Assert.Equal("Server down", shown.MainContent);
        }

        [Fact]
        public void SessionQueriesAnswerForTheActiveDocument()
        {
            Assert.Equal("proj-1", app.GetAssociatedPnIdProjectId());
            Assert.Equal("Sample Plant", app.GetAssociatedProjectName());

            app.PnidJournalComment("PlacePart", "1002");
            // The comment is made of the prefix, the command and the argument, joined by ": ".
            Assert.Equal("P&ID Modeler: PlacePart: 1002", host.UIApp.Application.JournalComments.Last());

            host.UIApp.SetActiveDocument(host.UIApp.Application.CreateDocument("Other.rvt", "/models/Other.rvt", false));
            // A document opened with no linked project answers the empty string, not null.
            Assert.Equal("", app.GetAssociatedPnIdProjectId());
        }

        [Fact]
        public void SwitchingProjectIsConfirmedOnlyBySecondLink()
        {
            // Queued answers are taken by the next dialogs in order; only CommandLink2 confirms
            // the switch, and CommandLink1 declines it.
            TaskDialog.QueueAnswer(TaskDialogResult.CommandLink2);
            Assert.True(app.SwitchPnIDProject("proj-2", "Other Plant"));

            TaskDialog.QueueAnswer(TaskDialogResult.CommandLink1);
            Assert.False(app.SwitchPnIDProject("proj-2", "Other Plant"));
            // The second link's text is its main line and its supporting line, joined by a
            // newline.
            Assert.Equal(ResourceMain.SwitchPnIDProjectMain2 + "\n" + ResourceMain.SwitchPnIDProjectSupporting2,
                TaskDialog.ShownDialogs.Last().CommandLinks[TaskDialogCommandLinkId.CommandLink2]);
        }

        [Fact]
        public void HelpUrlCarriesProductVersionLanguageAndPage()
        {
            Guid page = new Guid("58580330-bdf0-4a01-be91-f780691e6d3a");
            // The UI culture belongs to the whole thread, so it is saved here and restored in
            // finally for the tests that run after on this thread.
            CultureInfo culture = Thread.CurrentThread.CurrentUICulture;
            host.UIApp.Application.VersionNumber = "2024";
            try
            {
                Thread.CurrentThread.CurrentUICulture = new CultureInfo("fr-FR");
                app.LaunchHelp("RVT", page);
                // fr-FR gives FRA, and the page GUID is uppercased and prefixed with "GUID-".
                Assert.Equal("http://help.autodesk.com/view/RVT/2024/FRA/?guid=GUID-58580330-BDF0-4A01-BE91-F780691E6D3A", ContextualHelp.Launched.Last());

                Thread.CurrentThread.CurrentUICulture = new CultureInfo("es-ES");
                app.LaunchHelp("RVT", page);
                // es-ES falls back to ENU, so not every culture gets its own language code.
                Assert.Equal("http://help.autodesk.com/view/RVT/2024/ENU/?guid=GUID-58580330-BDF0-4A01-BE91-F780691E6D3A", ContextualHelp.Launched.Last());
            }
            finally
            {
                Thread.CurrentThread.CurrentUICulture = culture;
            }

            app.LaunchRevitHelp("HID_MEP_PNID_SETTINGS");
            // A Revit help id is passed through as it is, with no URL built around it.
            Assert.Equal("HID_MEP_PNID_SETTINGS", ContextualHelp.Launched.Last());
        }
    }
}
