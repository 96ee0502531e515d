/*
 * Maps a P&ID part row to Revit elements the user picks. mapPartByPick can clear an existing
 * mapping after confirmation. It then picks through MappingElementSelectionFilter and passes each
 * picked id to addIdToMap. addIdToMap settles conflicts with other parts' mappings through a
 * dialog. For single-element rows, the part's Tag is written into the element. Finally, the
 * mapping table is saved in a transaction. updateProperty and clearProperty write or blank the
 * Revit parameter that the settings map to the P&ID Tag property.
 */
namespace RevitModelingHost
{
  using Autodesk.Revit.DB;
  using Autodesk.Revit.UI;
  using System;
  using System.Collections.Generic;
  using System.Collections.ObjectModel;
  using System.Linq;
  using System.Windows;
  using PnIDModeler;
  using PnIDModeler.ViewModels;
  using ViewModels;
  using Autodesk.ProcessPower.P360.Data;
  using Autodesk.Revit.UI.Selection;
  using System.Collections;
  using RevitHelpers;
  using Resources;
  using PnIDModeler.Models;
  using Parameter = Autodesk.Revit.DB.Parameter;
  /// <summary>
  /// Answers every duplicate-type-names callback with the action given at construction.
  /// </summary>
  class DTHandler : IDuplicateTypeNamesHandler
  {
    DuplicateTypeAction m_action;
    public DTHandler(DuplicateTypeAction action)
    {
      m_action = action;
    }
    public DuplicateTypeAction OnDuplicateTypeNamesFound(DuplicateTypeNamesHandlerArgs args)
    {
      return m_action;
    }
  }
  class PnIdManualMappingHelper
  {
    /// <summary>
    /// Returns null when PartInfo is null. The methods below use PartRow and PartInfo without null
    /// checks, so the helper needs a non-null partInfo.
    /// </summary>
    public Row PartRow
    {
      get
      {
        if (PartInfo != null)
          return PartInfo.PartRow;
        return null;
      }
    }
    PartInfoViewModel PartInfo { get; set; }

    public PnIdManualMappingHelper(PartInfoViewModel partInfo)
    {
      this.PartInfo = partInfo;
    }

    /// <summary>
    /// Returns true only if id was added to currentMappingRow and RemoveMisOrderMapping then also
    /// returned true. It returns false on missing data, a declined remap or a null
    /// currentMappingRow.
    /// </summary>
    bool addIdToMap(Document doc, ElementId id, PnIdRevitMappingRow currentMappingRow, DocumentInstancemappingData instanceMappingData)
    {
      if (doc == null || instanceMappingData == null || instanceMappingData.getData() == null)
        return false;

      bool bResultIdValid = false;
      PnIdMappingHelper tempMapHelper = new PnIdMappingHelper(doc, instanceMappingData);
      PnIdRevitMappingRow existMapping = instanceMappingData.GetMappingRowByRevitInstanceId(id);

      PnIDKey pledgedKey = PnIDKey.NewPartIdKey(PartRow.Id, PnIdModelerContext.getPnIdModelerContext());
      pledgedKey.LineId = PartInfo.LineId;
      // Conflict case: the element already belongs to a mapping under a different part key, so the
      // user chooses what to do.
      if (existMapping != null && existMapping.PnIDKey != pledgedKey)
      {
        string title = Resources.ResourceMain.InstanceMappingWarningTitle;
        string mainInstruction = String.Format(Resources.ResourceMain.ElementMappedMessageInstruction, existMapping.PnIDTag);
        string remapTitle = Resources.ResourceMain.Remap;
        string removeMapTitle = Resources.ResourceMain.RemoveMapping;
        string notRemapTitle = Resources.ResourceMain.NotRemap;
        string keepMapping = Resources.ResourceMain.KeepMapping;

        TaskDialogResult userDecision = PnIdMappingHelper.invokeCustomizedWarningTaskDialog(title, mainInstruction, remapTitle, removeMapTitle, notRemapTitle, keepMapping);

        // Only CommandLink1 moves the element. It first clears the element's part status, then
        // removes the id from the old row. Any other choice leaves both rows unchanged and returns
        // false.
        if (userDecision == TaskDialogResult.CommandLink1)
        {
          HashSet<ElementId> elementIds = new HashSet<ElementId>() {id};
          tempMapHelper.clearPartsStatus(doc, elementIds);
          existMapping.ElementIds.Remove(id);
          // An old row left empty is dropped from the table unless it is ignored. Ignored rows are
          // kept even with no elements.
          if (existMapping.ElementIds.Count < 1 && !existMapping.IsIgnored)
          {
            PnIdRevitMappingTable table = instanceMappingData.getData();
            if (table != null)
              table.RemoveRowByPnIdKey(existMapping.PnIDKey);
          }

          if (currentMappingRow != null)
          {
            currentMappingRow.addElementId(id);
            bResultIdValid = true;
          }
        }
      }
      else
      {
        // Reached when the element is unmapped or already mapped to this same key; the id is added
        // without asking.
        if (currentMappingRow != null)
        {
          currentMappingRow.addElementId(id);
          bResultIdValid = true;
        }
      }

      if (bResultIdValid)
      {
        PnIdMappingHelper mappingHelper = new PnIdMappingHelper(doc, instanceMappingData);
        // The final result comes from RemoveMisOrderMapping, so an id can be added to the row and
        // still report false.
        bResultIdValid = mappingHelper.RemoveMisOrderMapping(PartInfo, id);       
      }

      return bResultIdValid;
    }

    /// <summary>
    /// Status-bar prompts per row type, built on the first mapPartByPick call that passes its early
    /// checks.
    /// </summary>
    static IDictionary<PartRowType, string> s_rowTypeAndStatusPrompt=null;
    /// <summary>
    /// Copies the row's non-empty "Tag" string into the element's parameter mapped to Tag, for
    /// family instances only. Each matching parameter is written in its own committed transaction.
    /// </summary>
    public void updateProperty(Document doc, ElementId id)
    {
      Element elem = doc.GetElement(id);
      FamilyInstance inst = elem as FamilyInstance;
      if (inst != null)
      {
        ObservableCollection<PropertyMapping> properties = SettingsDialogViewModel.getPropertyMappingData(doc);
        if (PartRow.Properties.ContainsKey("Tag"))
        {
          string tagValue = PartRow.Properties["Tag"] as string;
          if (!String.IsNullOrEmpty(tagValue))
          {
            TabbedObjectMappingViewModel.MappingType mappingType = TabbedObjectMappingViewModel.MappingType.eInvalid;
            // Only pipe accessories and mechanical equipment get a specific mapping type. Other
            // categories keep eInvalid and match only mappings of that type.
            if (elem.Category.Id.IntegerValue == (int)BuiltInCategory.OST_PipeAccessory)
            {
              mappingType = TabbedObjectMappingViewModel.MappingType.ePipeAccessory;
            }
            else if (elem.Category.Id.IntegerValue == (int)BuiltInCategory.OST_MechanicalEquipment)
            {
              mappingType = TabbedObjectMappingViewModel.MappingType.eMechanical;
            }

            foreach (PropertyMapping propertyMap in properties)
            {
              if (propertyMap.PnIDPropertyName == Resources.ResourceMain.Tag && (propertyMap.PnIDPropertyName == Resources.ResourceMain.Tag)
                 && propertyMap.MappingType == mappingType)
              {
                Parameter parameter = elem.get_Parameter(propertyMap.RevitPropertyID);
                // Restricted to writable text parameters, so setting a string value applies.
                if (parameter != null && !parameter.IsReadOnly && parameter.Definition.ParameterType == ParameterType.Text)
                {
                  using (Transaction pnidTransaction = new Transaction(doc, Resources.ResourceMain.UpdateProperty))
                  {
                    pnidTransaction.Start();
                    parameter.Set(tagValue);
                    pnidTransaction.Commit();
                  }
                }
              }

            }
          }
        }
      }
    }

    /// <summary>
    /// Blanks the Tag-mapped text parameter of each family instance in ids. Pass bStartTransaction
    /// as false when the caller already runs inside its own transaction.
    /// </summary>
    public void clearProperty(Document doc, HashSet<ElementId> ids, bool bStartTransaction = true)
    {
      foreach (ElementId id in ids)
      {
        Element elem = doc.GetElement(id);
        FamilyInstance inst = elem as FamilyInstance;
        if (inst != null)
        {
          // Property mapping settings are read again for every element in the set.
          ObservableCollection<PropertyMapping> properties = SettingsDialogViewModel.getPropertyMappingData(doc);
          TabbedObjectMappingViewModel.MappingType mappingType = TabbedObjectMappingViewModel.MappingType.eInvalid;
          if (elem.Category.Id.IntegerValue == (int)BuiltInCategory.OST_PipeAccessory)
          {
            mappingType = TabbedObjectMappingViewModel.MappingType.ePipeAccessory;
          }
          else if (elem.Category.Id.IntegerValue == (int)BuiltInCategory.OST_MechanicalEquipment)
          {
            mappingType = TabbedObjectMappingViewModel.MappingType.eMechanical;
          }

          foreach (PropertyMapping propertyMap in properties)
          {
            if (propertyMap.PnIDPropertyName == Resources.ResourceMain.Tag && (propertyMap.PnIDPropertyName == Resources.ResourceMain.Tag)
               && propertyMap.MappingType == mappingType)
            {
              Parameter parameter = elem.get_Parameter(propertyMap.RevitPropertyID);
              if (parameter != null && !parameter.IsReadOnly && parameter.Definition.ParameterType == ParameterType.Text)
              {
                if (bStartTransaction)
                {
                  using (Transaction pnidTransaction = new Transaction(doc, Resources.ResourceMain.UpdateProperty))
                  {
                    pnidTransaction.Start();
                    parameter.Set("");
                    pnidTransaction.Commit();
                  }
                }
                else
                {
                  parameter.Set("");
                }
              }
            }

          }
        }
      }
    }

    /// <summary>
    /// Returns true when at least one element was mapped or the old mapping was cleared. In that
    /// case the mapping table is saved before returning.
    /// </summary>
    public bool mapPartByPick(UIApplication app, DocumentInstancemappingData instanceMappingData)
    {
      Document doc = app.ActiveUIDocument.Document;
      PartRowType type = PartInfo.RowType;
      if (type == PartRowType.Invalid)
        return false;

      if (doc == null || instanceMappingData == null || instanceMappingData.getData() == null)
        return false;
      PnIdMappingHelper tempMapHelper = new PnIdMappingHelper( doc, instanceMappingData);
      PnIdRevitMappingRow mapRow = instanceMappingData.getOrCreateSelectedMappingRow(PartInfo);
      // Picking for a row clears its ignored flag, so the row counts as mapped again.
      if (mapRow != null && mapRow.IsIgnored)
      {
        mapRow.IsIgnored = false;
      }
      bool bRemapped = false;
      // A non-line row that already has elements needs confirmation first. Without CommandLink1
      // the method returns false and no pick starts.
      if (type!=PartRowType.Line && mapRow != null && mapRow.ElementIds.Count > 0 )
      {
        string title = Resources.ResourceMain.InstanceMappingWarningTitle;
        string mainInstruction = Resources.ResourceMain.PartRowMappedMessageInstruction;
        string remapTitle = Resources.ResourceMain.RemapPickingElem;
        string removeMapTitle = Resources.ResourceMain.Remap;
        string notRemapTitle = Resources.ResourceMain.NotRemap;
        string keepMapping = Resources.ResourceMain.KeepMapping;

        TaskDialogResult userDecision = PnIdMappingHelper.invokeCustomizedWarningTaskDialog(title, mainInstruction, removeMapTitle, remapTitle, notRemapTitle, keepMapping);
        if (userDecision == TaskDialogResult.CommandLink1)
        {
          if (mapRow != null)
          {
            // Tag parameters and part status are cleared while the old ids are still in the set,
            // then the set is emptied.
            clearProperty(doc, mapRow.ElementIds);
            tempMapHelper.clearPartsStatus(doc, mapRow.ElementIds);
            mapRow.ElementIds.Clear();
            bRemapped = true;
            // After each change the pipe mapping is recalculated, this part's status is reset and
            // the view is redrawn.
            instanceMappingData.reCalculatePipeInstanceMapping(); 
            tempMapHelper.clearPartsStatus(PartInfo);
            ClientApp.InvalidateView();
          }
        }
        else
        {
          return bRemapped;
        }
      }

      string statusPrompt="";
      if (s_rowTypeAndStatusPrompt == null)
      {
        s_rowTypeAndStatusPrompt = new Dictionary<PartRowType, string>();
        s_rowTypeAndStatusPrompt.Add(PartRowType.Line, "Please pick pipes or fittings.");
        s_rowTypeAndStatusPrompt.Add(PartRowType.PipeFitting, "Please pick one pipe accessory.");
        s_rowTypeAndStatusPrompt.Add(PartRowType.Equipment, "Please pick one mechanical equipment.");
        s_rowTypeAndStatusPrompt.Add(PartRowType.ReducerFitting,"Please pick one reducer fitting.");
      }
      // Row types without an entry leave statusPrompt null.
      s_rowTypeAndStatusPrompt.TryGetValue(type, out statusPrompt);
      MappingElementSelectionFilter filter = new MappingElementSelectionFilter(doc);
      filter.PartInfo = PartInfo;
      UIDocument uiDoc = app.ActiveUIDocument;
      if (uiDoc == null)
        return false;

      try
      {
        // Line rows keep picking until the user cancels, which ends the loop through the catch
        // below. The loop also stops if a pick yields no element. Every accepted pick is added to
        // the same row.
        if (type == PartRowType.Line)
        {
          bool bNeedPick = true;
          while (bNeedPick)
          {
            Reference refer = uiDoc.Selection.PickObject(ObjectType.Element, filter, statusPrompt);
            if(refer!=null && uiDoc.Document!=null && uiDoc.Document.GetElement(refer)!=null)
            {
              if (addIdToMap(doc, refer.ElementId, mapRow, instanceMappingData))
              {
                bRemapped = true;
                instanceMappingData.reCalculatePipeInstanceMapping(); 
                tempMapHelper.clearPartsStatus(PartInfo);
                ClientApp.InvalidateView();
              }
            }
            else
            {
              bNeedPick = false;
            }
          }
        }
        else
        {
          // Other row types take a single pick. When it is accepted, the part's Tag is copied into
          // the element.
          Reference refer = uiDoc.Selection.PickObject(ObjectType.Element, filter, statusPrompt);

          if (addIdToMap(doc, refer.ElementId, mapRow, instanceMappingData))
          {
            updateProperty(doc, refer.ElementId);
            bRemapped = true;
            instanceMappingData.reCalculatePipeInstanceMapping(); 
            tempMapHelper.clearPartsStatus(PartInfo);
            ClientApp.InvalidateView();
          }
        }
      }
      catch(Autodesk.Revit.Exceptions.OperationCanceledException)
      {
      }
      // Saving runs after the try block, so mappings made before a cancelled pick are still
      // stored. Any other error goes to the caller, and nothing is saved.
      if (bRemapped&& doc!=null)
      {
        // The save runs in its own transaction, so a mapping table changed in memory is written to
        // the document only here.
        using (Transaction transaction = new Transaction(doc, Resources.ResourceMain.MapToExisting))
        {
          transaction.Start();
          instanceMappingData.saveData();
          TransactionStatus status = transaction.Commit();
          // If the commit does not succeed, the cached mapping data for the document is
          // invalidated.
          if (status != TransactionStatus.Committed)
          {
            DocumentInstancemappingData.inValidateCache(doc);
          }
        }
      }

      return bRemapped;
    }
  }
}
