/*
 * Keeps pipes' Revit parameters in step with the P&ID part being placed. PropertyMappingPair ties
 * a Revit built-in parameter to a P&ID property name, and PipePropertyUpdater keeps a static list
 * of two such pairs. When a Pipe is added or changed, Execute records the added ids in the
 * instance mapping data, removes mis-ordered mappings for the selected line when the parts list
 * panel is showing, and saves at most once. It then copies the part's insulation values onto newly
 * added pipes. CanSystemTypeBeChanged checks a piping system type's classification against the
 * connectors of the mechanical equipment inside a system.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using PnIDModeler;
using PnIDModeler.Models;
using PnIDModeler.ViewModels;
using RevitModelingHost.ViewModels;
using RevitModelingHost.RevitHelpers;

namespace RevitModelingHost
{
    public class PropertyMappingPair
    {
        public PropertyMappingPair(BuiltInParameter revitParamId, String pnIdPropertyName)
        {
            revitBuiltInParamId = revitParamId;
            PnIDPropertyName = pnIdPropertyName;
        }

        public BuiltInParameter revitBuiltInParamId { get; set; }
        public String PnIDPropertyName { get; set; }
    }

    public class PipePropertyUpdater : IUpdater
    {
        /// <summary>
        /// The list is shared by all instances and filled by the first constructor; the Count check
        /// stops later constructions from adding the two pairs again.
        /// </summary>
        public static List<PropertyMappingPair> s_PropertyMappingPairs = new List<PropertyMappingPair>();

        UpdaterId m_updaterId;

        public static IUpdater s_updater = null;

        public PipePropertyUpdater(AddInId addinId)
        {
            // A fixed GUID separates this updater from the accessory and equipment updater, which
            // shares the same add-in id.
            m_updaterId = new UpdaterId(addinId, new Guid("7AB43114-025E-4e16-AD71-D91907D42F29"));

            if (s_PropertyMappingPairs.Count < 1)
            {
                s_PropertyMappingPairs.Add(new PropertyMappingPair(BuiltInParameter.RBS_REFERENCE_INSULATION_THICKNESS, "Insulation Thickness"));
                s_PropertyMappingPairs.Add(new PropertyMappingPair(BuiltInParameter.RBS_REFERENCE_INSULATION_TYPE, "Insulation Type"));
            }
        }

        public void Execute(UpdaterData data)
        {
            Document doc = data.GetDocument();
            DocumentInstancemappingData docMapping = new DocumentInstancemappingData(doc);
            // Both mapping steps below only set this flag, so the data is saved once, after both
            // have run.
            bool bDataModified = false;
            // Added ids are recorded only while a part is being placed.
            if (PnIdPlacingEventHandler.s_eHandler != null && PnIdPlacingEventHandler.s_eHandler.PartViewModel != null)
            {
                bool bret = docMapping.updateMappingDataFromAddIds(data.GetAddedElementIds());
                if (bret)
                    bDataModified = true;
            }

            PnIdModelerContext pnIdModelerContext = PnIdModelerContext.getPnIdModelerContext();
            
            // The mis-order cleanup needs a selected drawing and line in the modeler context, a
            // visible dockable window, and a current page that is a ViewerPanelViewModel showing
            // the parts list. Because the updater also fires on any pipe change, this cleanup runs
            // on edits too, not only on additions.
            if ( (pnIdModelerContext != null) && (pnIdModelerContext.SelectedDrawing != null) && (pnIdModelerContext.SelectedLineInfo != null) && DockableWindowUtils.IsDockableWindowVisible(GlobalInfo.s_UIApplication) )
            {
                if ( ClientApp.ModelerViewModel != null )
                {
                    ViewerPanelViewModel vpvm = ClientApp.ModelerViewModel.CurrentPage as ViewerPanelViewModel;
                    if ( vpvm != null && vpvm.CurrentPanel is PartsListViewModel )
                    {
                        PnIdMappingHelper mappingHelper = new PnIdMappingHelper(doc, docMapping);
                        // Mappings are removed for the selected line's LineId.
                        if (mappingHelper.RemoveAllMisOrderMapping(pnIdModelerContext.SelectedLineInfo.LineId))
                            bDataModified = true;
                    }
                }
            }

            if (bDataModified)
                docMapping.saveData();

            // The remaining work only copies properties, which again needs a part being placed.
            if (PnIdPlacingEventHandler.s_eHandler == null || PnIdPlacingEventHandler.s_eHandler.PartViewModel == null)
                return;

            SettingsDialogViewModel.getSystemMappingData(doc);

            // Only added elements are examined. Pipes that reach Execute through the any-change
            // trigger get no property copy.
            foreach (ElementId id in data.GetAddedElementIds())
            {
                Pipe pipe = doc.GetElement(id) as Pipe;
                if (pipe == null)
                    continue;

                foreach (PropertyMappingPair mappingPair in s_PropertyMappingPairs)
                {
                    String propertyStr = "";
                    // A missing key or a null value leaves propertyStr empty. A non-string value
                    // becomes null through the as cast. Either case skips the pair.
                    if (PnIdPlacingEventHandler.s_eHandler.PartViewModel.PartRow.Properties.ContainsKey(mappingPair.PnIDPropertyName) && PnIdPlacingEventHandler.s_eHandler.PartViewModel.PartRow.Properties[mappingPair.PnIDPropertyName] != null)
                    {
                        propertyStr = PnIdPlacingEventHandler.s_eHandler.PartViewModel.PartRow.Properties[mappingPair.PnIDPropertyName] as String;
                    }

                    if (propertyStr != null && propertyStr.Length > 0)
                    {
                        Parameter para = pipe.get_Parameter(mappingPair.revitBuiltInParamId);
                        if (!para.IsReadOnly)
                        {
                            // Length parameters parse the text with the document's units and store
                            // the result in Revit internal units, for example "25" in a millimetre
                            // document becomes about 0.082 feet. Text that fails to parse leaves
                            // the parameter unchanged.
                            if (para.Definition.ParameterType == ParameterType.Length)
                            {
                                double valueDouble;

                                if (UnitFormatUtils.TryParse(doc.GetUnits(), UnitType.UT_Length, propertyStr, out valueDouble))
                                {
                                    // Setting only on a difference avoids writing a value the pipe
                                    // already has.
                                    if (para.AsDouble() != valueDouble)
                                        para.Set(valueDouble);
                                }
                            }
                            else if (para.Definition.ParameterType == ParameterType.Text)
                            {
                                // Text parameters are compared as strings and set only when they
                                // differ.
                                if (para.AsString() != propertyStr)
                                    para.Set(propertyStr);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Walks each mechanical equipment element in the system and each of its piping connectors
        /// that has an End-type reference owned by an element of the system's piping network. It
        /// reads that connector's system classification parameter as an integer and compares it
        /// with pst's classification. The first mismatch returns false. A null system, a system
        /// with no equipment, or connectors without an integer value all give true.
        /// </summary>
        public Boolean CanSystemTypeBeChanged(PipingSystemType pst, PipingSystem system)
        {
            if (null != system)
            {
                foreach (Element element in system.Elements)
                {
                    if (element.Category.Id == new ElementId(BuiltInCategory.OST_MechanicalEquipment))
                    {
                        FamilyInstance instance = element as FamilyInstance;
                        if (null != instance)
                        {
                            foreach (Connector connector in instance.MEPModel.ConnectorManager.Connectors)
                            {
                                if (connector.Domain != Domain.DomainPiping)
                                    continue;

                                foreach (Connector linkConnector in connector.AllRefs)
                                {
                                    // Only End connectors count as physical links, so other
                                    // connector types are skipped.
                                    if (linkConnector.ConnectorType != ConnectorType.End)
                                        continue;

                                    if (system.PipingNetwork.Contains(linkConnector.Owner))
                                    {
                                        MEPConnectorInfo info = connector.GetMEPConnectorInfo();
                                        if (info != null)
                                        {
                                            MEPFamilyConnectorInfo conInfo = info as MEPFamilyConnectorInfo;
                                            if (conInfo != null)
                                            {
                                                ParameterValue paramValue = conInfo.GetConnectorParameterValue(new ElementId(BuiltInParameter.RBS_PIPE_CONNECTOR_SYSTEM_CLASSIFICATION_PARAM));
                                                if (paramValue != null)
                                                {
                                                    IntegerParameterValue ipValue = paramValue as IntegerParameterValue;
                                                    if (ipValue != null)
                                                    {
                                                        MEPSystemType mst = pst as MEPSystemType;
                                                        // The stored integer is cast to
                                                        // MEPSystemClassification before comparison, for
                                                        // example a value matching SupplyHydronic against a
                                                        // type classified as DomesticColdWater returns
                                                        // false.
                                                        if (mst.SystemClassification != (MEPSystemClassification)ipValue.Value)
                                                        {
                                                            return false;
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            return true;
        }

        public string GetAdditionalInformation()
        {
            return "Update the newly created pipe property";
        }

        public ChangePriority GetChangePriority()
        {
            return ChangePriority.MEPAccessoriesFittingsSegmentsWires;
        }

        public UpdaterId GetUpdaterId()
        {
            return m_updaterId;
        }

        public string GetUpdaterName()
        {
            return this.GetType().FullName;
        }

        public static void RegisterPipePropertyUpdater(Autodesk.Revit.UI.UIControlledApplication application)
        {
            if (application == null)
                return;

            s_updater = new PipePropertyUpdater(application.ActiveAddInId);
            UpdaterRegistry.RegisterUpdater(s_updater);

            ElementClassFilter pipeclassFilter = new ElementClassFilter(typeof(Pipe));
            // In Revit, the any-change type does not cover element addition, so addition gets its
            // own trigger on the next line.
            UpdaterRegistry.AddTrigger(s_updater.GetUpdaterId(), pipeclassFilter, Element.GetChangeTypeAny());
            UpdaterRegistry.AddTrigger(s_updater.GetUpdaterId(), pipeclassFilter, Element.GetChangeTypeElementAddition());
        }

        public static void UnRegisterPipePropertyUpdater(Autodesk.Revit.UI.UIControlledApplication application)
        {
            if (application == null || s_updater == null)
                return;

            UpdaterRegistry.UnregisterUpdater(s_updater.GetUpdaterId());
            // Clearing the field makes a repeated unregister call return early.
            s_updater = null;
        }

    }
}
