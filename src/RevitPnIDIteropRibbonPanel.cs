/*
 * Sets up the add-in when Revit starts and undoes that setup when it shuts down. Startup does
 * nothing for the OMP product. Otherwise it sets the host app, registers the dockable pane and the
 * external event handlers, subscribes to document, family, idling and sync events (mostly routed
 * to GlobalInfo), registers two property updaters, binds two built-in command ids and defines a
 * warning failure. CefSharp is initialized later, once Revit raises ApplicationInitialized. The
 * three instance fields carry state from the family-loading event to the family-loaded event that
 * follows it.
 */
using System;
using System.IO;
using System.Reflection;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Autodesk.Revit.SSONET;
using RevitModelingHost.Resources;
using RevitModelingHost.RevitHelpers;
using RevitModelingHost.ViewModels;
using PnIDModeler;
using CefSharp;

namespace RevitModelingHost
{
    class RevitPnIDIteropRibbonPanel : IExternalApplication
    {
        /// <summary>
        /// Set to true by AppFamilyLoadingIntoDocument when the loading family is found in the
        /// class settings; AppFamilyLoadedIntoDocument reads it and then resets it to false.
        /// </summary>
        bool _bFamilyCachedInSettings = false;
        /// <summary>
        /// Document of the pending reload. The loaded handler compares its hash code with the
        /// event's document, so settings are updated only when both events concern the same
        /// document.
        /// </summary>
        Document _doc;
        /// <summary>
        /// Filled through the out parameter of Utils.IsFamilyCachedInSettings and passed on to
        /// UpdateSettingsDataFromReloadFamily.
        /// </summary>
        string _sPnidClassName;

        /// <summary>
        /// Implements the OnStartup event handler
        /// </summary>
        /// <param name="application">The controlled application</param>
        /// <returns>The external application's execution result</returns>
        public Result OnStartup(UIControlledApplication application)
        {
          // For OMP the add-in registers nothing. OnShutdown checks the same condition, so it
          // never tries to unregister what was never registered.
          if (application.ControlledApplication.Product == Autodesk.Revit.ApplicationServices.ProductType.OMP)
          {
            return Result.Succeeded;
          }

          // Browser engine setup waits until Revit has finished initializing instead of running
          // during OnStartup.
          application.ControlledApplication.ApplicationInitialized += ControlledApplication_ApplicationInitialized;

          // An existing host app is kept; ApplicationIsClosing sets its closing flag only if it is
          // a RevitHostApp.
          if (PnIDModeler.ClientApp.HostApp == null)
          {
              PnIDModeler.ClientApp.HostApp = new RevitHostApp();
          }

          // The pane id is checked before registering, so the pane is registered at most once.
          if (!Autodesk.Revit.UI.DockablePane.PaneIsRegistered(new DockablePaneId(DockableWindowUtils._Id)))
          {
              PnIDInterop.DockableMainWindow.Register(application);
          }

          // order TransferPnIDSettingsEventHandler constructor before calling 
          // PnIDExternalEventHandlerManager
          TransferPnIDSettingsEventHandler.create();

          // register ModelingExternalEvent handlers after PnIDModeler.ClientApp.HostApp is configured as RevitHostApp
          PnIDExternalEventHandlerManager.Instance.RegisterHandlers();

          // register PnId specific events
          application.ControlledApplication.DocumentOpened += GlobalInfo.application_DocumentOpened;
          application.ControlledApplication.DocumentChanged += GlobalInfo.application_DocumentChanged;
          application.ControlledApplication.DocumentClosing += GlobalInfo.application_DocumentClosing;
          application.ControlledApplication.DocumentClosed += GlobalInfo.application_DocumentClosed;
          application.ControlledApplication.DocumentCreated += GlobalInfo.application_DocumentCreated;
          // The family load events go to this instance's handlers rather than GlobalInfo because
          // the two handlers share the instance fields.
          application.ControlledApplication.FamilyLoadingIntoDocument += AppFamilyLoadingIntoDocument;
          application.ControlledApplication.FamilyLoadedIntoDocument += AppFamilyLoadedIntoDocument;
          application.ApplicationClosing += ApplicationIsClosing;
          application.TransferringProjectStandards += GlobalInfo.application_TransferringSettings;
          application.TransferredProjectStandards += GlobalInfo.application_TransferSettings;
          application.Idling += GlobalInfo.application_OnIdling;
          application.ControlledApplication.DocumentSynchronizingWithCentral += GlobalInfo.application_DocumentSyncingWithCenter;
          application.ControlledApplication.DocumentSynchronizedWithCentral += GlobalInfo.application_DocumentSyncedWithCenter;

          // Adds the logout observer singleton to the Revit web services singleton.
          Autodesk.Revit.AdWebServicesBase.GetInstance().AddObserver(LogoutObserver.GetInstance());

          // register pipe property updater
          PipePropertyUpdater.RegisterPipePropertyUpdater(application);
          // register accessory and equipment property updater
          AccessoryAndEquipmentPropertyUpdater.RegisterAccessoryAndEquipmentPropertyUpdater(application);

          // Bind commands.
          this.BindingCommands(application);

          // A fixed GUID keeps the failure definition id the same across sessions. Revit accepts
          // new failure definitions during application startup, which is why this runs in
          // OnStartup.
          FailureDefinitionId _WrongOrderWarningId = new FailureDefinitionId(new Guid("5E921338-A450-4D5B-B4D5-9B253793E0F4"));
          FailureDefinition.CreateFailureDefinition(_WrongOrderWarningId, FailureSeverity.Warning, ResourceMain.WrongOrderWarningMessage);
          // Stored in GlobalInfo so other code can post this warning by its id.
          GlobalInfo.MiniWarningId = _WrongOrderWarningId;

          return Result.Succeeded;
        }

        private void ControlledApplication_ApplicationInitialized(object sender, ApplicationInitializedEventArgs e)
        {
          // Skips setup if CefSharp is already initialized in this process, for example by another
          // add-in.
          if (!Cef.IsInitialized)
          {
            var settings = new CefSettings();
            var location = Assembly.GetExecutingAssembly().Location;
            // GetParent of the assembly path gives its folder: for a path ending in
            // Addins\PnID.dll, dir is the Addins folder. The browser subprocess exe is expected to
            // sit next to this assembly.
            string dir = System.IO.Directory.GetParent(location).FullName;
            string subprocessPath = Path.Combine(dir, "CefSharp.BrowserSubprocess.exe");
            settings.BrowserSubprocessPath = subprocessPath;
            settings.LogSeverity = LogSeverity.Verbose;
            // Verbose logging is written to a fixed file name in the user's temp folder.
            settings.LogFile = Path.Combine(Path.GetTempPath(), "AutodeskRevitPnIDModeler.CefSharp.debug.log");
            Cef.Initialize(settings);
          }
        }

        private void ApplicationIsClosing(Object sender, ApplicationClosingEventArgs e)
        {
            // The as cast yields null for any other host app type, so the closing flag is set only
            // on a RevitHostApp.
            var hostApp = PnIDModeler.ClientApp.HostApp as RevitHostApp;
            if (hostApp != null)
            {
                hostApp.IsRevitClosing = true;
            }

            // Cancels the shared cancellation source used by the drawing selection thread.
            PnIDModeler.ESW_DrawingSelection.cancelThreadCancellation.Cancel();
        }

        /// <summary>
        /// With bBinding true it attaches handlers to the two command ids; with false it detaches
        /// the same handlers. Each step is skipped when the command lookup or the binding returns
        /// null.
        /// </summary>
        private void BindingCommands(UIControlledApplication application, bool bBinding = true)
        {
            if (bBinding)
            {
                // See Autodesk.Revit.UI.RevitCommandId class.
                RevitCommandId commandPnIdModeler = RevitCommandId.LookupCommandId("ID_MEP_PNID_MODELER");
                // LookupCommandId returns null for an unknown id, and the binding step is then
                // skipped.
                if (commandPnIdModeler != null)
                {
                    AddInCommandBinding commandBindingPnIDModeler = application.CreateAddInCommandBinding(commandPnIdModeler);
                    if (commandBindingPnIDModeler != null)
                    {
                        commandBindingPnIDModeler.CanExecute += new EventHandler<CanExecuteEventArgs>(PnIDInterop.CanPnIdModelerCommandExecute);
                        commandBindingPnIDModeler.Executed += new EventHandler<Autodesk.Revit.UI.Events.ExecutedEventArgs>(PnIDInterop.PnIdModelerCommandExecute);
                    }
                 }
                RevitCommandId commandPnIdSettings = RevitCommandId.LookupCommandId("ID_MEP_PNID_SETTINGS");
                if(commandPnIdSettings!=null)
                {
                    AddInCommandBinding commandBindingPnIdSettings = application.CreateAddInCommandBinding(commandPnIdSettings);
                    if (commandBindingPnIdSettings != null)
                    {
                       commandBindingPnIdSettings.CanExecute += new EventHandler<CanExecuteEventArgs>(PnIDInteropSettings.CanPnIdSettingsCommandExecute);
                       commandBindingPnIdSettings.Executed += new EventHandler<Autodesk.Revit.UI.Events.ExecutedEventArgs>(PnIDInteropSettings.PnIdSettingsCommandExecute);
                    }
                }

            }
            else
            {
                // The detach path removes handlers through new delegate instances. This works
                // because delegate removal matches on the method, and these handlers are static
                // methods.
                RevitCommandId commandPnIdModeler = RevitCommandId.LookupCommandId("ID_MEP_PNID_MODELER");
                if (commandPnIdModeler != null)
                {
                    AddInCommandBinding commandBindingPnIDModeler = application.CreateAddInCommandBinding(commandPnIdModeler);
                    if (commandBindingPnIDModeler != null)
                    {
                        commandBindingPnIDModeler.CanExecute -= new EventHandler<CanExecuteEventArgs>(PnIDInterop.CanPnIdModelerCommandExecute);
                        commandBindingPnIDModeler.Executed -= new EventHandler<Autodesk.Revit.UI.Events.ExecutedEventArgs>(PnIDInterop.PnIdModelerCommandExecute);
                    }
                }
                RevitCommandId commandPnIdSettings = RevitCommandId.LookupCommandId("ID_MEP_PNID_SETTINGS");
                if (commandPnIdSettings != null)
                {
                    AddInCommandBinding commandBindingPnIdSettings = application.CreateAddInCommandBinding(commandPnIdSettings);
                    if (commandBindingPnIdSettings != null)
                    {
                        commandBindingPnIdSettings.CanExecute -= new EventHandler<CanExecuteEventArgs>(PnIDInteropSettings.CanPnIdSettingsCommandExecute);
                        commandBindingPnIdSettings.Executed -= new EventHandler<Autodesk.Revit.UI.Events.ExecutedEventArgs>(PnIDInteropSettings.PnIdSettingsCommandExecute);
                    }
                }
            }
                
        }

        /// <summary>
        /// Implements the OnShutdown event handler
        /// </summary>
        /// <param name="application">The controlled application</param>
        /// <returns>The external application's execution result</returns>
        public Result OnShutdown(UIControlledApplication application)
        {
          // The same OMP check as in OnStartup, because startup registered nothing for that
          // product.
          if (application.ControlledApplication.Product == Autodesk.Revit.ApplicationServices.ProductType.OMP)
          {
            return Result.Succeeded;
          }

          // unhook eventhandler commands for modeling external event handlers
          PnIDExternalEventHandlerManager.Instance.Destroy();

          // These unsubscriptions match the handlers added in OnStartup, so no callback reaches
          // this add-in after shutdown.
          application.ControlledApplication.DocumentOpened -= GlobalInfo.application_DocumentOpened;
          application.ControlledApplication.DocumentChanged -= GlobalInfo.application_DocumentChanged;
          application.ControlledApplication.DocumentClosing -= GlobalInfo.application_DocumentClosing;
          application.ControlledApplication.DocumentClosed -= GlobalInfo.application_DocumentClosed;
          application.ControlledApplication.DocumentCreated -= GlobalInfo.application_DocumentCreated;
          application.ControlledApplication.FamilyLoadingIntoDocument -= AppFamilyLoadingIntoDocument;
          application.ControlledApplication.FamilyLoadedIntoDocument -= AppFamilyLoadedIntoDocument;
          application.ApplicationClosing -= ApplicationIsClosing;
          application.TransferringProjectStandards -= GlobalInfo.application_TransferringSettings;
          application.TransferredProjectStandards -= GlobalInfo.application_TransferSettings;
          application.ControlledApplication.DocumentSynchronizingWithCentral -= GlobalInfo.application_DocumentSyncingWithCenter;
          application.ControlledApplication.DocumentSynchronizedWithCentral -= GlobalInfo.application_DocumentSyncedWithCenter;
          application.Idling -= GlobalInfo.application_OnIdling;

          // unregsiter pipe property updater
          PipePropertyUpdater.UnRegisterPipePropertyUpdater(application);
          //unregister accessory and equipment property updater
          AccessoryAndEquipmentPropertyUpdater.UnRegisterAccessoryAndEquipmentPropertyUpdater(application);

          // unbind commands
          this.BindingCommands(application, false);

          // Shuts down the browser engine set up in ControlledApplication_ApplicationInitialized.
          Cef.Shutdown();
          return Result.Succeeded;
        }

        /// <summary>
        /// If the family is reload, check if it exists in pnid class settings.
        /// </summary>
        /// <param name="sender">The object sender.</param>
        /// <param name="args">The event arguments.</param>
        /// <returns>nothing</returns>
        public void AppFamilyLoadingIntoDocument(object sender, FamilyLoadingIntoDocumentEventArgs args)
        {
            // The out argument overwrites _sPnidClassName on every call. When the family is not
            // found, _doc and the flag keep their current values.
            if (Utils.IsFamilyCachedInSettings(args.Document, args.FamilyName, out _sPnidClassName))
            {
                _doc = args.Document;
                _bFamilyCachedInSettings = true;
            }
        }

         /// <summary>
        /// If the family reloaded is found in the pnid class settings, update the class settings
        /// with the new Family id. (shared/system family only)
        /// </summary>
        /// <param name="sender">The object sender.</param>
        /// <param name="args">The event arguments.</param>
        /// <returns>nothing</returns>
        public void AppFamilyLoadedIntoDocument(object sender, FamilyLoadedIntoDocumentEventArgs args)
        {
            // The && short-circuits, so _doc is read only when the flag is set, which is also the
            // only time it has been assigned.
            if (_bFamilyCachedInSettings && args.Document.GetHashCode() == _doc.GetHashCode())
            {
                // Passes the original and new family ids so the class settings can point at the
                // reloaded family.
                Utils.UpdateSettingsDataFromReloadFamily(args.Document, args.OriginalFamilyId, args.NewFamilyId, _sPnidClassName);
            }

            // Reset after every loaded event, matched or not, so a flag from one reload can't
            // apply to the next family load.
            _bFamilyCachedInSettings = false;
            _doc = null;
            _sPnidClassName = null;
        }

    }
}
