/*
 * Backs the settings dialog with three page view models, for piping systems, object mapping and
 * property mapping, kept in that order in Pages. The constructor refreshes the pages' lists and
 * loads the document's stored settings into them. saveSettingsData writes all three back through
 * PnIDDataStorageUtils, either in its own transaction or in one the caller holds.
 * transferSettingsData copies the source document's settings into another dialog's pages, and the
 * static getters build display collections straight from storage. Object mapping saves and
 * transfers also send a usage record through PnIDWaypoint.
 */
using Autodesk.Revit.DB;
using MC3DotNetWrapper;
using Newtonsoft.Json;
using static PnIDModeler.ClientApp;
using PnIDModeler.Models;
using RevitModelingHost.Resources;
using RevitModelingHost.RevitHelpers;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Diagnostics.Contracts;
using System.Windows.Input;
using static RevitModelingHost.ViewModels.TabbedObjectMappingViewModel;

namespace RevitModelingHost.ViewModels
{
    public class SettingsDialogViewModel : SettingsViewModel
    {
        /// <summary>
        /// UpdateContentScreen maps ePipingSystems, eObjectMapping and ePropertyMapping to pages 0,
        /// 1 and 2; eInvalid, or any other value, leaves the current page unchanged.
        /// </summary>
        public enum SettingsMappingType
        {
            eInvalid = -1,
            ePipingSystems,
            eObjectMapping,
            ePropertyMapping,
        };

        /// <summary>
        /// The document given to the constructor. Its settings are read at construction and it
        /// serves as the transfer source; when it is null, transferSettingsData does nothing.
        /// </summary>
        Document                        m_doc;

        PipingSystemsViewModel          _PipingSystemsVM;
        ObjectMappingViewModel          _ObjectMappingVM;
        PropertyMappingViewModel        _PropertyMappingVM;

        /// <summary>
        /// Filled once in the constructor; its order must match the indexes that
        /// UpdateContentScreen uses.
        /// </summary>
        readonly ObservableCollection<SettingsViewModel> _Pages;
        SettingsViewModel               _CurrentPage;
        bool?                           _DialogResult;
        ICommand                        _TabSelectionChangedCommand;

        #region Properties

        public ObjectMappingViewModel ObjectMappingVM
        {
            get
            {
                return _ObjectMappingVM;
            }
            set
            {
                _ObjectMappingVM = value;
            }
        }
        public PropertyMappingViewModel PropertyMappingVM
        {
            get
            {
                return _PropertyMappingVM;
            }
            set
            {
                _PropertyMappingVM = value;
            }
        }

        public PipingSystemsViewModel PipingSystemsVM
        {
            get { return _PipingSystemsVM; }
        }

        public ObservableCollection<SettingsViewModel> Pages
        {
            get { return _Pages; }
        }

        /// <summary>
        /// Setting the page raises a change notification so a bound view can switch to it.
        /// </summary>
        public SettingsViewModel CurrentPage
        {
            get { return _CurrentPage; }
            set
            {
                _CurrentPage = value;
                RaisePropertyChanged("CurrentPage");
            }
        }

        public bool? DialogResult
        {
            get { return _DialogResult; }
            set
            {
                _DialogResult = value;
                RaisePropertyChanged("DialogResult");
            }
        }

        public ICommand TabSelectionChangedCommand
        {
            get { return _TabSelectionChangedCommand; }
            set { _TabSelectionChangedCommand = value; }
        }
        #endregion //Properties

        #region Public Members

        #region Read and Write Settings
        /// <summary>
        /// Null and family documents are skipped. readSystemData and readPropertyMappingData log
        /// and swallow their own exceptions, but an exception from readObjectMappingData escapes
        /// and leaves property mappings unread.
        /// </summary>
        public void readSettingsData(Document doc)
        {
            if(doc == null)
            {
                return;
            }
            if(doc.IsFamilyDocument)
            {
                return;
            }
            readSystemData(doc);
            readObjectMappingData(doc);
            readPropertyMappingData(doc);
       
        }
        /// <summary>
        /// Writes all three mapping kinds to the project. Pass false for bStartTransaction when the
        /// caller already holds an open transaction, as both transfer paths do. An exception is
        /// written to debug output and passed on to the caller; a transaction started here is then
        /// rolled back.
        /// </summary>
        public void saveSettingsData(Document doc, bool bStartTransaction =true)
        {
            if (doc == null)
            {
        
                return;
            }
            if (doc.IsFamilyDocument)
            {
                return;
            }
            // The transaction stays null when the caller owns one, so the finally block then
            // disposes nothing.
            Transaction transaction = null;
            if (bStartTransaction == true)
            {
                transaction = new Transaction(doc, ResourceMain.SaveSettings);
            }

            try
            {
                if (bStartTransaction == true)
                {
                    transaction.Start();
                }

                // Systems, object mappings and property mappings are written in that order; an
                // exception in one stops the writes after it.
                saveSystemData(doc);
                saveObjectMappingData(doc);
                savePropertyMappingData(doc);

                if (bStartTransaction == true)
                {
                    transaction.Commit();
                }
            }
            catch (Exception eX)
            {
                Debug.WriteLine("Exception when Save settings: " + eX.ToString());
                throw;
            }
            finally
            {
                if (transaction != null)
                {
                    transaction.Dispose();
                }
            }
        }

        public void transferSettingsData(Document toDoc, ref SettingsDialogViewModel toSettingsVM)
        {
            if (m_doc == null || toDoc == null)
            {
                return;
            }
            _ObjectMappingVM.TransferObjectMappingData(m_doc, toDoc, ref toSettingsVM);
            _PipingSystemsVM.Transfer(m_doc, toDoc, ref toSettingsVM);            
            _PropertyMappingVM.Transfer(m_doc, toDoc, ref toSettingsVM);
            // The usage record has a fixed text value and is sent after all three copies.
            mgMLState state = new mgMLState(PnIDWaypoint.state_Generic);
            mgMLAttribute attr = new mgMLAttribute(PnIDWaypoint.att_transferProjectStandard, "Transfer PnID settings");
            state.AddAttribute(attr);
            PnIDWaypoint.collectADPData(state);
        }

        /// <summary>
        /// A failure while reading or applying system mappings is only logged, so construction and
        /// readSettingsData carry on.
        /// </summary>
        public void readSystemData(Document doc)
        {
            if (doc == null)
            {
                return;
            }
            try
            {
                IDictionary<ElementId, string> mapping = PnIDDataStorageUtils.GetSystemMappingData(doc);
                _PipingSystemsVM.InitializeFromSystemMappingData(mapping);
            }
            catch (Exception eX)
            {
                Debug.WriteLine("PnIDModeler Exception occurred during read settings: " + eX.ToString());
            }
        }
        public void saveSystemData(Document doc)
        {
            if (doc == null)
            {
                return;
            }
            // Stores whatever the piping systems page currently holds.
            PnIDDataStorageUtils.SetSystemMappingData(doc, _PipingSystemsVM.getSystemMappingData());
        }

        /// <summary>
        /// Loads the pipe, pipe accessory and mechanical mappings into the object mapping page, one
        /// category at a time; this method has no exception handling of its own.
        /// </summary>
        public void readObjectMappingData(Document doc)
        {
            if (doc == null)
            {
                return;
            }
            IDictionary<ElementId, string> pipeMapping = PnIDDataStorageUtils.GetObjectMappingData(doc, MappingType.ePipe);
            _ObjectMappingVM.InitializeFromObjectMappingData(MappingType.ePipe, pipeMapping);

            IDictionary<ElementId, string> pipeAccessoryMapping = PnIDDataStorageUtils.GetObjectMappingData(doc, MappingType.ePipeAccessory);
            _ObjectMappingVM.InitializeFromObjectMappingData(MappingType.ePipeAccessory, pipeAccessoryMapping);

            IDictionary<ElementId, string> mechanicalMapping = PnIDDataStorageUtils.GetObjectMappingData(doc, MappingType.eMechanical);
            _ObjectMappingVM.InitializeFromObjectMappingData(MappingType.eMechanical, mechanicalMapping);
        }

        /// <summary>
        /// Builds a fresh list straight from storage without touching any page, keeping only pairs
        /// with a valid element id and a non-empty name. Example: pairs 5 to "A", invalid to "B"
        /// and 7 to an empty string give one entry, for id 5.
        /// </summary>
        public static ObservableCollection<SystemMapping>  getSystemMappingData(Document doc)
        {
            IDictionary<ElementId, string> mapping = PnIDDataStorageUtils.GetSystemMappingData(doc);
            ObservableCollection<SystemMapping> returnMapping = new ObservableCollection<SystemMapping>();
            foreach (KeyValuePair<ElementId, string> pair in mapping)
            {
                if (pair.Key != ElementId.InvalidElementId && !string.IsNullOrEmpty(pair.Value))
                {
                    SystemMapping sysMapping = new SystemMapping(pair.Value, pair.Key, false);
                    returnMapping.Add(sysMapping);
                }
            }
            return returnMapping;
        }
        /// <summary>
        /// Each stored value is a JSON array of ObjectMappingPnIdInfo, so one family id can produce
        /// several rows, one for each non-null entry: an array of two entries and a null gives two
        /// rows for that id. Malformed JSON makes JsonConvert throw to the caller.
        /// </summary>
        public static ObservableCollection<ObjectMapping> getObjectMappingData(Document doc, MappingType eMappingType)
        {
            IDictionary<ElementId, string> mapping = PnIDDataStorageUtils.GetObjectMappingData(doc, eMappingType);
            ObservableCollection<ObjectMapping> returnMapping = new ObservableCollection<ObjectMapping>();
            foreach (KeyValuePair<ElementId, string> pair in mapping)
            {
                if (pair.Key != ElementId.InvalidElementId && !string.IsNullOrEmpty(pair.Value))
                {
                    List<ObjectMappingPnIdInfo> objMappingList = JsonConvert.DeserializeObject<List<ObjectMappingPnIdInfo>>(pair.Value);
                    foreach (ObjectMappingPnIdInfo objMapping in objMappingList)
                    {
                        if (objMapping != null)
                        {
                            ObjectMapping mapObj = new ObjectMapping(pair.Key, objMapping, eMappingType, false);
                            returnMapping.Add(mapObj);
                        }
                    }
                }
            }
            return returnMapping;
        }
        /// <summary>
        /// Keys are mapping kinds stored as integers and are cast back to MappingType; an absent or
        /// empty dictionary gives an empty collection.
        /// </summary>
        public static ObservableCollection<PropertyMapping> getPropertyMappingData(Document doc)
        {
            IDictionary<int, string> mapping = PnIDDataStorageUtils.GetPropertyMappingData(doc);
            ObservableCollection<PropertyMapping> returnMapping = new ObservableCollection<PropertyMapping>();
            if (mapping == null || mapping.Count < 1)
            {
                return returnMapping;
            }
            foreach (KeyValuePair<int, string> pair in mapping)
            {
                if (!string.IsNullOrEmpty(pair.Value))
                {
                    // Each stored row becomes one PropertyMapping with the key's mapping type, the
                    // P&ID property name and the shared parameter GUID.
                    List<PropertyMappingForJson> storedRows = JsonConvert.DeserializeObject<List<PropertyMappingForJson>>(pair.Value);
                    foreach (PropertyMappingForJson propMapping in storedRows)
                    {
                        PropertyMapping mapObj = new PropertyMapping((MappingType)pair.Key, propMapping.PnIDPropertyName, propMapping.SharedParamGUID);
                        returnMapping.Add(mapObj);
                    }
                }
            }
            return returnMapping;
        }
        /// <summary>
        /// Writes the three object mapping categories to storage, then sends a usage record that
        /// lists the pages' complete rows.
        /// </summary>
        public void saveObjectMappingData(Document doc)
        {
            if (doc == null)
            {
                return;
            }
            PnIDDataStorageUtils.SetObjectMappingData(doc, MappingType.ePipe, _ObjectMappingVM.getObjectMappingData(MappingType.ePipe));
            PnIDDataStorageUtils.SetObjectMappingData(doc, MappingType.ePipeAccessory, _ObjectMappingVM.getObjectMappingData(MappingType.ePipeAccessory));
            PnIDDataStorageUtils.SetObjectMappingData(doc, MappingType.eMechanical, _ObjectMappingVM.getObjectMappingData(MappingType.eMechanical));
            
            // Each entry is the family name and the P&ID display name joined by a comma, for
            // example "Gate Valve,Valve". Only rows with a valid family id and a non-empty class
            // name are listed, taken from the pipe, pipe accessory and equipment pages in that
            // order. The whole list is sent as one JSON array string.
            List<string> mappingLst = new List<string>();

            foreach (ObjectMapping mapping in _ObjectMappingVM.PipeOMVM.CurrentObjectMapping)
            {
                if (mapping.RevitFamilyID != ElementId.InvalidElementId && !string.IsNullOrEmpty(mapping.PnIDClassName))
                {
                    mappingLst.Add(mapping.RevitFamilyName + "," + mapping.PnIDDisplayName);
                }
            }
            foreach (ObjectMapping mapping in _ObjectMappingVM.PipeAccessoryOMVM.CurrentObjectMapping)
            {
                if (mapping.RevitFamilyID != ElementId.InvalidElementId && !string.IsNullOrEmpty(mapping.PnIDClassName))
                {
                    mappingLst.Add(mapping.RevitFamilyName + "," + mapping.PnIDDisplayName);
                }
            }
            foreach (ObjectMapping mapping in _ObjectMappingVM.EquipmentOMVM.CurrentObjectMapping)
            {
                if (mapping.RevitFamilyID != ElementId.InvalidElementId && !string.IsNullOrEmpty(mapping.PnIDClassName))
                {
                    mappingLst.Add(mapping.RevitFamilyName + "," + mapping.PnIDDisplayName);
                }
            }
            mgMLState state = new mgMLState(PnIDWaypoint.state_Generic);
            mgMLAttribute attr = new mgMLAttribute(PnIDWaypoint.att_objectMappingSetting, JsonConvert.SerializeObject(mappingLst));
            state.AddAttribute(attr);
            PnIDWaypoint.collectADPData(state);
        }
        public void readPropertyMappingData(Document doc)
        {
            if (doc == null)
            {
                return;
            }
            try
            {
                // An absent or empty stored dictionary leaves the property mapping page untouched.
                // Otherwise each pair is handed to the page as its integer key and raw stored
                // string, and errors are logged but not rethrown.
                IDictionary<int, string> returnMapping = PnIDDataStorageUtils.GetPropertyMappingData(doc);
                if (returnMapping == null || returnMapping.Count < 1)
                {
                    return;
                }
                foreach (KeyValuePair<int, string> pair in returnMapping)
                {
                    _PropertyMappingVM.InitializeFromPropertyMappingData(pair.Key,pair.Value);
                }
            }
            catch (Exception eX)
            {
                Debug.WriteLine("PnIDModeler Exception occurred during read PropertyMappingData: " + eX.ToString());
            }
        }
        public void savePropertyMappingData(Document doc)
        {
            if(doc == null)
            {
                return;
            }
            // Stores whatever the property mapping page currently holds.
            PnIDDataStorageUtils.SetPropertyMappingData(doc, _PropertyMappingVM.getPropertyMappingData());
        }

        #endregion //Read and Write

        #endregion //Public Members

        #region UI Interactions

        /// <summary>
        /// Returns false only when showing the first page throws an AggregateException, which is
        /// reported with the server-connection error texts; other exceptions propagate.
        /// </summary>
        public bool initialize()
        {
            try
            {
                UpdateContentScreen(SettingsDialogViewModel.SettingsMappingType.ePipingSystems);

            }
            catch (AggregateException)
            {
                HostApp.ReportError(ResourceMain.ErrorHappendOnConnectingServer_Instruction, ResourceMain.ErrorHappendOnConnectingServer_Content);
                return false;
            }
            return true;
        }

        public void UpdateContentScreen(SettingsMappingType eSettingsMappingType)
        {
            switch (eSettingsMappingType)
            {
                case SettingsMappingType.ePipingSystems:
                    {
                        CurrentPage = _Pages[0];
                    }
                    break;
                case SettingsMappingType.eObjectMapping:
                    {
                        CurrentPage = _Pages[1];
                    }
                    break;

                case SettingsMappingType.ePropertyMapping:
                    {
                        CurrentPage = _Pages[2];
                    }
                    break;
    
                default:
                    // do nothing if invalid mapping type
                    return;
            }
        }

        #endregion //UI Interactions

        #region Dependency Properties

        public Action CloseAction { get; set; }

        #endregion

        #region Constructor

        /// <summary>
        /// Pages are added in enum order, and the first one is shown before any data is read. The
        /// static list refreshes receive m_doc as given, while stored settings are loaded only for
        /// a non-null document, and readSettingsData also skips family documents.
        /// </summary>
        public SettingsDialogViewModel(Document doc)
        {
            m_doc = doc;
            _Pages = new ObservableCollection<SettingsViewModel>();
            
            _PipingSystemsVM = new PipingSystemsViewModel();
            _Pages.Add(_PipingSystemsVM);

            _ObjectMappingVM = new ObjectMappingViewModel();
            _Pages.Add(_ObjectMappingVM);

            _PropertyMappingVM = new PropertyMappingViewModel();
            _Pages.Add(_PropertyMappingVM);
            CurrentPage = _Pages[0];
            PipingSystemsViewModel.UpdateSystemMappingList(m_doc);
            ObjectMappingViewModel.UpdateObjectMappingList(m_doc, MappingType.ePipe);
            ObjectMappingViewModel.UpdateObjectMappingList(m_doc, MappingType.ePipeAccessory);
            ObjectMappingViewModel.UpdateObjectMappingList(m_doc, MappingType.eMechanical);
            if (m_doc != null)
            {
                readSettingsData(m_doc);
            }
        }

        #endregion
    }
}
