/*
 * Clears the part being placed by setting PnIdPlacingEventHandler.s_eHandler.PartViewModel to
 * null. The change is queued through PnIDExternalEventHandlerManager by raiseNewEvent instead of
 * being done directly. The updaters check this view model, so clearing it stops them from copying
 * part properties onto later additions.
 */
using Autodesk.Revit.UI;
using RevitModelingHost.RevitHelpers;

namespace RevitModelingHost
{
    internal class ClearPartRowDataEventHandler : IExternalEventWorker
    {
        PnIdPlacingEventHandler pnIdPlacingEventHandler;

        public ClearPartRowDataEventHandler(PnIdPlacingEventHandler pnIdPlacingEventHandler)
        {
            this.pnIdPlacingEventHandler = pnIdPlacingEventHandler;
        }

        public string GetName() { return typeof(ClearPartRowDataEventHandler).Name; }

        public void Execute(UIApplication app)
        {
            if (app == null)
                return;

            // Execute acts on the static handler. A null app or a null handler makes it a no-op.
            if (PnIdPlacingEventHandler.s_eHandler != null)
                PnIdPlacingEventHandler.s_eHandler.PartViewModel = null;
        }

        public static void raiseNewEvent(PnIdPlacingEventHandler pnIdPlacingEventHandler)
        {
            ClearPartRowDataEventHandler eHandler = new ClearPartRowDataEventHandler(pnIdPlacingEventHandler);
            PnIDExternalEventHandlerManager.Instance.RaiseEvent(eHandler);
        }
    }
}
