/*
 * Drives a fake Revit host through two add-in entry points: the application-closing handler, bound
 * by reflection to the ribbon panel, and the settings command's CanExecute rule, which must refuse
 * all but an editable project document outside sketch mode.
 */
using System;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using PnIDModeler;
using Xunit;

namespace RevitModelingHost.Tests
{
    public class StartTests
    {
        [Fact]
        public void ClosingTheApplicationFlagsTheHostAppAndCancelsTheDrawingSelection()
        {
            TestHost host = new TestHost(false);
            // Subscribed as OnStartup subscribes it; OnStartup itself needs the WPF pane.
            host.UIApp.UIControlledApplication.ApplicationClosing += (EventHandler<ApplicationClosingEventArgs>)Delegate.CreateDelegate(
                typeof(EventHandler<ApplicationClosingEventArgs>), new RevitPnIDIteropRibbonPanel(), "ApplicationIsClosing");
            RevitHostApp hostApp = (RevitHostApp)ClientApp.HostApp;
            try
            {
                host.UIApp.RaiseApplicationClosing();

                Assert.True(hostApp.IsAppClosing());
                Assert.True(ESW_DrawingSelection.cancelThreadCancellation.IsCancellationRequested);
            }
            finally
            {
                // ClientApp.HostApp is static, so the closing flag is cleared to keep it from
                // leaking into other tests.
                hostApp.IsRevitClosing = false;
            }
        }

        [Fact]
        public void SettingsCommandRunsOnlyInAnEditableProjectDocumentOutsideSketchMode()
        {
            TestHost host = new TestHost(false);
            AddInCommandBinding binding = host.UIApp.UIControlledApplication.CreateAddInCommandBinding(RevitCommandId.LookupCommandId("ID_MEP_PNID_SETTINGS"));
            binding.CanExecute += PnIDInteropSettings.CanPnIdSettingsCommandExecute;

            Assert.True(binding.RaiseCanExecute(host.Doc));

            Assert.False(binding.RaiseCanExecute(null));
            Assert.False(binding.RaiseCanExecute(host.UIApp.Application.CreateDocument("Valve.rfa", "/families/Valve.rfa", true)));
            host.Doc.InSketchMode = true;
            Assert.False(binding.RaiseCanExecute(host.Doc));
            // Sketch mode is switched back off so the read-only check below fails for that single
            // reason.
            host.Doc.InSketchMode = false;
            host.Doc.IsReadOnly = true;
            Assert.False(binding.RaiseCanExecute(host.Doc));
        }
    }
}
