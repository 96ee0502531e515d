/*
 * Copies the Tag of the P&ID part being placed onto mechanical equipment and pipe accessory
 * instances that Revit adds during that placement, and records the new element ids in the
 * document's instance mapping data. Registration creates one static instance, registers it with
 * UpdaterRegistry and triggers it only on the addition of FamilyInstance elements. Unregistration
 * removes it by the same id and clears the static field. Execute does nothing unless
 * PnIdPlacingEventHandler.s_eHandler holds a PartViewModel, so instances added outside a placement
 * are never touched.
 */
using System;
using System.Collections.ObjectModel;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using RevitModelingHost.ViewModels;

namespace RevitModelingHost
{
    public class AccessoryAndEquipmentPropertyUpdater : IUpdater
    {
        /// <summary>
        /// Holds the registered instance between register and unregister; null means nothing is
        /// registered, which makes UnRegisterAccessoryAndEquipmentPropertyUpdater return early.
        /// </summary>
        public static IUpdater s_updater = null;
        UpdaterId m_updaterId;

        public AccessoryAndEquipmentPropertyUpdater(AddInId addinId)
        {
            // The updater id pairs the add-in id with a fixed GUID, and Revit identifies this
            // updater by it when registering, triggering and unregistering, so a different GUID
            // makes it a different updater.
            m_updaterId = new UpdaterId(addinId, new Guid("E8163832-9FBB-4B19-9A6A-389B9F061C59"));
        }

        public void Execute(UpdaterData data)
        {
            // With no part being placed, additions come from other sources and are left alone.
            if (PnIdPlacingEventHandler.s_eHandler == null || PnIdPlacingEventHandler.s_eHandler.PartViewModel == null)
                return;

            Document doc = data.GetDocument();

            ObservableCollection<PropertyMapping> propertyMappings;
            if (PnIdPlacingEventHandler.s_eHandler != null && PnIdPlacingEventHandler.s_eHandler.PartViewModel != null)
            {
                // The mapping data is read from the document and updated with the added ids, and
                // it is saved only when updateMappingDataFromAddIds reports a change, so unchanged
                // data causes no write.
                DocumentInstancemappingData docMapping = new DocumentInstancemappingData(doc);
                bool ret = docMapping.updateMappingDataFromAddIds(data.GetAddedElementIds());
                if (ret)
                    docMapping.saveData();
            }

            // The mapping rows are loaded once per Execute and then scanned again for each added
            // instance.
            propertyMappings = SettingsDialogViewModel.getPropertyMappingData(doc);

            foreach (ElementId id in data.GetAddedElementIds())
            {
                FamilyInstance fInst = doc.GetElement(id) as FamilyInstance;
                // The trigger filter already limits additions to FamilyInstance, but the cast
                // still guards against a null result.
                if (fInst == null)
                    continue;

                // Only mechanical equipment and pipe accessories are supported; a pipe accessory maps
                // as one, anything else in this branch as mechanical.
                if (fInst.Category.Id.IntegerValue == (int)BuiltInCategory.OST_MechanicalEquipment || fInst.Category.Id.IntegerValue == (int)BuiltInCategory.OST_PipeAccessory)
                {
                    TabbedObjectMappingViewModel.MappingType mapType = TabbedObjectMappingViewModel.MappingType.eMechanical;
                    if (fInst.Category.Id.IntegerValue == (int)BuiltInCategory.OST_PipeAccessory)
                        mapType = TabbedObjectMappingViewModel.MappingType.ePipeAccessory;

                    // The Tag is read from the part being placed, not from the instance. A missing
                    // key, a non-string value or an empty string leaves every parameter unchanged.
                    if (PnIdPlacingEventHandler.s_eHandler.PartViewModel.PartRow.Properties.ContainsKey("Tag"))
                    {
                        string tagValue = PnIdPlacingEventHandler.s_eHandler.PartViewModel.PartRow.Properties["Tag"] as string;
                        if(!String.IsNullOrEmpty(tagValue))
                        {
                            // Every row whose P&ID name equals the Tag resource and whose type
                            // matches this category is applied, so two such rows set two
                            // parameters to the same tag.
                            foreach (PropertyMapping pm in propertyMappings)
                            {
                                if (pm.PnIDPropertyName == Resources.ResourceMain.Tag && pm.MappingType == mapType)
                                {
                                    Parameter para = fInst.get_Parameter(pm.RevitPropertyID);
                                    if (para != null)
                                    {
                                        ParameterType type = para.Definition.ParameterType;
                                        // Only text parameters are written. A mapping that points
                                        // at a numeric or other parameter type is skipped without
                                        // notice.
                                        if (type == ParameterType.Text)
                                            para.Set(tagValue);
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        public string GetAdditionalInformation()
        {
            return "Update the newly created accessory or equipment property";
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

        public static void RegisterAccessoryAndEquipmentPropertyUpdater(Autodesk.Revit.UI.UIControlledApplication application)
        {
            if (application == null)
                return;

            // The same UpdaterId from GetUpdaterId is used both to register the updater and to
            // attach its trigger.
            s_updater = new AccessoryAndEquipmentPropertyUpdater(application.ActiveAddInId);
            UpdaterRegistry.RegisterUpdater(s_updater);

            ElementClassFilter familyInstanceFilter = new ElementClassFilter(typeof(FamilyInstance));
            // The trigger fires only when a FamilyInstance is added, so edits to existing
            // instances never run Execute.
            UpdaterRegistry.AddTrigger(s_updater.GetUpdaterId(), familyInstanceFilter, Element.GetChangeTypeElementAddition());
        }

        public static void UnRegisterAccessoryAndEquipmentPropertyUpdater(Autodesk.Revit.UI.UIControlledApplication application)
        {
            if (application == null || s_updater == null)
                return;

            UpdaterRegistry.UnregisterUpdater(s_updater.GetUpdaterId());
            // Clearing the field makes a second unregister call a no-op.
            s_updater = null;
        }
    }
}
