/*
 * Takes a request from the P&ID part list and either maps the part to an existing Revit element or
 * starts placing a new one. raiseNewEvent packs the part row, a placing flag and an index into a
 * new handler and queues it; Revit later calls Execute with the current UIApplication. In placing
 * mode, Execute first shows and selects parts that already have elements. It then checks out the
 * mapping element in workshared models, logs a waypoint, and calls placePipe or placeComponent.
 * Both build filter rules through MakeFilterListFromObjectMapping, getObjectMappingByPnIdClassName
 * and getAllClassNamesToBase, narrow a collector, and post a placement request; otherwise they
 * show a warning and post the native Revit command from tryGetPlacingCommand. The static
 * s_eHandler points to the handler last run, and placePipe reads the part row through it.
 */
using System.Collections.Generic;
using System.Linq;

using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitModelingHost.ViewModels;

using PnIDModeler;
using PnIDModeler.Models;
using PnIDModeler.ViewModels;
using RevitModelingHost.RevitHelpers;

using Autodesk.ProcessPower.P360.Data;

using System;
using System.Collections.ObjectModel;
using RevitModelingHost.Resources;
using MC3DotNetWrapper;
using Newtonsoft.Json;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI.Selection;

namespace RevitModelingHost
{
    /// <summary>
    /// This class implements the IExternalEventWorker interface.  Instances of it will be passed to an ExternalEvent
    /// instance  as parameter to its Raise method.  Then Revit will call the Execute method of this class and provide 
    /// current UIApplication as the parameter of Execute method.
    /// </summary>
    internal class PnIdPlacingEventHandler : IExternalEventWorker
    {
        /// <summary>
        /// Backing field for Index. It is read only on the pipe path of Execute, where it is passed
        /// with the part to isPartConnected and doesPartContainOpenConnector.
        /// </summary>
        private int _Index;

        public int Index
        {
            get { return _Index; }
            set { _Index = value; }
        }

        /// <summary>
        /// Chooses the branch in Execute: false maps the part to an existing element the user
        /// picks, true places a new element.
        /// </summary>
        private bool _IsPlacingPart;

        public bool IsPlacingPart
        {
            get { return _IsPlacingPart; }
            set { _IsPlacingPart = value; }
        }

        public ElementId PipeTypeId { get; internal set; }

        /// <summary>
        /// The part row this handler works on. Execute returns at once when it is null, and several
        /// paths set it back to null once the part has been shown or mapped, so a handler whose row
        /// was cleared does nothing if run again.
        /// </summary>
        public PartInfoViewModel PartViewModel { get; set; }

        /// <summary>
        /// Map from part row type to the native Revit placing command, posted when no mapped type
        /// can be placed. It is built on the first call of tryGetPlacingCommand and then kept for
        /// the life of the process.
        /// </summary>
        private static IDictionary<PartRowType, PostableCommand> s_rowTypeAndCommand = null;

        /// <summary>
        /// Looks up the placing command for a row type. Nozzle and any other type not added here
        /// are missing from the map; TryGetValue then writes the enum's default value into command,
        /// not the value the caller put in it before the call.
        /// </summary>
        public static void tryGetPlacingCommand(PartRowType rtype, out PostableCommand command)
        {
            if (s_rowTypeAndCommand == null)
            {
                s_rowTypeAndCommand = new Dictionary<PartRowType, PostableCommand>();
                s_rowTypeAndCommand.Add(PartRowType.Pipe, PostableCommand.Pipe);
                s_rowTypeAndCommand.Add(PartRowType.Fitting, PostableCommand.PipeAccessory);
                s_rowTypeAndCommand.Add(PartRowType.Equipment, PostableCommand.MechanicalEquipment);
                s_rowTypeAndCommand.Add(PartRowType.Instrument, PostableCommand.PipeFitting);
            }

            s_rowTypeAndCommand.TryGetValue(rtype, out command);
        }


        /// <summary>
        /// Builds a fresh handler for one part request and hands it to the external event manager.
        /// The work runs when Revit later calls Execute, so this call does not touch the document.
        /// </summary>
        public static void raiseNewEvent(PartInfoViewModel partInfo, bool isPlacingPart, int index)
        {
            PnIdPlacingEventHandler handler = new PnIdPlacingEventHandler();
            handler.PartViewModel = partInfo;
            handler.IsPlacingPart = isPlacingPart;
            handler.Index = index;

            PnIDExternalEventHandlerManager.Instance.RaiseEvent(handler);
        }

        /// <summary>
        /// Zooms the active view to the Revit elements recorded for the part in the document's
        /// instance mapping data. It returns without a message when there is no document, no
        /// mapping data, or the row has no elements.
        /// </summary>
        public static void showPart(UIDocument uidoc, PartInfoViewModel partRow)
        {
            if (uidoc == null || partRow == null)
                return;

            Document rvDoc = uidoc.Document;

            var dim = new DocumentInstancemappingData(rvDoc);
            if (rvDoc == null || dim.getData() == null)
                return;
            //Get mapping data from document
            PnIdRevitMappingRow mappingData = dim.getOrCreateSelectedMappingRow(partRow);

            if (mappingData != null && mappingData.ElementIds.Count > 0)
            {
                uidoc.ShowElements(mappingData.ElementIds);
            }
        }

        /// <summary>
        /// Same lookup as showPart, but replaces the current selection with the mapped elements
        /// instead of zooming to them. Execute calls showPart first and then this, so the part is
        /// both in view and selected.
        /// </summary>
        public static void selectPart(UIDocument uidoc, PartInfoViewModel partRow)
        {
            if (uidoc == null || partRow == null)
                return;

            Document rvDoc = uidoc.Document;

            var dim = new DocumentInstancemappingData(rvDoc);
            if (rvDoc == null || dim.getData() == null)
                return;
            //Get mapping data from document
            PnIdRevitMappingRow mappingData = dim.getOrCreateSelectedMappingRow(partRow);

            if (mappingData != null && mappingData.ElementIds.Count > 0)
            {
                uidoc.Selection.SetElementIds(mappingData.ElementIds);
            }
        }

        /// <summary>
        /// Handler most recently run by Execute. It is assigned before the document checks, so it
        /// can point to a handler whose Execute returned early. While placePipe runs it is always
        /// the current handler, because only Execute calls placePipe, after setting it.
        /// </summary>
        public static PnIdPlacingEventHandler s_eHandler = null;
        #region IExternalEventWorker Implementation

        /// <summary>
        /// This method will be invoked by the handler of our external event.
        /// In this method, we can call all Revit API freely.
        /// </summary>
        public void Execute(UIApplication app)
        {
            // A handler whose part row was already cleared, or one created without a row, stops
            // here.
            if (app == null || PartViewModel == null)
                return;

            UIDocument uidoc = app.ActiveUIDocument;

            if (uidoc == null)
                return;

            // Published so that placePipe and the mapped-part branch below can reach the running
            // handler through the static field.
            s_eHandler = this;

            BrowserUtility.StartArrowEditor(uidoc);

            // Empties the selection before any branch runs; the branches that show a mapped part
            // then set the selection themselves.
            List<ElementId> empty = new List<ElementId>();
            uidoc.Selection.SetElementIds(empty);

            var rvDoc = uidoc.Document;

            var dim = new DocumentInstancemappingData(rvDoc);
            // Every branch needs the document's instance mapping data; without it nothing is
            // shown, mapped or placed.
            if (rvDoc == null || dim.getData() == null)
                return;

            if (!IsPlacingPart)
            {
                // Mapping mode: logs a map-to-existing waypoint carrying the part tag and
                // category, then lets the user pick an element for the part.
                mgMLState newState = new mgMLState(PnIDWaypoint.state_Generic);
                MC3DotNetWrapper.mgMLAttribute newFileAtt = new MC3DotNetWrapper.mgMLAttribute(PnIDWaypoint.att_mapToExistingCommand, PartViewModel.PartTag + "," + PnIDWaypoint.getPartCategory(PartViewModel));
                newState.AddAttribute(newFileAtt);
                //Collect data to TLog
                PnIDWaypoint.collectADPData(newState);

                PnIdManualMappingHelper mm = new PnIdManualMappingHelper(PartViewModel);
                try
                {
                    mm.mapPartByPick(app, dim);
                }
                finally
                {
                    // Cleared even when the mapping fails, so no part is left pending for the updaters.
                    PartViewModel = null;
                }
                return;
            }
            else
            {
                // Placing mode. A part that already has elements is shown instead of placed, with
                // different rules for pipes and other row types.
                PartRowType rtype = PartViewModel.RowType;
                PnIdMappingHelper pnIdMappingPlacementHelper = new PnIdMappingHelper(rvDoc, dim);
                // check if the part is already mapped
                // if so then show the Element and highlight
                if (rtype != PartRowType.Pipe)
                {
                    // A non-pipe part is placed only once: if it is mapped, its elements are
                    // zoomed to and selected and the row on s_eHandler, which is this handler, is
                    // cleared.
                    if (pnIdMappingPlacementHelper.isMapped(PartViewModel))
                    {
                        showPart(uidoc, PartViewModel);
                        selectPart(uidoc, PartViewModel);

                        if (s_eHandler != null)
                        {
                            s_eHandler.PartViewModel = null;
                        }

                        return;
                    }
                }
                else
                {
                    // For pipes, isPartConnected fills elementIdsToShow through its out parameter,
                    // replacing this empty list. When it returns true those elements are shown and
                    // selected and no pipe is placed.
                    List<ElementId> elementIdsToShow = new List<ElementId>();
                    if (pnIdMappingPlacementHelper.isPartConnected(PartViewModel, Index, out elementIdsToShow))
                    {
                        uidoc.ShowElements(elementIdsToShow);
                        uidoc.Selection.SetElementIds(elementIdsToShow);
                        PartViewModel = null;
                        return;
                    }
                    else
                    {
                        // A mapped pipe with no open connector at Index is shown, selected and
                        // cleared. A mapped pipe that still has an open connector is zoomed to,
                        // and placement then goes on.
                        if (pnIdMappingPlacementHelper.isMapped(PartViewModel))
                        {
                            if (!pnIdMappingPlacementHelper.doesPartContainOpenConnector(PartViewModel, Index))
                            {
                                showPart(uidoc, PartViewModel);
                                selectPart(uidoc, PartViewModel);
                                PartViewModel = null;
                                return;
                            }
                            else
                            {
                                showPart(uidoc, PartViewModel);
                            }
                        }
                    }
                }
                
                // An exception from the checkout or the placement is shown in an error dialog by
                // the catch. The part row data is cleared through ClearPartRowDataCommand on both
                // the success and the error path. The only exit that pushes neither is the return
                // when the temporary transaction does not commit.
                try
                {
                    //For worksharing check out elements.
                    if (rvDoc.IsWorkshared)
                    {
                        var entMap = PnIDDataStorageUtils.getAllInstanceMappingDataStorages(rvDoc);
                        // A part that is no line end is keyed by its line id, and a line end by its
                        // part id; this must match how the instance mapping storages were keyed
                        // when they were saved.
                        PnIDKey mapKey = PnIDKey.NewLineIdKey(PartViewModel.LineId);
                        if (PartViewModel.EndType != PartInfoViewModel.PartEndType.None)
                            mapKey = PnIDKey.NewPartIdKey(PartViewModel.PartId);

                        // A missing storage throws, and the catch below reports it and clears the
                        // part row data; nothing is placed.
                        if (!entMap.ContainsKey(mapKey))
                        {
                            throw new MissingInstanceMappingStorage();
                        }

                        // Element that holds the part's instance mapping storage. When it is null
                        // the checkout block is skipped and placement goes on.
                        Element e = rvDoc.GetElement(entMap[mapKey]);
                        if (e != null)
                        {
                            // Check if the element belongs to Central Model
                            ModelUpdatesStatus status = WorksharingUtils.GetModelUpdatesStatus(rvDoc, e.Id);
                            ICollection<ElementId> elementId = new List<ElementId>();
                            elementId.Add(e.Id);
                            //Check out and give ownership of the element to the local worksets.
                            if ((WorksharingUtils.CheckoutElements(rvDoc, elementId).Count == 0) || (status != ModelUpdatesStatus.CurrentWithCentral))                          
                            {
                                using (Transaction trans = new Transaction(rvDoc, "Temporary"))
                                {
                                    trans.Start();

                                    //Edit the field , so that the element updates its workset latest.
                                    Entity existingEntity = e.GetEntity(PnIDDataStorageUtils.GetSimpleStringSchema());
                                    if (existingEntity == null || !existingEntity.IsValid())
                                    {
                                        Entity data = new Entity(PnIDDataStorageUtils.GetSimpleStringSchema());
                                        e.SetEntity(data);
                                    }
                                    else
                                    {
                                        existingEntity.Set<string>(PnIDDataStorageUtils.PnIdRevitSimpleStringField, System.Guid.NewGuid().ToString()); 
                                        e.SetEntity(existingEntity);
                                    }
                                    TransactionStatus ts = trans.Commit();
                                    if (ts.Equals(TransactionStatus.Committed) == false)
                                        return;
                                }
                            }
                        }
                    }

                    // Logs a place-part waypoint with tag and category, the placing counterpart of
                    // the mapping-mode waypoint, before placement starts.
                    mgMLState newState = new mgMLState(PnIDWaypoint.state_Generic);
                    MC3DotNetWrapper.mgMLAttribute newFileAtt = new MC3DotNetWrapper.mgMLAttribute(PnIDWaypoint.att_placePartCommand, PartViewModel.PartTag + "," + PnIDWaypoint.getPartCategory(PartViewModel));
                    newState.AddAttribute(newFileAtt);
                    //Collect data to TLog
                    PnIDWaypoint.collectADPData(newState);

                    // Nozzle rows reach neither placing method, but their part row data is still
                    // cleared by the push below.
                    if (rtype == PartRowType.Pipe)
                    {
                        placePipe(app);
                    }
                    else if (rtype != PartRowType.Nozzle)
                    {
                        placeComponent(app);
                    }
                    BrowserCommandRouter.push(new ClearPartRowDataCommand(this));
                }
                catch (Exception ex)
                {
                    PnIdMappingHelper.invokeWarningTaskDialog(ResourceMain.Error, ex.Message, string.Empty, TaskDialogCommonButtons.Close);
                    BrowserCommandRouter.push(new ClearPartRowDataCommand(this));
                }
            }             
        }

        /// <summary>
        /// This method returns a name of this external event handler. Return name should not be empty.
        /// </summary>
        public string GetName()
        {
            return "PnIdPlacingEventHandler";
        }

        /// <summary>
        /// Starts interactive placement of a pipe whose type comes from the stored object mapping,
        /// sized from the part row. Placement only starts if the row's Size parses as a pipe size
        /// in the document's units; otherwise the method returns with no message.
        /// </summary>
        void placePipe(UIApplication app)
        {          
            if (app == null)
                return;

            UIDocument uidoc = app.ActiveUIDocument;
            if (uidoc == null)
                return;

            Document doc = uidoc.Document;
            if (doc == null)
                return;

            Row partRow = PartViewModel.PartRow;
            string sizeValue = "";

            // Properties is used as a string-keyed dictionary. A missing or null Size leaves
            // sizeValue empty, and a value that is not a string becomes null through the as cast;
            // both skip placement below.
            if (((IDictionary<string, object>)partRow.Properties).ContainsKey("Size") && ((IDictionary<string, object>)partRow.Properties)["Size"] != null)
                sizeValue = ((IDictionary<string, object>)partRow.Properties)["Size"] as String;

            double coreSizeVal = 0;
            // On success coreSizeVal holds the size in Revit's internal units, and it is later
            // handed to PrepareDataForPipeEditor.
            if (sizeValue != null && sizeValue.Length > 0 &&
                UnitFormatUtils.TryParse(doc.GetUnits(), UnitType.UT_PipeSize, sizeValue, out coreSizeVal))
            {
                FilteredElementCollector btSym = new FilteredElementCollector(doc);
                // OfClass narrows btSym in place and returns the same collector, so pipeTypes and
                // btSym are one object; each WherePasses below narrows both.
                var pipeTypes = btSym.OfClass(typeof(PipeType));
                if (pipeTypes != null)
                {
                    PartRowType rtype = PartViewModel.RowType;
                    List<FilterRule> ruleList = MakeFilterListFromObjectMapping(doc);
                    // No mapping for the part's class. The warning's first command link opens the
                    // settings dialog; any other answer posts the native placing command for the
                    // row type, unless a journal is replaying.
                    if (ruleList == null || ruleList.Count < 1)
                    {
                        string mainInstruction = ResourceMain.InstanceMappingWarningTitle;
                        string mainContent = ResourceMain.InstanceMappingInstruction;
                        string mainFootnote = ResourceMain.InstanceMappingMain1;
                        string additionalInstruction1 = ResourceMain.InstanceMappingSupporting1;
                        string mainFootnote2 = ResourceMain.InstanceMappingMain2;
                        string additionalInstruction2 = ResourceMain.InstanceMappingSupporting2;


                        TaskDialogResult tdRes = PnIdMappingHelper.invokeCustomizedWarningTaskDialog(mainInstruction, mainContent, mainFootnote,
                            additionalInstruction1, mainFootnote2, additionalInstruction2);

                        if (tdRes == TaskDialogResult.CommandLink1)
                        {
                            PnIDInteropSettings.invokePnIdSettingsDialog(app.ActiveUIDocument.Document);
                            return;
                        }

                        PostableCommand plCommand = PostableCommand.PipeAccessory;

                        tryGetPlacingCommand(rtype, out plCommand);
                        if (!BrowserUtility.IsJournalReplaying())
                            app.ActiveUIDocument.Application.PostCommand(RevitCommandId.LookupPostableCommandId(plCommand));

                        return;
                    }

                    IList<Element> allPipeTypesFromRule = new List<Element>();
                    //Use the first rule which returns valid element

                    bool isFirstRule = true;
                    // Rules narrow the same collector in turn: the type-name rule first, then any
                    // size rule. One match stops the loop at once. Several matches keep that set
                    // and try the next rule. No match ends the loop; after an earlier rule
                    // matched, a warning is shown first. Example: rule one leaves 3 types, rule
                    // two leaves none; the collector is now empty, the list still holds the 3, the
                    // dialog appears, and unless its first link is chosen the first of the 3 is
                    // used.
                    foreach (FilterRule rule in ruleList)
                    {
                        ElementParameterFilter pnIdRuleFilter = new ElementParameterFilter(rule);

                        if (!isFirstRule)
                            allPipeTypesFromRule = pipeTypes.ToElements();

                        pipeTypes.WherePasses(pnIdRuleFilter);

                        if (pipeTypes != null && pipeTypes.ToElementIds().Count > 1)
                            allPipeTypesFromRule = pipeTypes.ToElements();
                        else if (pipeTypes != null && pipeTypes.ToElementIds().Count == 1)
                        {
                            allPipeTypesFromRule = pipeTypes.ToElements();
                            break;
                        }
                        else
                        {
                            if (btSym.ToElements().Count == 0 && allPipeTypesFromRule.Count > 0)
                            {
                                string mainInstruction = ResourceMain.InstanceMappingWarningTitle;
                                string mainContent = ResourceMain.InstanceMappingInstruction;
                                string mainFootnote = ResourceMain.InstanceMappingMain1;
                                string additionalInstruction1 = ResourceMain.InstanceMappingSupporting1;
                                string mainFootnote2 = ResourceMain.InstanceMappingMain2;
                                string additionalInstruction2 = ResourceMain.InstanceMappingSupporting2;


                                TaskDialogResult tdRes = PnIdMappingHelper.invokeCustomizedWarningTaskDialog(mainInstruction, mainContent, mainFootnote,
                                    additionalInstruction1, mainFootnote2, additionalInstruction2);

                                if (tdRes == TaskDialogResult.CommandLink1)
                                {
                                    PnIDInteropSettings.invokePnIdSettingsDialog(app.ActiveUIDocument.Document);
                                    return;
                                }

                                break;
                            }
                            break;
                        }

                        isFirstRule = false;
                    }

                    if (allPipeTypesFromRule != null && allPipeTypesFromRule.Count > 0)
                    {
                        // The first element is used, so collector order decides the type when
                        // several matched.
                        PipeType selPipeType = allPipeTypesFromRule[0] as PipeType;

                        if (selPipeType != null)
                        {
                            //Get system type mapping
                            ElementId sysType = ElementId.InvalidElementId;

                            PnIdModelerContext modelerContext = PnIdModelerContext.getPnIdModelerContext();
                            if (modelerContext != null)
                            {
                                LineInfoViewModel lineInfo = modelerContext.getLineInfo(s_eHandler.PartViewModel);
                                if (lineInfo != null)
                                {
                                    string lineServiceVal = lineInfo.Service;

                                    ObservableCollection<RevitModelingHost.ViewModels.SystemMapping> systemMappings 
                                        = SettingsDialogViewModel.getSystemMappingData(doc);

                                    if (systemMappings != null)
                                    {
                                        foreach (RevitModelingHost.ViewModels.SystemMapping sysMap in systemMappings)
                                        {
                                            if (sysMap.PnIDServiceName == lineServiceVal)
                                            {
                                                sysType = sysMap.RevitSystemTypeID;
                                                break;
                                            }
                                        }
                                    }
                                }
                            }

                            // Editor data is prepared before the placement request is posted. If
                            // the active view cannot place this type, nothing happens and no
                            // message is shown.
                            if (uidoc.CanPlaceElementType(selPipeType))
                            {
                                UIPlumbingUtils.PrepareDataForPipeEditor(doc,
                                    selPipeType.Id, sysType, coreSizeVal);
                                uidoc.PostRequestForElementTypePlacement(selPipeType);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Starts placement of a family symbol for a non-pipe part. Errors are caught and shown
        /// here, so they do not reach the catch in Execute, which still clears the row afterwards.
        /// </summary>
        void placeComponent(UIApplication app)
        {
            if (app == null)
                return;
            try
            {
                UIDocument uidoc = app.ActiveUIDocument;
                if (uidoc == null)
                    return;

                Document doc = uidoc.Document;
                if (doc == null)
                    return;

                PartRowType rtype = PartViewModel.RowType;
                List<FilterRule> ruleList = MakeFilterListFromObjectMapping(doc);
                // No mapping for the part's class. As in placePipe, the dialog offers settings or
                // the native command. Here the method returns after either answer.
                if (ruleList == null || ruleList.Count < 1)
                {
                    string mainInstruction = ResourceMain.InstanceMappingWarningTitle;
                    string mainContent = ResourceMain.InstanceMappingInstruction;
                    string mainFootnote = ResourceMain.InstanceMappingMain1;
                    string additionalInstruction1 = ResourceMain.InstanceMappingSupporting1;
                    string mainFootnote2 = ResourceMain.InstanceMappingMain2;
                    string additionalInstruction2 = ResourceMain.InstanceMappingSupporting2;


                    TaskDialogResult tdRes = PnIdMappingHelper.invokeCustomizedWarningTaskDialog(mainInstruction, mainContent, mainFootnote,
                        additionalInstruction1, mainFootnote2, additionalInstruction2);

                    if (tdRes == TaskDialogResult.CommandLink1)
                    {
                        PnIDInteropSettings.invokePnIdSettingsDialog(app.ActiveUIDocument.Document);
                    }
                    else
                    {
                        PostableCommand plCommand = PostableCommand.PipeAccessory;

                        tryGetPlacingCommand(rtype, out plCommand);
                        if (!BrowserUtility.IsJournalReplaying())
                            app.ActiveUIDocument.Application.PostCommand(RevitCommandId.LookupPostableCommandId(plCommand));
                    }

                    //Missing Mapping Data so cancel placement
                    return;
                }

                // Starts from every family symbol in the document; the rules below narrow this one
                // collector in place.
                FilteredElementCollector curFltSym = new FilteredElementCollector(doc);
                curFltSym.OfClass(typeof(FamilySymbol));
                IList<Element> allFamSymFromRule = new List<Element>();
                //Use the first rule which returns valid element

                bool isFirstRule = true;
                // Same narrowing as in placePipe, but with no dialog when a rule matches nothing.
                // A miss on the first rule leaves the list empty, which leads to the warning
                // below. A miss on a later rule keeps the previous rule's survivors, captured just
                // before WherePasses.
                foreach (FilterRule rule in ruleList)
                {
                    ElementParameterFilter pnIdRuleFilter = new ElementParameterFilter(rule);
                    if (!isFirstRule)
                        allFamSymFromRule = curFltSym.ToElements();

                    curFltSym.WherePasses(pnIdRuleFilter);

                    if (curFltSym != null && curFltSym.ToElementIds().Count > 1)
                        allFamSymFromRule = curFltSym.ToElements();
                    else if (curFltSym != null && curFltSym.ToElementIds().Count == 1)
                    {
                        allFamSymFromRule = curFltSym.ToElements();
                        break;
                    }
                    else
                    {
                        break;
                    }
                    isFirstRule = false;
                }

                // Instrument rows drop the mapping result and take pipe fitting symbols whose part
                // type is Tee. The rules above still decide whether placement is tried at all,
                // since an empty rule list returned earlier.
                if (rtype == PartRowType.Instrument)
                {
                    FilteredElementCollector curFltTS = new FilteredElementCollector(doc);
                    curFltTS.OfClass(typeof(FamilySymbol)).OfCategoryId(new ElementId(BuiltInCategory.OST_PipeFitting));
                    
                    Autodesk.Revit.DB.PartType partType = Autodesk.Revit.DB.PartType.Tee;
                    ElementParameterFilter bodyTypeFilter =
                        new ElementParameterFilter(ParameterFilterRuleFactory.CreateEqualsRule(new ElementId(BuiltInParameter.FAMILY_CONTENT_PART_TYPE), (int)partType));
                    
                    curFltTS.WherePasses(bodyTypeFilter);
                    allFamSymFromRule = curFltTS.ToElements();
                }

                bool hasSetSymbol = false;

                // The first symbol found is used. A type the view can place goes through
                // PostRequestForElementTypePlacement, any other through
                // PromptForFamilyInstancePlacement; in both cases the symbol counts as set.
                if (allFamSymFromRule != null && allFamSymFromRule.Count > 0)
                {
                    FamilySymbol testSym = allFamSymFromRule[0] as FamilySymbol;
                    if (testSym != null)
                    {
                        if (uidoc.CanPlaceElementType(testSym))
                        {
                            uidoc.PostRequestForElementTypePlacement(testSym);
                        }
                        else
                        {
                            uidoc.PromptForFamilyInstancePlacement(testSym);
                        }
                        hasSetSymbol = true;
                    }
                }

                // Reached only when no symbol was found. It shows the same dialog and command
                // choice as the case with no rules.
                if (!hasSetSymbol)
                {
                    string mainInstruction = ResourceMain.InstanceMappingWarningTitle;
                    string mainContent = ResourceMain.InstanceMappingInstruction;
                    string mainFootnote = ResourceMain.InstanceMappingMain1;
                    string additionalInstruction1 = ResourceMain.InstanceMappingSupporting1;
                    string mainFootnote2 = ResourceMain.InstanceMappingMain2;
                    string additionalInstruction2 = ResourceMain.InstanceMappingSupporting2;


                    TaskDialogResult tdRes = PnIdMappingHelper.invokeCustomizedWarningTaskDialog(mainInstruction, mainContent, mainFootnote,
                        additionalInstruction1, mainFootnote2, additionalInstruction2);

                    if (tdRes == TaskDialogResult.CommandLink1)
                    {
                        PnIDInteropSettings.invokePnIdSettingsDialog(app.ActiveUIDocument.Document);
                    }
                    else
                    {
                        PostableCommand plCommand = PostableCommand.PipeAccessory;

                        tryGetPlacingCommand(rtype, out plCommand);
                        if (!BrowserUtility.IsJournalReplaying())
                            app.ActiveUIDocument.Application.PostCommand(RevitCommandId.LookupPostableCommandId(plCommand));
                    }
                }
            }
            catch (Exception ex)
            {
                PnIdMappingHelper.invokeWarningTaskDialog(ResourceMain.Error, ex.Message, string.Empty, TaskDialogCommonButtons.Close);
            }
        }

        /// <summary>
        /// Walks the P&amp;ID class tables from the given class up through each BaseTable and
        /// returns their ids, nearest first. Example: class A based on B, based on C, gives A, B,
        /// C. The loop ends when GetTable returns null. The result is empty when there is no
        /// modeler context or the class has no table.
        /// </summary>
        public static List<string> getAllClassNamesToBase(string pnidClassName)
        {
            List<string> returnVal = new List<string>();
            if (PnIdModelerContext.getPnIdModelerContext() == null)
                return returnVal;

            Table curTable = PnIdModelerContext.getPnIdModelerContext().GetTable(pnidClassName);
            while (curTable != null)
            {
                returnVal.Add(curTable.Id);
                curTable = PnIdModelerContext.getPnIdModelerContext().GetTable(curTable.BaseTable);
            }

            return returnVal;
        }

        /// <summary>
        /// For each class from the given one up to its base, searches the stored pipe, then pipe
        /// accessory, then mechanical mappings for entries whose PnIDTableId equals that class. It
        /// stops at the first table that yields any. Example: no entry names class X, but a
        /// mechanical entry names its base Y; the result holds that entry with eMechanical. It
        /// returns null for a null or family document and an empty list when nothing matches.
        /// </summary>
        public static List<ObjectMapping> getObjectMappingByPnIdClassName(Document doc, string pnIdClassName, out TabbedObjectMappingViewModel.MappingType eMappingType)
        {
            List<ObjectMapping> listObj = new List<ObjectMapping>();

            eMappingType = TabbedObjectMappingViewModel.MappingType.eInvalid;

            if (doc == null)
                return null;
            if (doc.IsFamilyDocument)
                return null;

            IDictionary<ElementId, string> storedPipeData = PnIDDataStorageUtils.GetObjectMappingData(doc,
                TabbedObjectMappingViewModel.MappingType.ePipe);
            IDictionary<ElementId, string> storedAccessoryData = PnIDDataStorageUtils.GetObjectMappingData(doc,
                TabbedObjectMappingViewModel.MappingType.ePipeAccessory);
            IDictionary<ElementId, string> storedMechanicalData = PnIDDataStorageUtils.GetObjectMappingData(doc,
                TabbedObjectMappingViewModel.MappingType.eMechanical);
            //Get all PnIdClasses
            List<string> allNeededPnIdClasses = getAllClassNamesToBase(pnIdClassName);
            foreach(string curPnIdClass in allNeededPnIdClasses)
            {
                var apPip = from kv in storedPipeData where kv.Value != null && kv.Value != "" select kv; //collection that has datastorage that is not null & empty
                if (apPip != null)
                {
                    foreach (var kv in apPip )
                    {
                        // eMappingType is set for each non-empty stored value scanned, match or
                        // not. With a non-empty result it names the matching table, because the
                        // search stops right after it. With an empty result it names the last
                        // table that had any value, or stays eInvalid.
                        eMappingType = TabbedObjectMappingViewModel.MappingType.ePipe;
                        // Each stored value is a JSON list of ObjectMappingPnIdInfo. Text that
                        // does not deserialize to that shape makes JsonConvert throw out of this
                        // method.
                        var lst = JsonConvert.DeserializeObject<List<ObjectMappingPnIdInfo>>(kv.Value);
                        foreach (var item in lst)
                        {
                            if (item != null && item.PnIDTableId != null && item.PnIDTableId != "" && item.PnIDTableId == curPnIdClass)
                            {
                                ObjectMapping map = new ObjectMapping(kv.Key, item, eMappingType, false);
                                listObj.Add(map);
                            }
                        }
                    }
                }

                if (listObj.Count > 0)
                    break;

                var apAcc = from kv in storedAccessoryData where (kv.Value != null && kv.Value != "") select kv; //collection that has datastorage that is not null & empty
                if (apAcc != null)
                {
                    foreach (var kv in apAcc)
                    {
                        eMappingType = TabbedObjectMappingViewModel.MappingType.ePipeAccessory;
                        var lst = JsonConvert.DeserializeObject<List<ObjectMappingPnIdInfo>>(kv.Value);
                        foreach (var item in lst)
                        {
                            if (item != null && item.PnIDTableId != null && item.PnIDTableId != "" && item.PnIDTableId == curPnIdClass)
                            {
                                ObjectMapping map = new ObjectMapping(kv.Key, item, eMappingType, false);
                                listObj.Add(map);
                            }
                        }
                    }
                }

                if (listObj.Count > 0)
                    break;

                var apMec = from kv in storedMechanicalData where (kv.Value != null && kv.Value != "") select kv; //collection that has datastorage that is not null & empty
                if (apMec != null)
                {
                    foreach (var kv in apMec)
                    {
                        eMappingType = TabbedObjectMappingViewModel.MappingType.eMechanical;
                        var lst = JsonConvert.DeserializeObject<List<ObjectMappingPnIdInfo>>(kv.Value);
                        foreach (var item in lst)
                        {
                            if (item != null && item.PnIDTableId != null && item.PnIDTableId != "" && item.PnIDTableId == curPnIdClass)
                            {
                                ObjectMapping map = new ObjectMapping(kv.Key, item, eMappingType, false);
                                listObj.Add(map);
                            }
                        }
                    }
                }

                //If any data was found, then don't query lower classes.
                if (listObj.Count > 0)
                    break;
            }

            return listObj;
        }

        /// <summary>
        /// Builds the filter rules placePipe and placeComponent apply, from the first object
        /// mapping found for the part's PnPClassName or its nearest base class. A null return, or
        /// an empty one, makes the callers show the missing-mapping warning.
        /// </summary>
        List<FilterRule> MakeFilterListFromObjectMapping(Document doc)
        {
            string pnIdClassName = "";
            if (((IDictionary<string, object>)(PartViewModel.PartRow).Properties).ContainsKey("PnPClassName") && ((IDictionary<string, object>)(PartViewModel.PartRow).Properties)["PnPClassName"] != null)
                pnIdClassName = ((IDictionary<string, object>)(PartViewModel.PartRow).Properties)["PnPClassName"] as String;
            // Only a PnPClassName that is present but not a string makes pnIdClassName null here.
            if (pnIdClassName == null)
                return null;

            RevitModelingHost.ViewModels.TabbedObjectMappingViewModel.MappingType mapT = RevitModelingHost.ViewModels.TabbedObjectMappingViewModel.MappingType.eInvalid;
            List<ObjectMapping> mapList = getObjectMappingByPnIdClassName(doc, pnIdClassName, out mapT);

            // Only the first match's family name is used; a family document gives no list.
            if (mapList == null || mapList.Count < 1)
                return null;

            string mapName = mapList[0].RevitFamilyName;
            List<FilterRule> filterList = new List<FilterRule>();

            //Family Name, e.g. "Pipe Segments"
            ElementId paramFamilyNameId = new ElementId(BuiltInParameter.ALL_MODEL_FAMILY_NAME);
            // The mapping table that matched, not the part's row type, decides which name
            // parameter the rule compares.
            if (mapT == TabbedObjectMappingViewModel.MappingType.ePipe)
            {
                //The ruletype for pipes is Pipe Type Name because a valid revit
                //element will have a system type.
                paramFamilyNameId = new ElementId(BuiltInParameter.ALL_MODEL_TYPE_NAME);
            }

            ParameterValueProvider pvpFam = new ParameterValueProvider(paramFamilyNameId);
            FilterStringRuleEvaluator evalFam = new FilterStringEquals();
            // An exact, case-insensitive comparison, since the last argument is the caseSensitive
            // flag.
            FilterRule ruleFam = new FilterStringRule(pvpFam, evalFam, mapName, false);
            filterList.Add(ruleFam);

            //Handling special case for Devices
            //The following code checks for any additional rules specified for mapping
            if (mapT == TabbedObjectMappingViewModel.MappingType.ePipeAccessory)
            {
                // Accessory mappings add a second rule: the type name must begin with the part's
                // Size text, case-insensitive. Example: Size 50 keeps types whose names start with
                // 50. The rule is added only when Size is a string or missing.
                string deviceSize = "";
                if (((IDictionary<string, object>)PartViewModel.PartRow.Properties).ContainsKey("Size") && ((IDictionary<string, object>)PartViewModel.PartRow.Properties)["Size"] != null)
                    deviceSize = ((IDictionary<string, object>)PartViewModel.PartRow.Properties)["Size"] as String;

                if (deviceSize != null)
                {
                    ParameterValueProvider pvpSize = new ParameterValueProvider(new ElementId(BuiltInParameter.ALL_MODEL_TYPE_NAME));

                    FilterStringRuleEvaluator evalSize = new FilterStringBeginsWith();
                    FilterRule ruleSize = new FilterStringRule(pvpSize, evalSize, deviceSize, false);

                    filterList.Add(ruleSize);
                }
            }
            // The family or type name rule is always first, so the callers' loops apply it before
            // the size rule.
            return filterList;
        }
    }
    #endregion
}
