/*
 * Registers the add-in's dockable pane under one fixed GUID and offers static helpers that look up
 * the pane by the same GUID to show it, hide it or report whether it is shown. Register needs the
 * UIControlledApplication, so the pane exists before the helpers run, and it also subscribes
 * GlobalInfo.Application_ViewActivated to view activation. EnableOrDisableBrowser disables the
 * browser page in sketch, edit, group edit or assembly edit mode and in family documents.
 * Otherwise it enables the page only when PnIDInterop accepts the active view.
 */
using System;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using RevitModelingHost.Resources;

namespace RevitModelingHost
{
    public class DockableWindowUtils
    {
        /// <summary>
        /// Register and all three static helpers build their DockablePaneId from this value.
        /// </summary>
        public static readonly Guid _Id = new Guid("88F34112-FF0A-4F8F-812F-FDA9AACC70D7");

        ESWMainPage _DockableMainPage;

        public ESWMainPage DockableMainPage
        {
            get { return _DockableMainPage; }
        }

        /// <summary>
        /// Registration call for the dockable browser window.
        /// </summary>
        /// <param name="application">Revit passed application.</param>
        /// <returns>Success of registration.</returns>
        public Result Register(UIControlledApplication application)
        {
            ESWMainPage page = new ESWMainPage();
            // The page is kept so DockableMainPage can expose it; until Register runs, the
            // property returns null.
            _DockableMainPage = page;

            DockablePaneId compDockablePaneId = new DockablePaneId(_Id);
            application.RegisterDockablePane(compDockablePaneId, ResourceMain.DockWindowTitleR2018, page);

            // Each Register call adds one more subscription to ViewActivated.
            application.ViewActivated += new EventHandler<Autodesk.Revit.UI.Events.ViewActivatedEventArgs>(GlobalInfo.Application_ViewActivated);

            return Result.Succeeded;
        }

        public static Result ShowDockableWindow(UIApplication uiApp)
        {
            // A null uiApp returns Failed without touching the pane; Hide and
            // IsDockableWindowVisible follow the same rule, the last returning false.
            if (uiApp == null)
                return Result.Failed;

            DockablePaneId dockId = new DockablePaneId(_Id);
            uiApp.GetDockablePane(dockId).Show();
            return Result.Succeeded;
        }

        public static Result HideDockableWindow(UIApplication uiApp)
        {
            if (uiApp == null)
                return Result.Failed;

            DockablePaneId dockId = new DockablePaneId(_Id);
            uiApp.GetDockablePane(dockId).Hide();
            return Result.Succeeded;
        }

        public static bool IsDockableWindowVisible(UIApplication uiApp)
        {
            if (uiApp == null)
                return false;

            DockablePaneId dockId = new DockablePaneId(_Id);
            return uiApp.GetDockablePane(dockId).IsShown();
        }

        public static void EnableOrDisableBrowser(Document document)
        {
            if (document == null)
                return;

            // Any editing mode or a family document disables the page before the active view is
            // even considered.
            if (BrowserUtility.IsInSketchMode(document) ||
                BrowserUtility.IsInEditMode(document) ||
                BrowserUtility.IsInGroupEditMode(document) ||
                BrowserUtility.IsInAssemblyEditMode(document) ||
                document.IsFamilyDocument)
            {
                PnIDInterop.DockableMainWindow.DockableMainPage.IsEnabled = false;
            }
            else
            {
                // Outside those modes, the active view alone decides whether the page is enabled.
                if (PnIDInterop.IsViewEnabledForBrowser(document.ActiveView) == false)
                {
                    PnIDInterop.DockableMainWindow.DockableMainPage.IsEnabled = false;
                }
                else
                {
                    PnIDInterop.DockableMainWindow.DockableMainPage.IsEnabled = true;
                }
            }
        }
    }
}
