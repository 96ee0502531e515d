/*
 * Stores P&ID-to-Revit mapping data inside a Revit document using Extensible Storage. Each kind of
 * data has a schema, found by its GUID or built on first use, and a DataStorage element found by
 * that schema. One storage holds the object, system and property mapping settings. One holds the
 * associated project id, name and image. One holds two maps from P&ID line and part ids to further
 * DataStorage elements, and each of those holds the instance mapping and ignored rows for a single
 * line or part. Most setters report an error or throw when their storage is missing, so
 * SetupDataStoragesOnDocumentOpened and SetupDataStorages4InstanceMapping must create the storages
 * first, and every write needs an open transaction, which only SetupDataStorages4InstanceMapping
 * opens itself.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using Newtonsoft.Json;
using PnIDModeler;
using PnIDModeler.Models;
using RevitModelingHost;
using RevitModelingHost.Resources;
using RevitModelingHost.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace RevitModelingHost.RevitHelpers
{
	/// <summary>
	/// Holds no state apart from the five schema GUIDs. Every member is static and takes the
	/// Document as an argument, so the same helpers work on any open document.
	/// </summary>
	public static class PnIDDataStorageUtils
	{
		/// <summary>
		/// Identifies the schema with a single string field. That field holds a random GUID string
		/// on pipe settings and on mapped elements, and JSON sync status on the settings storage.
		/// Every lookup and ExtensibleStorageFilter in this class matches by GUID, so changing a
		/// GUID means entities already saved in documents are no longer found.
		/// </summary>
		internal static readonly Guid SimpleStringSchemaGuid;

		/// <summary>
		/// GUID of the settings schema, which holds the object, system and property maps. Lookups
		/// of the settings DataStorage element filter on it.
		/// </summary>
		internal static readonly Guid PnIDSettingsSchemaGuid;

		/// <summary>
		/// GUID of the per-line or per-part instance mapping schema. GetInstanceMappingData,
		/// GetIgnoredStatus and ClearDataStorage filter every element by it.
		/// </summary>
		internal static readonly Guid PnIdInstanceMappingSchemaGuid;

		/// <summary>
		/// GUID of the associated project info schema, which holds the id, name and image strings.
		/// </summary>
		internal static readonly Guid PnIDProjectInfoSchemaGuid;

		/// <summary>
		/// GUID of the schema whose two maps point from P&amp;ID line and part ids to the
		/// DataStorage elements that hold the instance mappings.
		/// </summary>
		internal static readonly Guid PnIDDataStorageId2PnIdSchemaGuid;

		/// <summary>
		/// The field names below must match the names passed to the schema builders, because every
		/// Get, Set and Clear resolves its field by name.
		/// </summary>
		private const string PnIdAssociatedProjectIdDataName = "PnIdAssociatedProjectId";

		private const string PnIdAssociatedProjectNameDataName = "PnIdAssociatedProjectName";

		private const string PnIdAssociatedProjectImageDataName = "PnIdAssociatedProjectImage";

		private const string PnIdDataStorageId2PnIdLineField = "PnIdDataStorageId2PnIdLineField";

		private const string PnIdDataStorageId2PnIdEquipsField = "PnIdDataStorageId2PnIdEquipsField";

		/// <summary>
		/// Map field in the instance mapping schema from each mapped element to the JSON of an
		/// InstanceMappingInfo.
		/// </summary>
		private const string PnIdRevitInstanceMappingDataName = "PnIdRevitInstanceMappingTablePair";

		private const string PnIdRevitPipeObjectMappingDataName = "PnIdRevitPipeObjectMappingPair";

		private const string PnIdRevitAccessoryObjectMappingDataName = "PnIdRevitAccessoryObjectMappingPair";

		private const string PnIdRevitEquipmentObjectMappingDataName = "PnIdRevitEquipmentObjectMappingPair";

		private const string PnIdRevitSystemDataName = "PnIdRevitSystemPathPair";

		private const string PnIdRevitPropertyMappingDataName = "PnIdRevitPropertyMappingPair";

		/// <summary>
		/// Array field in the instance mapping schema that holds JSON strings for rows marked as
		/// ignored.
		/// </summary>
		private const string PnIdRevitInstanceMappingIgnoredPart = "PnIdRevitInstanceMappingIgnoredPart";

		/// <summary>
		/// Public name of the only field in the simple-string schema. Set calls and the sync-status
		/// helpers refer to the field by this name.
		/// </summary>
		public const string PnIdRevitSimpleStringField = "PnIdRevitSimpleStringFeild";

		/// <summary>
		/// Runs before any member of the class is used, so every GUID is set before any schema is
		/// looked up or built.
		/// </summary>
		static PnIDDataStorageUtils()
		{
			PnIDDataStorageUtils.SimpleStringSchemaGuid = new Guid("64A253A9-BE10-49F0-AB53-499B2E6846D7");
			PnIDDataStorageUtils.PnIDSettingsSchemaGuid = new Guid("9B4F6180-C43A-4289-BA85-4856358505C8");
			PnIDDataStorageUtils.PnIdInstanceMappingSchemaGuid = new Guid("CF2F3719-6676-4CBE-BA39-883661A1A394");
			PnIDDataStorageUtils.PnIDProjectInfoSchemaGuid = new Guid("5A38FF26-FF2A-4D40-9916-E8C715341372");
			PnIDDataStorageUtils.PnIDDataStorageId2PnIdSchemaGuid = new Guid("0AD0EFE0-E3CF-4E23-A856-8510B9F57125");
		}

		/// <summary>
		/// Builds and registers the simple-string schema with public read and write access. The
		/// version number only reaches the documentation text, so a version of 1 gives "Version1"
		/// and the field layout does not change.
		/// </summary>
		internal static Schema BuildSimpleStringSchema(int version)
		{
			SchemaBuilder schemaBuilder = new SchemaBuilder(PnIDDataStorageUtils.SimpleStringSchemaGuid);
			schemaBuilder.SetReadAccessLevel(AccessLevel.Public);
			schemaBuilder.SetWriteAccessLevel(AccessLevel.Public);
			schemaBuilder.SetVendorId("ADSK");
			schemaBuilder.SetDocumentation("Version" + version);
			schemaBuilder.SetSchemaName("PnIdRevitSimpleString");
			schemaBuilder.AddSimpleField(PnIdRevitSimpleStringField, typeof(string));
			return schemaBuilder.Finish();
		}

		/// <summary>
		/// Builds the settings schema. It has four maps from ElementId to string and one map from
		/// int to string.
		/// </summary>
		internal static Schema BuildPnIdSettingsSchema(int version)
		{
			SchemaBuilder schemaBuilder = new SchemaBuilder(PnIDDataStorageUtils.PnIDSettingsSchemaGuid);
			schemaBuilder.SetReadAccessLevel(AccessLevel.Public);
			schemaBuilder.SetWriteAccessLevel(AccessLevel.Public);
			schemaBuilder.SetVendorId("ADSK");
			schemaBuilder.SetDocumentation("Version" + version);
			schemaBuilder.SetSchemaName("PnIdRevitMappingSettingsData");
			// Get and SetObjectMappingData choose among the pipe, accessory and equipment maps by
			// MappingType.
			schemaBuilder.AddMapField(PnIdRevitPipeObjectMappingDataName, typeof(ElementId), typeof(string));
			schemaBuilder.AddMapField(PnIdRevitAccessoryObjectMappingDataName, typeof(ElementId), typeof(string));
			schemaBuilder.AddMapField(PnIdRevitEquipmentObjectMappingDataName, typeof(ElementId), typeof(string));
			schemaBuilder.AddMapField(PnIdRevitSystemDataName, typeof(ElementId), typeof(string));
			// The property mapping is the only map keyed by int. Get and SetPropertyMappingData
			// read and write it as IDictionary<int, string>.
			schemaBuilder.AddMapField(PnIdRevitPropertyMappingDataName, typeof(int), typeof(string));
			return schemaBuilder.Finish();
		}

		/// <summary>
		/// Builds the instance mapping schema. There is one entity of it on each per-line or
		/// per-part storage, and it pairs a map of element ids to JSON with an array of JSON
		/// strings for ignored rows.
		/// </summary>
		internal static Schema BuildPnIdInstanceMappingSchema(int version)
		{
			SchemaBuilder schemaBuilder = new SchemaBuilder(PnIDDataStorageUtils.PnIdInstanceMappingSchemaGuid);
			schemaBuilder.SetReadAccessLevel(AccessLevel.Public);
			schemaBuilder.SetWriteAccessLevel(AccessLevel.Public);
			schemaBuilder.SetVendorId("ADSK");
			schemaBuilder.SetDocumentation("Version" + version);
			schemaBuilder.SetSchemaName("PnIdInstanceMapping");
			schemaBuilder.AddMapField(PnIdRevitInstanceMappingDataName, typeof(ElementId), typeof(string));
			// SetInstanceMappingData and SetIgnoredStatus each set only their own field on an
			// entity read back from the storage. Writing one of the two fields therefore leaves
			// the other as it was.
			schemaBuilder.AddArrayField(PnIdRevitInstanceMappingIgnoredPart, typeof(string));
			return schemaBuilder.Finish();
		}

		/// <summary>
		/// Builds the associated project info schema from three plain string fields.
		/// convertStringToBitmapImage decodes the image field as base64.
		/// </summary>
		internal static Schema BuildAssociatedProjectInfoSchema(int version)
		{
			SchemaBuilder schemaBuilder = new SchemaBuilder(PnIDDataStorageUtils.PnIDProjectInfoSchemaGuid);
			schemaBuilder.SetReadAccessLevel(AccessLevel.Public);
			schemaBuilder.SetWriteAccessLevel(AccessLevel.Public);
			schemaBuilder.SetVendorId("ADSK");
			schemaBuilder.SetDocumentation("Version" + version);
			schemaBuilder.SetSchemaName("PnIdRevitAssociatedProjectInfo");
			schemaBuilder.AddSimpleField(PnIdAssociatedProjectIdDataName, typeof(string));
			schemaBuilder.AddSimpleField(PnIdAssociatedProjectNameDataName, typeof(string));
			schemaBuilder.AddSimpleField(PnIdAssociatedProjectImageDataName, typeof(string));
			return schemaBuilder.Finish();
		}

		/// <summary>
		/// Builds the schema that maps line ids and line-end or part ids, each a string, to the
		/// ElementId of the DataStorage that holds that key's instance mapping.
		/// </summary>
		internal static Schema BuildDataStorageId2PnIdSchema(int version)
		{
			SchemaBuilder schemaBuilder = new SchemaBuilder(PnIDDataStorageUtils.PnIDDataStorageId2PnIdSchemaGuid);
			schemaBuilder.SetReadAccessLevel(AccessLevel.Public);
			schemaBuilder.SetWriteAccessLevel(AccessLevel.Public);
			schemaBuilder.SetVendorId("ADSK");
			schemaBuilder.SetDocumentation("Version" + version);
			schemaBuilder.SetSchemaName("PnIdRevitInstanceMapping");
			schemaBuilder.AddMapField(PnIdDataStorageId2PnIdLineField, typeof(string), typeof(ElementId));
			schemaBuilder.AddMapField(PnIdDataStorageId2PnIdEquipsField, typeof(string), typeof(ElementId));
			return schemaBuilder.Finish();
		}

		/// <summary>
		/// Returns the first DataStorage that carries an entity of the given schema. It returns
		/// null when either argument is null or no element matches. If several storages match, only
		/// the one the collector yields first is ever used.
		/// </summary>
		internal static DataStorage LookupDataStorage(Document document, Schema schema)
		{
			if (document == null || schema == null)
			{
				return null;
			}
			FilteredElementCollector filteredElementCollector = new FilteredElementCollector(document);
			filteredElementCollector.OfClass(typeof(DataStorage));
			// ExtensibleStorageFilter passes only elements that have an entity of this schema. A
			// DataStorage created without an entity is therefore invisible to this lookup.
			filteredElementCollector.WherePasses(new ExtensibleStorageFilter(schema.GUID));
			return filteredElementCollector.FirstElement() as DataStorage;
		}

		/// <summary>
		/// Creates a DataStorage and attaches an empty entity of the schema, so LookupDataStorage
		/// can find it later. Like any element creation, this needs an open transaction.
		/// </summary>
		private static DataStorage CreateDataStorage(Document document, Schema schema)
		{
			if (document == null || schema == null)
			{
				return null;
			}
			DataStorage dataStorage = DataStorage.Create(document);
			dataStorage.SetEntity(new Entity(schema));
			return dataStorage;
		}

		/// <summary>
		/// Collects storage ids and deletes them in one call. The per-line and per-part storages
		/// and the id-map storage are always removed. The settings storage is removed only when
		/// bKeepSettingData is false. The associated project info storage is not added on either
		/// path.
		/// </summary>
		internal static void ClearDataStoragesOnPnIdProjectChanged(Document doc, bool bKeepSettingData)
        {
            // A set, so an id that appears in both maps, or that also belongs to a fixed storage,
            // is passed to Delete only once.
            HashSet<ElementId> storageIdsToDelete = new HashSet<ElementId>();
            if (!bKeepSettingData)
            {
                DataStorage settingsDataStorage = PnIDDataStorageUtils.LookupDataStorage(doc, PnIDDataStorageUtils.GetPnIdSettingsSchema());
                PnIDDataStorageUtils.LookupDataStorage(doc, PnIDDataStorageUtils.GetAssociatedProjectInfoSchema());
                if (settingsDataStorage != null)
                {
                    storageIdsToDelete.Add(settingsDataStorage.Id);
                }
            }

            // Each value names a per-line storage that holds instance mapping and ignored rows.
            // That data goes with the storages.
            foreach (KeyValuePair<string, ElementId> lineDataPair in PnIDDataStorageUtils.GetDataStorageId2PnIdLineData(doc))
            {
                storageIdsToDelete.Add(lineDataPair.Value);
            }
            foreach (KeyValuePair<string, ElementId> equipmentDataPair in PnIDDataStorageUtils.GetDataStorageId2PnIdEquipmentData(doc))
            {
                storageIdsToDelete.Add(equipmentDataPair.Value);
            }
            // The storage holding the two id maps is deleted as well, so no map is left pointing
            // at deleted elements.
            DataStorage id2PnIdDataStorage = PnIDDataStorageUtils.LookupDataStorage(doc, PnIDDataStorageUtils.GetDataStorageId2PnIdSchema());
            if (id2PnIdDataStorage != null)
            {
                storageIdsToDelete.Add(id2PnIdDataStorage.Id);
            }

            // Deletes everything in a single call inside the caller's transaction. An empty set
            // leaves the document unchanged.
            doc.Delete(storageIdsToDelete);
        }

		/// <summary>
		/// Makes sure the settings, project info and id-map storages exist in a newly opened
		/// document. Only missing storages are created, so data already stored in a document is
		/// kept.
		/// </summary>
		internal static void SetupDataStoragesOnDocumentOpened(Document doc)
		{
			DataStorage settingsDataStorage = PnIDDataStorageUtils.LookupDataStorage(doc, PnIDDataStorageUtils.GetPnIdSettingsSchema());
			DataStorage projectInfoDataStorage = PnIDDataStorageUtils.LookupDataStorage(doc, PnIDDataStorageUtils.GetAssociatedProjectInfoSchema());
			DataStorage id2PnIdDataStorage = PnIDDataStorageUtils.LookupDataStorage(doc, PnIDDataStorageUtils.GetDataStorageId2PnIdSchema());
			// When all three storages already exist, nothing is written, and a routine document
			// open does not modify the document.
			if (settingsDataStorage != null && projectInfoDataStorage != null && id2PnIdDataStorage != null)
			{
				return;
			}
			// When any storage is missing, the document's PipeSettings element is stamped with the
			// simple-string schema before the storages are created.
			PipeSettings pipeSettings = PipeSettings.GetPipeSettings(doc);
			Schema simpleStringSchema = PnIDDataStorageUtils.GetSimpleStringSchema();
			Entity entity = pipeSettings.GetEntity(simpleStringSchema);
			// If pipe settings has no valid entity yet, it gets an empty one. Otherwise the stored
			// string is replaced by a new random GUID string.
			if (entity == null || !entity.IsValid())
			{
				pipeSettings.SetEntity(new Entity(simpleStringSchema));
			}
			else
			{
				entity.Set<string>(PnIdRevitSimpleStringField, Guid.NewGuid().ToString());
				pipeSettings.SetEntity(entity);
			}
			// Each missing storage is created with an empty entity of its schema. Later setters
			// fill that entity, and lookups find the storage through it.
			if (settingsDataStorage == null)
			{
				PnIDDataStorageUtils.CreateDataStorage(doc, PnIDDataStorageUtils.GetPnIdSettingsSchema());
			}
			if (projectInfoDataStorage == null)
			{
				PnIDDataStorageUtils.CreateDataStorage(doc, PnIDDataStorageUtils.GetAssociatedProjectInfoSchema());
			}
			if (id2PnIdDataStorage == null)
			{
				PnIDDataStorageUtils.CreateDataStorage(doc, PnIDDataStorageUtils.GetDataStorageId2PnIdSchema());
			}
		}

		/// <summary>
		/// Returns the schema registered in the session for this GUID. If none is registered, it
		/// builds version 1 of the schema. The four other Get…Schema methods work the same way for
		/// their own GUIDs and builders.
		/// </summary>
		internal static Schema GetPnIdSettingsSchema()
		{
			Schema schema = Schema.Lookup(PnIDDataStorageUtils.PnIDSettingsSchemaGuid);
			if (schema == null)
			{
				schema = PnIDDataStorageUtils.BuildPnIdSettingsSchema(1);
			}
			return schema;
		}

		internal static Schema GetPnIdInstanceMappingSchema()
		{
			Schema schema = Schema.Lookup(PnIDDataStorageUtils.PnIdInstanceMappingSchemaGuid);
			if (schema == null)
			{
				schema = PnIDDataStorageUtils.BuildPnIdInstanceMappingSchema(1);
			}
			return schema;
		}

		/// <summary>
		/// Same lookup-or-build pattern as the settings schema. Callers also use this schema to
		/// stamp elements and to store the sync-status JSON.
		/// </summary>
		internal static Schema GetSimpleStringSchema()
		{
			Schema schema = Schema.Lookup(PnIDDataStorageUtils.SimpleStringSchemaGuid);
			if (schema == null)
			{
				schema = PnIDDataStorageUtils.BuildSimpleStringSchema(1);
			}
			return schema;
		}

		internal static Schema GetAssociatedProjectInfoSchema()
		{
			Schema schema = Schema.Lookup(PnIDDataStorageUtils.PnIDProjectInfoSchemaGuid);
			if (schema == null)
			{
				schema = PnIDDataStorageUtils.BuildAssociatedProjectInfoSchema(1);
			}
			return schema;
		}

		/// <summary>
		/// Same lookup-or-build pattern, used by every reader and writer of the line and equipment
		/// id maps.
		/// </summary>
		internal static Schema GetDataStorageId2PnIdSchema()
		{
			Schema schema = Schema.Lookup(PnIDDataStorageUtils.PnIDDataStorageId2PnIdSchemaGuid);
			if (schema == null)
			{
				schema = PnIDDataStorageUtils.BuildDataStorageId2PnIdSchema(1);
			}
			return schema;
		}

		/// <summary>
		/// Returns the stored map from line id to DataStorage id. If the storage or its entity is
		/// missing, it returns a new empty dictionary. SetupDataStorages4InstanceMapping adds
		/// entries to the returned map and writes the whole map back.
		/// </summary>
		internal static IDictionary<string, ElementId> GetDataStorageId2PnIdLineData(Document doc)
		{
			IDictionary<string, ElementId> lineStorageIds = new Dictionary<string, ElementId>();
			Schema dataStorageId2PnIdSchema = PnIDDataStorageUtils.GetDataStorageId2PnIdSchema();
			DataStorage dataStorage = PnIDDataStorageUtils.LookupDataStorage(doc, dataStorageId2PnIdSchema);
			if (dataStorage == null)
			{
				return lineStorageIds;
			}
			Entity entity = dataStorage.GetEntity(dataStorageId2PnIdSchema);
			if (entity == null)
			{
				return lineStorageIds;
			}
			// The field is found by name on the schema, so the returned dictionary reflects the
			// map field as stored.
			return entity.Get<IDictionary<string, ElementId>>(dataStorageId2PnIdSchema.GetField(PnIdDataStorageId2PnIdLineField));
		}

		/// <summary>
		/// Replaces the whole line map field with mappingData. A null document or map writes
		/// nothing. A missing id-map storage reports PnIDProjectSettingsNotReady and also writes
		/// nothing.
		/// </summary>
		internal static void SetDataStorageId2PnIdLineData(Document doc, IDictionary<string, ElementId> mappingData)
		{
			if (doc == null || mappingData == null)
			{
				return;
			}
			Schema dataStorageId2PnIdSchema = PnIDDataStorageUtils.GetDataStorageId2PnIdSchema();
			DataStorage dataStorage = PnIDDataStorageUtils.LookupDataStorage(doc, dataStorageId2PnIdSchema);
			if (dataStorage == null)
			{
				PnIDModeler.ClientApp.HostApp.ReportError(ResourceMain.PnIDProjectSettingsNotReady, string.Empty);
				return;
			}
			Entity entity = dataStorage.GetEntity(dataStorageId2PnIdSchema);
			if (entity == null)
			{
				return;
			}
			// Set changes only the in-memory entity. SetEntity on the next line is what writes it
			// to the element, inside the caller's transaction.
			entity.Set<IDictionary<string, ElementId>>(dataStorageId2PnIdSchema.GetField(PnIdDataStorageId2PnIdLineField), mappingData);
			dataStorage.SetEntity(entity);
		}

		/// <summary>
		/// Equipment counterpart of GetDataStorageId2PnIdLineData. It reads the part-id map from
		/// the same storage and returns an empty dictionary when there is no storage or entity.
		/// </summary>
		internal static IDictionary<string, ElementId> GetDataStorageId2PnIdEquipmentData(Document doc)
		{
			IDictionary<string, ElementId> equipmentStorageIds = new Dictionary<string, ElementId>();
			Schema dataStorageId2PnIdSchema = PnIDDataStorageUtils.GetDataStorageId2PnIdSchema();
			DataStorage dataStorage = PnIDDataStorageUtils.LookupDataStorage(doc, dataStorageId2PnIdSchema);
			if (dataStorage == null)
			{
				return equipmentStorageIds;
			}
			Entity entity = dataStorage.GetEntity(dataStorageId2PnIdSchema);
			if (entity == null)
			{
				return equipmentStorageIds;
			}
			return entity.Get<IDictionary<string, ElementId>>(dataStorageId2PnIdSchema.GetField(PnIdDataStorageId2PnIdEquipsField));
		}

		/// <summary>
		/// Equipment counterpart of SetDataStorageId2PnIdLineData. It replaces the whole part-id
		/// map and reports the same error when the storage is missing.
		/// </summary>
		internal static void SetDataStorageId2PnIdEquipmentData(Document doc, IDictionary<string, ElementId> mappingData)
		{
			if (doc == null || mappingData == null)
			{
				return;
			}
			Schema dataStorageId2PnIdSchema = PnIDDataStorageUtils.GetDataStorageId2PnIdSchema();
			DataStorage dataStorage = PnIDDataStorageUtils.LookupDataStorage(doc, dataStorageId2PnIdSchema);
			if (dataStorage == null)
			{
				PnIDModeler.ClientApp.HostApp.ReportError(ResourceMain.PnIDProjectSettingsNotReady, string.Empty);
				return;
			}
			Entity entity = dataStorage.GetEntity(dataStorageId2PnIdSchema);
			if (entity == null)
			{
				return;
			}
			entity.Set<IDictionary<string, ElementId>>(dataStorageId2PnIdSchema.GetField(PnIdDataStorageId2PnIdEquipsField), mappingData);
			dataStorage.SetEntity(entity);
		}

		/// <summary>
		/// Writes the project id, and optionally the name and image, with a single SetEntity, and
		/// only when at least one stored value differs. A null or empty projectId skips the whole
		/// call.
		/// </summary>
		internal static void SetAssociatedProjectInfoData(Document doc, string projectId, string projectName = null, string projectImage = null)
		{
			if (doc == null || string.IsNullOrEmpty(projectId))
			{
				return;
			}
			Schema associatedProjectInfoSchema = PnIDDataStorageUtils.GetAssociatedProjectInfoSchema();
			DataStorage dataStorage = PnIDDataStorageUtils.LookupDataStorage(doc, associatedProjectInfoSchema);
			if (dataStorage == null)
			{
				PnIDModeler.ClientApp.HostApp.ReportError("P&ID project's settings is not set up.", string.Empty);
				return;
			}
			Entity entity = dataStorage.GetEntity(associatedProjectInfoSchema);
			if (entity == null)
			{
				return;
			}
			bool isChanged = false;
			// Each comparison reads the stored value again through its getter. For example, if the
			// stored id is "A", projectId is "A" and projectName is null, nothing changes and the
			// element is not touched.
			if (PnIDDataStorageUtils.GetAssociatedProjectIdData(doc) != projectId)
			{
				entity.Set<string>(associatedProjectInfoSchema.GetField(PnIdAssociatedProjectIdDataName), projectId);
				isChanged = true;
			}
			// A null or empty name or image leaves the stored value as it is. This method can
			// therefore set those fields but never clear them.
			if (!string.IsNullOrEmpty(projectName) && PnIDDataStorageUtils.GetAssociatedProjectNameData(doc) != projectName)
			{
				entity.Set<string>(associatedProjectInfoSchema.GetField(PnIdAssociatedProjectNameDataName), projectName);
				isChanged = true;
			}
			if (!string.IsNullOrEmpty(projectImage) && PnIDDataStorageUtils.GetAssociatedProjectImageData(doc) != projectImage)
			{
				entity.Set<string>(associatedProjectInfoSchema.GetField(PnIdAssociatedProjectImageDataName), projectImage);
				isChanged = true;
			}
			// SetEntity runs only when something changed, so an unchanged call does not modify the
			// document.
			if (isChanged)
			{
				dataStorage.SetEntity(entity);
			}
		}

		/// <summary>
		/// Returns the stored project id. It returns an empty string when the project info storage
		/// or its entity is missing.
		/// </summary>
		internal static string GetAssociatedProjectIdData(Document doc)
		{
			string projectId = string.Empty;
			Schema associatedProjectInfoSchema = PnIDDataStorageUtils.GetAssociatedProjectInfoSchema();
			DataStorage dataStorage = PnIDDataStorageUtils.LookupDataStorage(doc, associatedProjectInfoSchema);
			if (dataStorage == null)
			{
				return projectId;
			}
			Entity entity = dataStorage.GetEntity(associatedProjectInfoSchema);
			if (entity == null)
			{
				return projectId;
			}
			return entity.Get<string>(associatedProjectInfoSchema.GetField(PnIdAssociatedProjectIdDataName));
		}

		/// <summary>
		/// Writes only the project id, and only when it differs from the stored one. A missing
		/// project info storage is reported as an error instead of being created.
		/// </summary>
		internal static void SetAssociatedProjectIdData(Document doc, string projectId)
		{
			if (doc == null || string.IsNullOrEmpty(projectId))
			{
				return;
			}
			Schema associatedProjectInfoSchema = PnIDDataStorageUtils.GetAssociatedProjectInfoSchema();
			DataStorage dataStorage = PnIDDataStorageUtils.LookupDataStorage(doc, associatedProjectInfoSchema);
			if (dataStorage == null)
			{
				PnIDModeler.ClientApp.HostApp.ReportError(ResourceMain.PnIDProjectSettingsNotReady, string.Empty);
				return;
			}
			Entity entity = dataStorage.GetEntity(associatedProjectInfoSchema);
			if (entity == null)
			{
				return;
			}
			if (PnIDDataStorageUtils.GetAssociatedProjectIdData(doc) != projectId)
			{
				entity.Set<string>(associatedProjectInfoSchema.GetField(PnIdAssociatedProjectIdDataName), projectId);
				dataStorage.SetEntity(entity);
			}
		}

		/// <summary>
		/// Returns the stored project name, or an empty string when the storage or entity is
		/// missing.
		/// </summary>
		internal static string GetAssociatedProjectNameData(Document doc)
		{
			string projectName = string.Empty;
			Schema associatedProjectInfoSchema = PnIDDataStorageUtils.GetAssociatedProjectInfoSchema();
			DataStorage dataStorage = PnIDDataStorageUtils.LookupDataStorage(doc, associatedProjectInfoSchema);
			if (dataStorage == null)
			{
				return projectName;
			}
			Entity entity = dataStorage.GetEntity(associatedProjectInfoSchema);
			if (entity == null)
			{
				return projectName;
			}
			return entity.Get<string>(associatedProjectInfoSchema.GetField(PnIdAssociatedProjectNameDataName));
		}

		/// <summary>
		/// Writes only the project name, and only when it differs. Unlike the id setter, it creates
		/// the project info storage if none exists, which needs an open transaction.
		/// </summary>
		internal static void SetAssociatedProjectNameData(Document doc, string projectName)
		{
			if (doc == null || string.IsNullOrEmpty(projectName))
			{
				return;
			}
			Schema associatedProjectInfoSchema = PnIDDataStorageUtils.GetAssociatedProjectInfoSchema();
			DataStorage dataStorage = PnIDDataStorageUtils.LookupDataStorage(doc, associatedProjectInfoSchema);
			// The new storage already carries an empty entity, so the GetEntity that follows finds
			// it.
			if (dataStorage == null)
			{
				dataStorage = PnIDDataStorageUtils.CreateDataStorage(doc, associatedProjectInfoSchema);
			}
			Entity entity = dataStorage.GetEntity(associatedProjectInfoSchema);
			if (entity == null)
			{
				return;
			}
			if (!string.IsNullOrEmpty(projectName) && PnIDDataStorageUtils.GetAssociatedProjectNameData(doc) != projectName)
			{
				entity.Set<string>(associatedProjectInfoSchema.GetField(PnIdAssociatedProjectNameDataName), projectName);
				dataStorage.SetEntity(entity);
			}
		}

		/// <summary>
		/// Returns the stored image string, or an empty string when the storage or entity is
		/// missing.
		/// </summary>
		internal static string GetAssociatedProjectImageData(Document doc)
		{
			string projectImage = string.Empty;
			Schema associatedProjectInfoSchema = PnIDDataStorageUtils.GetAssociatedProjectInfoSchema();
			DataStorage dataStorage = PnIDDataStorageUtils.LookupDataStorage(doc, associatedProjectInfoSchema);
			if (dataStorage == null)
			{
				return projectImage;
			}
			Entity entity = dataStorage.GetEntity(associatedProjectInfoSchema);
			if (entity == null)
			{
				return projectImage;
			}
			return entity.Get<string>(associatedProjectInfoSchema.GetField(PnIdAssociatedProjectImageDataName));
		}

		/// <summary>
		/// Writes only the image string, and only when it differs. Like the name setter, it creates
		/// the project info storage if none exists.
		/// </summary>
		internal static void SetAssociatedProjectImageData(Document doc, string projectImage)
		{
			if (doc == null || string.IsNullOrEmpty(projectImage))
			{
				return;
			}
			Schema associatedProjectInfoSchema = PnIDDataStorageUtils.GetAssociatedProjectInfoSchema();
			DataStorage dataStorage = PnIDDataStorageUtils.LookupDataStorage(doc, associatedProjectInfoSchema);
			if (dataStorage == null)
			{
				dataStorage = PnIDDataStorageUtils.CreateDataStorage(doc, associatedProjectInfoSchema);
			}
			Entity entity = dataStorage.GetEntity(associatedProjectInfoSchema);
			if (entity == null)
			{
				return;
			}
			if (!string.IsNullOrEmpty(projectImage) && PnIDDataStorageUtils.GetAssociatedProjectImageData(doc) != projectImage)
			{
				entity.Set<string>(associatedProjectInfoSchema.GetField(PnIdAssociatedProjectImageDataName), projectImage);
				dataStorage.SetEntity(entity);
			}
		}

		/// <summary>
		/// Decodes a base64 string, such as the stored project image, into a WPF BitmapImage.
		/// Convert.FromBase64String throws FormatException for text that is not valid base64 and
		/// ArgumentNullException for null.
		/// </summary>
		internal static System.Windows.Media.Imaging.BitmapImage convertStringToBitmapImage(string imgstr)
		{
			System.Windows.Media.Imaging.BitmapImage bitmapImage = new System.Windows.Media.Imaging.BitmapImage();
			bitmapImage.BeginInit();
			// The decoded bytes are wrapped in a MemoryStream set as StreamSource between
			// BeginInit and EndInit. That is when the image reads them.
			bitmapImage.StreamSource = new System.IO.MemoryStream(Convert.FromBase64String(imgstr));
			bitmapImage.EndInit();
			return bitmapImage;
		}

		/// <summary>
		/// Returns one of the three object maps from the settings storage, selected by mapping
		/// type. A missing storage or entity, or any mapping type other than pipe, pipe accessory
		/// or mechanical, gives an empty dictionary.
		/// </summary>
		internal static IDictionary<ElementId, string> GetObjectMappingData(Document doc, TabbedObjectMappingViewModel.MappingType eMappingType)
		{
			IDictionary<ElementId, string> mappingData = new Dictionary<ElementId, string>();
			Schema pnIdSettingsSchema = PnIDDataStorageUtils.GetPnIdSettingsSchema();
			DataStorage dataStorage = PnIDDataStorageUtils.LookupDataStorage(doc, pnIdSettingsSchema);
			if (dataStorage == null)
			{
				return mappingData;
			}
			Entity entity = dataStorage.GetEntity(pnIdSettingsSchema);
			if (entity == null)
			{
				return mappingData;
			}
			if (eMappingType == TabbedObjectMappingViewModel.MappingType.ePipe)
			{
				mappingData = entity.Get<IDictionary<ElementId, string>>(pnIdSettingsSchema.GetField(PnIdRevitPipeObjectMappingDataName));
			}
			else if (eMappingType == TabbedObjectMappingViewModel.MappingType.ePipeAccessory)
			{
				mappingData = entity.Get<IDictionary<ElementId, string>>(pnIdSettingsSchema.GetField(PnIdRevitAccessoryObjectMappingDataName));
			}
			else if (eMappingType == TabbedObjectMappingViewModel.MappingType.eMechanical)
			{
				mappingData = entity.Get<IDictionary<ElementId, string>>(pnIdSettingsSchema.GetField(PnIdRevitEquipmentObjectMappingDataName));
			}
			return mappingData;
		}

		/// <summary>
		/// Replaces the object map selected by mapping type. For a mapping type outside the three
		/// handled ones, no field is set, and the entity is written back unchanged.
		/// </summary>
		internal static void SetObjectMappingData(Document doc, TabbedObjectMappingViewModel.MappingType eMappingType, IDictionary<ElementId, string> mappingData)
		{
			if (doc == null || mappingData == null)
			{
				return;
			}
			Schema pnIdSettingsSchema = PnIDDataStorageUtils.GetPnIdSettingsSchema();
			DataStorage dataStorage = PnIDDataStorageUtils.LookupDataStorage(doc, pnIdSettingsSchema);
			if (dataStorage == null)
			{
				PnIDModeler.ClientApp.HostApp.ReportError(ResourceMain.PnIDProjectSettingsNotReady, string.Empty);
				return;
			}
			Entity entity = dataStorage.GetEntity(pnIdSettingsSchema);
			if (entity == null)
			{
				return;
			}
			if (eMappingType == TabbedObjectMappingViewModel.MappingType.ePipe)
			{
				entity.Set<IDictionary<ElementId, string>>(pnIdSettingsSchema.GetField(PnIdRevitPipeObjectMappingDataName), mappingData);
			}
			else if (eMappingType == TabbedObjectMappingViewModel.MappingType.ePipeAccessory)
			{
				entity.Set<IDictionary<ElementId, string>>(pnIdSettingsSchema.GetField(PnIdRevitAccessoryObjectMappingDataName), mappingData);
			}
			else if (eMappingType == TabbedObjectMappingViewModel.MappingType.eMechanical)
			{
				entity.Set<IDictionary<ElementId, string>>(pnIdSettingsSchema.GetField(PnIdRevitEquipmentObjectMappingDataName), mappingData);
			}
			dataStorage.SetEntity(entity);
		}

		/// <summary>
		/// Returns the system map from the settings storage, or an empty dictionary when the
		/// storage or entity is missing.
		/// </summary>
		internal static IDictionary<ElementId, string> GetSystemMappingData(Document doc)
		{
			IDictionary<ElementId, string> mappingData = new Dictionary<ElementId, string>();
			Schema pnIdSettingsSchema = PnIDDataStorageUtils.GetPnIdSettingsSchema();
			DataStorage dataStorage = PnIDDataStorageUtils.LookupDataStorage(doc, pnIdSettingsSchema);
			if (dataStorage == null)
			{
				return mappingData;
			}
			Entity entity = dataStorage.GetEntity(pnIdSettingsSchema);
			if (entity == null)
			{
				return mappingData;
			}
			return entity.Get<IDictionary<ElementId, string>>(pnIdSettingsSchema.GetField(PnIdRevitSystemDataName));
		}

		/// <summary>
		/// Replaces the whole system map. A missing settings storage is reported and nothing is
		/// written.
		/// </summary>
		internal static void SetSystemMappingData(Document doc, IDictionary<ElementId, string> mappingData)
		{
			if (doc == null || mappingData == null)
			{
				return;
			}
			Schema pnIdSettingsSchema = PnIDDataStorageUtils.GetPnIdSettingsSchema();
			DataStorage dataStorage = PnIDDataStorageUtils.LookupDataStorage(doc, pnIdSettingsSchema);
			if (dataStorage == null)
			{
				PnIDModeler.ClientApp.HostApp.ReportError(ResourceMain.PnIDProjectSettingsNotReady, string.Empty);
				return;
			}
			Entity entity = dataStorage.GetEntity(pnIdSettingsSchema);
			if (entity == null)
			{
				return;
			}
			entity.Set<IDictionary<ElementId, string>>(pnIdSettingsSchema.GetField(PnIdRevitSystemDataName), mappingData);
			dataStorage.SetEntity(entity);
		}

		/// <summary>
		/// Returns the int-keyed property map from the settings storage, or an empty dictionary
		/// when the storage or entity is missing.
		/// </summary>
		internal static IDictionary<int, string> GetPropertyMappingData(Document doc)
		{
			IDictionary<int, string> mappingData = new Dictionary<int, string>();
			Schema pnIdSettingsSchema = PnIDDataStorageUtils.GetPnIdSettingsSchema();
			DataStorage dataStorage = PnIDDataStorageUtils.LookupDataStorage(doc, pnIdSettingsSchema);
			if (dataStorage == null)
			{
				return mappingData;
			}
			Entity entity = dataStorage.GetEntity(pnIdSettingsSchema);
			if (entity == null)
			{
				return mappingData;
			}
			return entity.Get<IDictionary<int, string>>(pnIdSettingsSchema.GetField(PnIdRevitPropertyMappingDataName));
		}

		/// <summary>
		/// Replaces the whole property map. A missing settings storage is reported and nothing is
		/// written.
		/// </summary>
		internal static void SetPropertyMappingData(Document doc, IDictionary<int, string> mappingData)
		{
			if (doc == null || mappingData == null)
			{
				return;
			}
			Schema pnIdSettingsSchema = PnIDDataStorageUtils.GetPnIdSettingsSchema();
			DataStorage dataStorage = PnIDDataStorageUtils.LookupDataStorage(doc, pnIdSettingsSchema);
			if (dataStorage == null)
			{
				PnIDModeler.ClientApp.HostApp.ReportError(ResourceMain.PnIDProjectSettingsNotReady, string.Empty);
				return;
			}
			Entity entity = dataStorage.GetEntity(pnIdSettingsSchema);
			if (entity == null)
			{
				return;
			}
			entity.Set<IDictionary<int, string>>(pnIdSettingsSchema.GetField(PnIdRevitPropertyMappingDataName), mappingData);
			dataStorage.SetEntity(entity);
		}

		/// <summary>
		/// Merges the instance mapping tables of every element that carries an instance mapping
		/// entity into one map from element id to JSON. It returns null only when doc is null.
		/// </summary>
		internal static IDictionary<ElementId, string> GetInstanceMappingData(Document doc)
		{
			IDictionary<ElementId, string> mappingData = new Dictionary<ElementId, string>();
			Schema pnIdInstanceMappingSchema = PnIDDataStorageUtils.GetPnIdInstanceMappingSchema();
			if (doc != null && pnIdInstanceMappingSchema != null)
			{
				FilteredElementCollector filteredElementCollector = new FilteredElementCollector(doc);
				// No OfClass filter is applied here, so any element type that carries the entity
				// is read, not only DataStorage.
				filteredElementCollector.WherePasses(new ExtensibleStorageFilter(pnIdInstanceMappingSchema.GUID));
				FilteredElementIterator elementIterator = filteredElementCollector.GetElementIterator();
				elementIterator.Reset();
				while (elementIterator.MoveNext())
				{
					Entity entity = elementIterator.Current.GetEntity(pnIdInstanceMappingSchema);
					if (entity != null)
					{
						IDictionary<ElementId, string> storedTable = entity.Get<IDictionary<ElementId, string>>(pnIdInstanceMappingSchema.GetField(PnIdRevitInstanceMappingDataName));
						if (storedTable != null)
						{
							foreach (KeyValuePair<ElementId, string> entry in storedTable)
							{
								// Indexing instead of Add means an element id that appears in two
								// tables keeps the value from the table read later and raises no
								// duplicate-key error.
								mappingData[entry.Key] = entry.Value;
							}
						}
					}
				}
				return mappingData;
			}
			return null;
		}

		/// <summary>
		/// Resolves the instance mapping storage for one PnIDKey through the id maps. It returns
		/// null when the key has no entry or the stored id is not a DataStorage.
		/// </summary>
		internal static DataStorage getInstanceMappingDataStorage(PnIDModeler.Models.PnIDKey pnid, Document doc)
		{
			IDictionary<PnIDModeler.Models.PnIDKey, ElementId> allInstanceMappingDataStorages = PnIDDataStorageUtils.getAllInstanceMappingDataStorages(doc);
			if (allInstanceMappingDataStorages.ContainsKey(pnid))
			{
				return doc.GetElement(allInstanceMappingDataStorages[pnid]) as DataStorage;
			}
			return null;
		}

		/// <summary>
		/// Builds a fresh lookup from PnIDKey to storage id on each call. For example, line "L1"
		/// stored at 101 and part "P7" stored at 102 give {LineKey(L1): 101, PartKey(P7): 102}.
		/// </summary>
		internal static IDictionary<PnIDModeler.Models.PnIDKey, ElementId> getAllInstanceMappingDataStorages(Document doc)
		{
			var pnidKeyDataStorageIdMapping = new Dictionary<PnIDKey, ElementId>();

			var dataStorageId2PnIdLineData = GetDataStorageId2PnIdLineData(doc);
			var dataStorageId2PnIdEquipmentData = GetDataStorageId2PnIdEquipmentData(doc);

			foreach (var dataStorageId2PnIdLineDataPair in dataStorageId2PnIdLineData)
			{
				// Line ids and part ids are wrapped in different key kinds, so a line and a part
				// with the same id string do not overwrite each other.
				pnidKeyDataStorageIdMapping[PnIDKey.NewLineIdKey(dataStorageId2PnIdLineDataPair.Key)] = dataStorageId2PnIdLineDataPair.Value;
			}

			foreach (var dataStorageId2PnIdEquipmentDataPair in dataStorageId2PnIdEquipmentData)
			{
				pnidKeyDataStorageIdMapping[PnIDKey.NewPartIdKey(dataStorageId2PnIdEquipmentDataPair.Key)] = dataStorageId2PnIdEquipmentDataPair.Value;
			}
			return pnidKeyDataStorageIdMapping;
		}

		/// <summary>
		/// Reports whether two row sets match once rows that are neither ignored nor mapped to any
		/// element are dropped. For example, {A with 2 ids, B with none} and {A with 2 ids} each
		/// keep only A, and compare as equal if the two A rows are Equal.
		/// </summary>
		private static bool isSameMappingRows(HashSet<PnIdRevitMappingRow> rows1, HashSet<PnIdRevitMappingRow> rows2)
		{
			List<PnIdRevitMappingRow> relevantRows1 = new List<PnIdRevitMappingRow>();
			List<PnIdRevitMappingRow> relevantRows2 = new List<PnIdRevitMappingRow>();
			foreach (PnIdRevitMappingRow row in rows1)
			{
				if (!row.IsIgnored && row.ElementIds.Count == 0)
				{
					continue;
				}
				relevantRows1.Add(row);
			}
			foreach (PnIdRevitMappingRow row in rows2)
			{
				if (!row.IsIgnored && row.ElementIds.Count == 0)
				{
					continue;
				}
				relevantRows2.Add(row);
			}
			// A different number of relevant rows is enough to decide that the sets differ,
			// without sorting.
			if (relevantRows1.Count != relevantRows2.Count)
			{
				return false;
			}
			// Sorting both lists by the text of their keys lines up matching rows regardless of
			// HashSet order. Row Equals then decides each pair.
			relevantRows1 = relevantRows1.OrderBy((tt) => tt.PnIDKey.ToString()).ToList();
			relevantRows2 = relevantRows2.OrderBy((tt) => tt.PnIDKey.ToString()).ToList();
			for (int i = 0; i < relevantRows1.Count; i++)
			{
				if (!relevantRows1[i].Equals(relevantRows2[i]))
				{
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Makes the per-key instance mapping storages match mappingData. Keys whose rows changed
		/// are rewritten. Keys that have disappeared get an empty map. Elements that are newly
		/// mapped are stamped. Each key in mappingData must already have a storage.
		/// </summary>
		internal static void SetInstanceMappingData(Document doc, IDictionary<ElementId, string> mappingData)
		{
			if (doc == null || mappingData == null)
			{
				return;
			}
			// Iterates over a copied key list, because removing from a dictionary while
			// enumerating its Keys throws InvalidOperationException. Ids of deleted elements are
			// removed from the caller's dictionary.
			foreach (ElementId elementId in new List<ElementId>(mappingData.Keys))
			{
				if (doc.GetElement(elementId) != null)
				{
					continue;
				}
				mappingData.Remove(elementId);
			}
			// Both tables are built from maps of element ids to JSON with no ignored entries, so
			// the rows compared here come only from the mappings.
			PnIdRevitMappingTable storedTable = new PnIdRevitMappingTable(PnIDDataStorageUtils.GetInstanceMappingData(doc), new List<string>());
			PnIdRevitMappingTable newTable = new PnIdRevitMappingTable(mappingData, new List<string>());
			IDictionary<PnIDModeler.Models.PnIDKey, HashSet<PnIdRevitMappingRow>> storedRowsByKey = new Dictionary<PnIDModeler.Models.PnIDKey, HashSet<PnIdRevitMappingRow>>();
			IDictionary<PnIDModeler.Models.PnIDKey, HashSet<PnIdRevitMappingRow>> newRowsByKey = new Dictionary<PnIDModeler.Models.PnIDKey, HashSet<PnIdRevitMappingRow>>();
			// Rows are grouped by line key, or by part key when the row has a part end. Grouping
			// here has to match getAllInstanceMappingDataStorages, which keys line storages by line
			// id and equipment storages by part id.
			foreach (PnIdRevitMappingRow storedRow in storedTable.GetAllRows())
			{
				PnIDModeler.Models.PnIDKey storageKey = PnIDModeler.Models.PnIDKey.NewLineIdKey(storedRow.PnIDKey.LineId);
				if (storedRow.PartEndType != PnIDModeler.ViewModels.PartInfoViewModel.PartEndType.None)
				{
					storageKey = PnIDModeler.Models.PnIDKey.NewPartIdKey(storedRow.PnIDKey.PartId);
				}
				if (!storedRowsByKey.ContainsKey(storageKey))
				{
					storedRowsByKey[storageKey] = new HashSet<PnIdRevitMappingRow>();
				}
				storedRowsByKey[storageKey].Add(storedRow);
			}
			foreach (PnIdRevitMappingRow newRow in newTable.GetAllRows())
			{
				PnIDModeler.Models.PnIDKey storageKey = PnIDModeler.Models.PnIDKey.NewLineIdKey(newRow.PnIDKey.LineId);
				if (newRow.PartEndType != PnIDModeler.ViewModels.PartInfoViewModel.PartEndType.None)
				{
					storageKey = PnIDModeler.Models.PnIDKey.NewPartIdKey(newRow.PnIDKey.PartId);
				}
				if (!newRowsByKey.ContainsKey(storageKey))
				{
					newRowsByKey[storageKey] = new HashSet<PnIdRevitMappingRow>();
				}
				newRowsByKey[storageKey].Add(newRow);
			}
			Schema revitInstanceMappingSchema = PnIDDataStorageUtils.GetPnIdInstanceMappingSchema();
			// A snapshot of the id maps, taken once and used by both loops below.
			IDictionary<PnIDModeler.Models.PnIDKey, ElementId> allInstanceMappingDataStorages = PnIDDataStorageUtils.getAllInstanceMappingDataStorages(doc);
			HashSet<ElementId> newlyMappedElementIds = new HashSet<ElementId>();
			foreach (KeyValuePair<PnIDModeler.Models.PnIDKey, HashSet<PnIdRevitMappingRow>> newRowsPair in newRowsByKey)
			{
				PnIDModeler.Models.PnIDKey key = newRowsPair.Key;
				// Every key in the new data must already have a storage, created by
				// SetupDataStorages4InstanceMapping. Otherwise MissingInstanceMappingStorage is
				// thrown, and keys processed before it stay written.
				if (!allInstanceMappingDataStorages.ContainsKey(key))
				{
					throw new MissingInstanceMappingStorage();
				}
				DataStorage dataStorage = doc.GetElement(allInstanceMappingDataStorages[key]) as DataStorage;
				if (dataStorage == null)
				{
					throw new MissingInstanceMappingStorage();
				}
				Entity entity = dataStorage.GetEntity(revitInstanceMappingSchema);
				// A storage created by SetupDataStorages4InstanceMapping has no entity yet, so a
				// new empty one is made here before the map is set.
				if (entity == null || !entity.IsValid())
				{
					entity = new Entity(revitInstanceMappingSchema);
				}
				// A key with no stored rows has its whole table written, and every element id in
				// it counts as newly mapped.
				if (!storedRowsByKey.ContainsKey(key))
				{
					IDictionary<ElementId, string> mappingTable = new Dictionary<ElementId, string>();
					foreach (PnIdRevitMappingRow row in newRowsPair.Value)
					{
						// Every element of a row gets the same JSON holding the row's key, tag and
						// part end type. An element id that appears in two rows keeps the JSON of
						// the row enumerated last.
						string mappingInfoJson = JsonConvert.SerializeObject(new InstanceMappingInfo(row.PnIDKey, row.PnIDTag, row.PartEndType));
						foreach (ElementId elementId in row.ElementIds)
						{

							mappingTable[elementId] = mappingInfoJson;
							newlyMappedElementIds.Add(elementId);
						}
					}
					entity.Set<IDictionary<ElementId, string>>(revitInstanceMappingSchema.GetField(PnIdRevitInstanceMappingDataName), mappingTable);
					dataStorage.SetEntity(entity);
				}
				else
				{
					HashSet<PnIdRevitMappingRow> storedRows = storedRowsByKey[key];
					HashSet<PnIdRevitMappingRow> newRows = newRowsPair.Value;
					// A key whose relevant rows are unchanged is skipped. Its storage is not
					// rewritten and its elements are not stamped again.
					if (!PnIDDataStorageUtils.isSameMappingRows(storedRows, newRows))
					{
						HashSet<ElementId> addedElementIds = new HashSet<ElementId>();
						IDictionary<ElementId, string> mappingTable = new Dictionary<ElementId, string>();
						foreach (PnIdRevitMappingRow newRow in newRowsPair.Value)
						{
							string mappingInfoJson = JsonConvert.SerializeObject(new InstanceMappingInfo(newRow.PnIDKey, newRow.PnIDTag, newRow.PartEndType));
							foreach (ElementId elementId in newRow.ElementIds)
							{
								mappingTable[elementId] = mappingInfoJson;
								addedElementIds.Add(elementId);
							}
						}
						entity.Set<IDictionary<ElementId, string>>(revitInstanceMappingSchema.GetField(PnIdRevitInstanceMappingDataName), mappingTable);
						dataStorage.SetEntity(entity);
						// Removing every element id the key already had leaves only the ids new to
						// this key. For example, stored ids {5, 6} and new ids {6, 7} leave {7}.
						foreach (PnIdRevitMappingRow storedRow in storedRows)
						{
							foreach (ElementId storedElementId in storedRow.ElementIds)
							{
								addedElementIds.Remove(storedElementId);
							}
						}
						newlyMappedElementIds.UnionWith(addedElementIds);
					}
				}
			}
			// A key that has stored rows but none in the new data keeps its storage element, but
			// its map field is set to empty.
			foreach (KeyValuePair<PnIDModeler.Models.PnIDKey, HashSet<PnIdRevitMappingRow>> storedRowsPair in storedRowsByKey)
			{
				if (newRowsByKey.ContainsKey(storedRowsPair.Key))
				{
					continue;
				}
				DataStorage dataStorage = doc.GetElement(allInstanceMappingDataStorages[storedRowsPair.Key]) as DataStorage;
				if (dataStorage == null)
				{
					throw new MissingInstanceMappingStorage();
				}
				Entity entity = dataStorage.GetEntity(revitInstanceMappingSchema);
				if (entity == null || !entity.IsValid())
				{
					entity = new Entity(revitInstanceMappingSchema);
				}
				entity.Set<IDictionary<ElementId, string>>(revitInstanceMappingSchema.GetField(PnIdRevitInstanceMappingDataName), new Dictionary<ElementId, string>());
				dataStorage.SetEntity(entity);
			}
			// Each newly mapped element that still exists gets an empty simple-string entity the
			// first time. If it already has one, it gets a new random GUID string.
			foreach (ElementId elementId in newlyMappedElementIds)
			{
				Element element = doc.GetElement(elementId);
				if (element == null)
				{
					continue;
				}
				Entity simpleStringEntity = element.GetEntity(PnIDDataStorageUtils.GetSimpleStringSchema());
				if (simpleStringEntity == null || !simpleStringEntity.IsValid())
				{
					element.SetEntity(new Entity(PnIDDataStorageUtils.GetSimpleStringSchema()));
				}
				else
				{
					simpleStringEntity.Set<string>(PnIdRevitSimpleStringField, Guid.NewGuid().ToString());
					element.SetEntity(simpleStringEntity);
				}
			}
		}

		/// <summary>
		/// Concatenates the ignored-part arrays of every element that carries an instance mapping
		/// entity. Duplicates are kept. It returns null only when doc is null.
		/// </summary>
		internal static IList<string> GetIgnoredStatus(Document doc)
		{
			IList<string> ignoredParts = new List<string>();
			Schema pnIdInstanceMappingSchema = PnIDDataStorageUtils.GetPnIdInstanceMappingSchema();
			if (doc != null && pnIdInstanceMappingSchema != null)
			{
				FilteredElementCollector filteredElementCollector = new FilteredElementCollector(doc);
				filteredElementCollector.WherePasses(new ExtensibleStorageFilter(pnIdInstanceMappingSchema.GUID));
				FilteredElementIterator elementIterator = filteredElementCollector.GetElementIterator();
				elementIterator.Reset();
				while (elementIterator.MoveNext())
				{
					Entity entity = elementIterator.Current.GetEntity(pnIdInstanceMappingSchema);
					if (entity != null)
					{
						IList<string> storedIgnoredParts = entity.Get<IList<string>>(pnIdInstanceMappingSchema.GetField(PnIdRevitInstanceMappingIgnoredPart));
						if (storedIgnoredParts != null)
						{
							foreach (string ignoredPart in storedIgnoredParts)
							{
								ignoredParts.Add(ignoredPart);
							}
						}
					}
				}
				return ignoredParts;
			}
			return null;
		}

		/// <summary>
		/// Works like SetInstanceMappingData, but for the ignored-part array. Changed keys are
		/// rewritten, and keys that have disappeared get an empty array. Each key in the new data
		/// must already have a storage, or MissingInstanceMappingStorage is thrown.
		/// </summary>
		internal static void SetIgnoredStatus(Document doc, IList<string> mappingData)
		{
			if (doc == null || mappingData == null)
			{
				return;
			}
			IList<string> ignoredStatus = PnIDDataStorageUtils.GetIgnoredStatus(doc);
			// Both tables are built from empty element maps, so their rows come only from the
			// stored and new lists of ignored entries.
			PnIdRevitMappingTable storedTable = new PnIdRevitMappingTable(new Dictionary<ElementId, string>(), ignoredStatus);
			PnIdRevitMappingTable newTable = new PnIdRevitMappingTable(new Dictionary<ElementId, string>(), mappingData);
			IDictionary<PnIDModeler.Models.PnIDKey, HashSet<PnIdRevitMappingRow>> storedRowsByKey = new Dictionary<PnIDModeler.Models.PnIDKey, HashSet<PnIdRevitMappingRow>>();
			IDictionary<PnIDModeler.Models.PnIDKey, HashSet<PnIdRevitMappingRow>> newRowsByKey = new Dictionary<PnIDModeler.Models.PnIDKey, HashSet<PnIdRevitMappingRow>>();
			foreach (PnIdRevitMappingRow storedRow in storedTable.GetAllRows())
			{
				PnIDModeler.Models.PnIDKey storageKey = PnIDModeler.Models.PnIDKey.NewLineIdKey(storedRow.PnIDKey.LineId);
				if (storedRow.PartEndType != PnIDModeler.ViewModels.PartInfoViewModel.PartEndType.None)
				{
					storageKey = PnIDModeler.Models.PnIDKey.NewPartIdKey(storedRow.PnIDKey.PartId);
				}
				if (!storedRowsByKey.ContainsKey(storageKey))
				{
					storedRowsByKey[storageKey] = new HashSet<PnIdRevitMappingRow>();
				}
				storedRowsByKey[storageKey].Add(storedRow);
			}
			foreach (PnIdRevitMappingRow newRow in newTable.GetAllRows())
			{
				PnIDModeler.Models.PnIDKey storageKey = PnIDModeler.Models.PnIDKey.NewLineIdKey(newRow.PnIDKey.LineId);
				if (newRow.PartEndType != PnIDModeler.ViewModels.PartInfoViewModel.PartEndType.None)
				{
					storageKey = PnIDModeler.Models.PnIDKey.NewPartIdKey(newRow.PnIDKey.PartId);
				}
				if (!newRowsByKey.ContainsKey(storageKey))
				{
					newRowsByKey[storageKey] = new HashSet<PnIdRevitMappingRow>();
				}
				newRowsByKey[storageKey].Add(newRow);
			}
			Schema revitInstanceMappingSchema = PnIDDataStorageUtils.GetPnIdInstanceMappingSchema();
			IDictionary<PnIDModeler.Models.PnIDKey, ElementId> allInstanceMappingDataStorages = PnIDDataStorageUtils.getAllInstanceMappingDataStorages(doc);
			foreach (KeyValuePair<PnIDModeler.Models.PnIDKey, HashSet<PnIdRevitMappingRow>> newRowsPair in newRowsByKey)
			{
				PnIDModeler.Models.PnIDKey key = newRowsPair.Key;
				if (!allInstanceMappingDataStorages.ContainsKey(key))
				{
					throw new MissingInstanceMappingStorage();
				}
				DataStorage dataStorage = doc.GetElement(allInstanceMappingDataStorages[key]) as DataStorage;
				if (dataStorage == null)
				{
					throw new MissingInstanceMappingStorage();
				}
				Entity entity = dataStorage.GetEntity(revitInstanceMappingSchema);
				if (entity == null || !entity.IsValid())
				{
					entity = new Entity(revitInstanceMappingSchema);
				}
				if (!storedRowsByKey.ContainsKey(key))
				{
					IList<string> ignoredParts = new List<string>();
					foreach (PnIdRevitMappingRow row in newRowsPair.Value)
					{
						// Only rows flagged as ignored are serialized. Any other row produced by
						// the table is left out of the stored array.
						if (!row.IsIgnored)
						{
							continue;
						}
						string mappingInfoJson = JsonConvert.SerializeObject(new InstanceMappingInfo(row.PnIDKey, row.PnIDTag, row.PartEndType));
						ignoredParts.Add(mappingInfoJson);
					}

					entity.Set<IList<string>>(revitInstanceMappingSchema.GetField(PnIdRevitInstanceMappingIgnoredPart), ignoredParts);
					dataStorage.SetEntity(entity);
				}
				else
				{
					HashSet<PnIdRevitMappingRow> storedRows = storedRowsByKey[key];
					HashSet<PnIdRevitMappingRow> newRows = newRowsPair.Value;
					// As with instance mappings, a key whose relevant rows match the stored ones
					// is not rewritten.
					if (!PnIDDataStorageUtils.isSameMappingRows(storedRows, newRows))
					{
						IList<string> ignoredParts = new List<string>();
						foreach (PnIdRevitMappingRow newRow in newRowsPair.Value)
						{
							if (!newRow.IsIgnored)
							{
								continue;
							}
							string mappingInfoJson = JsonConvert.SerializeObject(new InstanceMappingInfo(newRow.PnIDKey, newRow.PnIDTag, newRow.PartEndType));
							ignoredParts.Add(mappingInfoJson);
						}

						entity.Set<IList<string>>(revitInstanceMappingSchema.GetField(PnIdRevitInstanceMappingIgnoredPart), ignoredParts);
						dataStorage.SetEntity(entity);
					}
				}
			}
			// Each stored key that is missing from the new data has its ignored array replaced
			// with an empty list. Its storage element is kept.
			foreach (KeyValuePair<PnIDModeler.Models.PnIDKey, HashSet<PnIdRevitMappingRow>> storedRowsPair in storedRowsByKey)
			{
				if (newRowsByKey.ContainsKey(storedRowsPair.Key))
				{
					continue;
				}
				DataStorage dataStorage = doc.GetElement(allInstanceMappingDataStorages[storedRowsPair.Key]) as DataStorage;
				if (dataStorage == null)
				{
					throw new MissingInstanceMappingStorage();
				}
				Entity entity = dataStorage.GetEntity(revitInstanceMappingSchema);
				if (entity == null || !entity.IsValid())
				{
					entity = new Entity(revitInstanceMappingSchema);
				}
				entity.Set<IList<string>>(revitInstanceMappingSchema.GetField(PnIdRevitInstanceMappingIgnoredPart), new List<string>());
				dataStorage.SetEntity(entity);
			}
		}

		/// <summary>
		/// Empties the stored settings, instance mapping and project info fields in place, without
		/// deleting any element. All of this runs only when the settings storage and its entity
		/// exist. Otherwise nothing is cleared.
		/// </summary>
		internal static void ClearDataStorage(Document doc)
		{
			if (doc == null)
			{
				return;
			}
			Schema schema = PnIDDataStorageUtils.GetPnIdSettingsSchema();
			DataStorage dataStorage = PnIDDataStorageUtils.LookupDataStorage(doc, schema);
			if (dataStorage != null)
			{
				Entity entity = dataStorage.GetEntity(schema);
				if (entity != null)
				{
					// Schema.GetField returns null for a name the schema does not define, so Clear
					// runs only for fields present in this schema.
					if (schema.GetField(PnIdRevitInstanceMappingDataName) != null)
					{
						entity.Clear(PnIdRevitInstanceMappingDataName);
					}
					if (schema.GetField(PnIdRevitPipeObjectMappingDataName) != null)
					{
						entity.Clear(PnIdRevitPipeObjectMappingDataName);
					}
					if (schema.GetField(PnIdRevitAccessoryObjectMappingDataName) != null)
					{
						entity.Clear(PnIdRevitAccessoryObjectMappingDataName);
					}
					if (schema.GetField(PnIdRevitEquipmentObjectMappingDataName) != null)
					{
						entity.Clear(PnIdRevitEquipmentObjectMappingDataName);
					}
					if (schema.GetField(PnIdRevitSystemDataName) != null)
					{
						entity.Clear(PnIdRevitSystemDataName);
					}
					if (schema.GetField(PnIdRevitPropertyMappingDataName) != null)
					{
						entity.Clear(PnIdRevitPropertyMappingDataName);
					}
					if (schema.GetField(PnIdRevitInstanceMappingIgnoredPart) != null)
					{
						entity.Clear(PnIdRevitInstanceMappingIgnoredPart);
					}
					dataStorage.SetEntity(entity);
					// The schema and entity variables are reused for the instance mapping schema.
					// Each element that carries one of its entities has its map and ignored array
					// cleared.
					schema = PnIDDataStorageUtils.GetPnIdInstanceMappingSchema();
					FilteredElementCollector filteredElementCollector = new FilteredElementCollector(doc);
					filteredElementCollector.WherePasses(new ExtensibleStorageFilter(schema.GUID));
					FilteredElementIterator elementIterator = filteredElementCollector.GetElementIterator();
					elementIterator.Reset();
					while (elementIterator.MoveNext())
					{
						Element current = elementIterator.Current;
						entity = current.GetEntity(schema);
						if (entity != null)
						{
							if (schema.GetField(PnIdRevitInstanceMappingDataName) != null)
							{
								entity.Clear(PnIdRevitInstanceMappingDataName);
							}
							if (schema.GetField(PnIdRevitInstanceMappingIgnoredPart) != null)
							{
								entity.Clear(PnIdRevitInstanceMappingIgnoredPart);
							}
							current.SetEntity(entity);
						}
					}
					// Then the project info fields are cleared. Its storage remains, so the
					// project info setters can still write to it without creating a storage.
					schema = PnIDDataStorageUtils.GetAssociatedProjectInfoSchema();
					dataStorage = PnIDDataStorageUtils.LookupDataStorage(doc, schema);
					if (dataStorage != null)
					{
						entity = dataStorage.GetEntity(schema);
						if (entity != null)
						{
							if (schema.GetField(PnIdAssociatedProjectIdDataName) != null)
							{
								entity.Clear(PnIdAssociatedProjectIdDataName);
							}
							if (schema.GetField(PnIdAssociatedProjectNameDataName) != null)
							{
								entity.Clear(PnIdAssociatedProjectNameDataName);
							}
							if (schema.GetField(PnIdAssociatedProjectImageDataName) != null)
							{
								entity.Clear(PnIdAssociatedProjectImageDataName);
							}
							dataStorage.SetEntity(entity);
						}
					}
				}
			}
		}

		/// <summary>
		/// Ensures that each given line id and line-end id has its own instance mapping
		/// DataStorage. Missing storages are created in a transaction that this method opens and
		/// commits itself.
		/// </summary>
		public static bool SetupDataStorages4InstanceMapping(Document doc, HashSet<string> allLines, HashSet<string> allLineEnds)
		{
			// The modeler context is found through the document's hash code. Without a context, or
			// without a selected project id, the method returns false before creating anything.
			PnIdModelerContext pnIDModelerContext = PnIdModelerContext.getPnIDModelerContext(doc.GetHashCode());
			if (pnIDModelerContext == null)
			{
				return false;
			}
			if (string.IsNullOrEmpty(pnIDModelerContext.SelectedProject.Id))
			{
				return false;
			}
			// Empty input counts as success, and no transaction is started.
			if (allLineEnds.Count == 0 && allLines.Count == 0)
			{
				return true;
			}
			// Both maps are read before the transaction. New ids are added to them in place, and
			// each whole map is then written back.
			IDictionary<string, ElementId> dataStorageId2PnIdLineData = PnIDDataStorageUtils.GetDataStorageId2PnIdLineData(doc);
			IDictionary<string, ElementId> dataStorageId2PnIdEquipmentData = PnIDDataStorageUtils.GetDataStorageId2PnIdEquipmentData(doc);
			using (Transaction transaction = new Transaction(doc, ResourceMain.SyncPNIDProject))
			{
				transaction.Start();
				bool hasNewStorage = false;
				foreach (string lineId in allLines)
				{
					if (dataStorageId2PnIdLineData.ContainsKey(lineId))
					{
						continue;
					}
					hasNewStorage = true;
					// The new storage has no entity, so LookupDataStorage cannot find it. It is
					// reached only through this map, until SetInstanceMappingData or
					// SetIgnoredStatus attaches an entity.
					dataStorageId2PnIdLineData[lineId] = DataStorage.Create(doc).Id;

				}
				foreach (string lineEndId in allLineEnds)
				{
					if (dataStorageId2PnIdEquipmentData.ContainsKey(lineEndId))
					{
						continue;
					}
					hasNewStorage = true;
					dataStorageId2PnIdEquipmentData[lineEndId] = DataStorage.Create(doc).Id;
				}
				// On this path no element was created, so leaving the using block without
				// committing discards an empty transaction.
				if (!hasNewStorage)
				{
					return true;
				}

				// These setters write only when the id-map storage exists, which
				// SetupDataStoragesOnDocumentOpened creates.
				SetDataStorageId2PnIdLineData(doc, dataStorageId2PnIdLineData);
				SetDataStorageId2PnIdEquipmentData(doc, dataStorageId2PnIdEquipmentData);
				// Records each known project's Sequence under its Id, for example project "A" at
				// sequence 12 gives {"A": 12}. This is done only when new storages were added.
				if (pnIDModelerContext.ProjectInfos != null)
				{
					Dictionary<string, long> projectSequences = new Dictionary<string, long>();
					foreach (Autodesk.ProcessPower.P360.Data.ProjectItemInfo projectInfo in pnIDModelerContext.ProjectInfos)
					{
						projectSequences[projectInfo.Id] = projectInfo.Sequence;
					}
					PnIDDataStorageUtils.setSyncStatus(doc, projectSequences);
				}
				// Returns true only when the commit reports Committed.
				return (transaction.Commit() == TransactionStatus.Committed);
			}
		}

		/// <summary>
		/// Reads the sync status, a JSON map from project id to sequence. It is stored as a
		/// simple-string entity on the settings DataStorage, alongside that element's settings
		/// entity. It returns null when the storage or a valid entity is missing.
		/// </summary>
		internal static Dictionary<string, long> getSyncStatus(Document doc)
		{
			DataStorage dataStorage = PnIDDataStorageUtils.LookupDataStorage(doc, PnIDDataStorageUtils.GetPnIdSettingsSchema());
			if (dataStorage == null)
			{
				return null;
			}
			Schema simpleStringSchema = PnIDDataStorageUtils.GetSimpleStringSchema();
			Entity entity = dataStorage.GetEntity(simpleStringSchema);
			if (entity == null || !entity.IsValid())
			{
				return null;
			}
			String json = entity.Get<string>(simpleStringSchema.GetField(PnIdRevitSimpleStringField));
			// Newtonsoft.Json parses the stored text back into the project id to sequence
			// dictionary written by setSyncStatus.
			return JsonConvert.DeserializeObject<Dictionary<string, long>>(json);
		}
		/// <summary>
		/// Serializes the sync status and stores it on the settings storage, replacing the previous
		/// record as a whole. If the settings storage is missing, nothing is written and no error
		/// is reported.
		/// </summary>
		internal static void setSyncStatus(Document doc, Dictionary<string, long> syncstatus)
		{
			DataStorage dataStorage = PnIDDataStorageUtils.LookupDataStorage(doc, PnIDDataStorageUtils.GetPnIdSettingsSchema());
			if (dataStorage == null)
			{
				return;
			}
			Schema simpleStringSchema = PnIDDataStorageUtils.GetSimpleStringSchema();
			Entity entity = dataStorage.GetEntity(simpleStringSchema);
			if (entity == null || !entity.IsValid())
			{
				// The settings storage is created with only a settings entity, so the first call
				// adds a new simple-string entity to it.
				entity = new Entity(simpleStringSchema);
			}
			// For example, {"A": 12} is stored as the string {"A":12}, and getSyncStatus reads it
			// back.
			string jsonStr = JsonConvert.SerializeObject(syncstatus);
			entity.Set(simpleStringSchema.GetField(PnIdRevitSimpleStringField), jsonStr);
			dataStorage.SetEntity(entity);
		}
	}
}
