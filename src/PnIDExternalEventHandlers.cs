/*
 * Two external-event workers that highlight mapped elements in the active Revit view. One shows
 * the additional parts of a pipe part. The other shows the elements mapped to the parts before and
 * after a given part. Each static raiseNewEvent builds a handler carrying the part and its index
 * and passes it to the shared handler manager, which later calls Execute with the UIApplication.
 * Execute finds the ids through PnIdMappingHelper, then shows and selects them.
 */
namespace RevitModelingHost
{
  using Autodesk.Revit.DB;
  using Autodesk.Revit.UI;
  using System.Collections.Generic;
  using PnIDModeler.ViewModels;
  using RevitHelpers;
  using Autodesk.Revit.UI.Selection;
  class ShowAdditionalPartsEventHandler : IExternalEventWorker
  {
    /// <summary>
    /// Set by RevitHostApp.ShowAdditionalPartsOfPipePart; reset when the event runs or cannot be raised.
    /// </summary>
    public static bool s_showAdditional = false;
    public PartInfoViewModel PartInfo { get; set; }
    public int Index { get; set; }
    public string GetName()
    {
      return "ShowAdditionalPartsEventHandler";
    }

    public void Execute(UIApplication app)
    {
      // Cleared before the null check, so the flag resets on every run, even when nothing is
      // shown.
      s_showAdditional = false;
      if (app == null)
        return;

      PnIdMappingHelper mappingHelper = new PnIdMappingHelper(app.ActiveUIDocument.Document, new DocumentInstancemappingData(app.ActiveUIDocument.Document));
      List<ElementId> additionalIds = new List<ElementId>();
      // The view and selection change only when the helper reports success. Otherwise the current
      // selection is kept.
      if (mappingHelper.getPipePartAdditionalPartIds(PartInfo, Index, out additionalIds))
      {
        app.ActiveUIDocument.ShowElements(additionalIds);
        // Replaces the current selection with the additional parts, so the user sees exactly those
        // elements selected.
        app.ActiveUIDocument.Selection.SetElementIds(additionalIds);
      }
    }

    static internal void raiseNewEvent(PartInfoViewModel partRow, int index)
    {
      ShowAdditionalPartsEventHandler handler = new ShowAdditionalPartsEventHandler();
      handler.PartInfo = partRow;
      handler.Index = index;
      if (!PnIDExternalEventHandlerManager.Instance.RaiseEvent(handler))
        s_showAdditional = false;
    }
  }
  class ShowEndsOfDisconnectedPartEventHandler : IExternalEventWorker
  {
    public PartInfoViewModel PartInfo { get; set; }
    public int Index { get; set; }
    public string GetName()
    {
      return "ShowEndsOfDisconnectedPartEventHandler";
    }

    public void Execute(UIApplication app)
    {
      if (app == null)
        return;
      PnIdMappingHelper mappingHelper = new PnIdMappingHelper(app.ActiveUIDocument.Document, new DocumentInstancemappingData(app.ActiveUIDocument.Document));
      PartInfoViewModel preRow;
      PartInfoViewModel nextRow;
      bool intersected = false;
      // Finds the neighbouring part rows of PartInfo at Index; their mapped elements are looked up
      // next.
      mappingHelper.getPreAndNextPart(PartInfo, Index, out preRow, out nextRow,out intersected);

      List<ElementId> preEndIds = mappingHelper.getMappedElements(preRow, 0);
      List<ElementId> nextEndIds = mappingHelper.getMappedElements(nextRow, 0);
      // The next part's ids go in front of the previous part's ids, so one list holds both ends.
      // It is shown and selected only when non-empty.
      preEndIds.InsertRange(0, nextEndIds);
      if (preEndIds.Count > 0)
      {
        app.ActiveUIDocument.ShowElements(preEndIds);
        app.ActiveUIDocument.Selection.SetElementIds(preEndIds);
      }
    }

    static internal void raiseNewEvent(PartInfoViewModel partRow, int index)
    {
      ShowEndsOfDisconnectedPartEventHandler handler = new ShowEndsOfDisconnectedPartEventHandler();
      handler.PartInfo = partRow;
      handler.Index = index;

      PnIDExternalEventHandlerManager.Instance.RaiseEvent(handler);
    }
  }
}
