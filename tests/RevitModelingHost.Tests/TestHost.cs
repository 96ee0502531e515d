using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.ProcessPower.ProjectManagerUI;
using Autodesk.Revit.DB;
using Newtonsoft.Json;
using Autodesk.Revit.UI;
using PnIDModeler;
using PnIDModeler.Models;
using PnIDModeler.ViewModels;
using PnIDModeler.Web;
using RevitModelingHost.RevitHelpers;
using RevitModelingHost.ViewModels;
using Xunit;
using MappingType = RevitModelingHost.ViewModels.TabbedObjectMappingViewModel.MappingType;

// The add-in and the stand-ins keep process-wide state, as in the host: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RevitModelingHost.Tests
{
    /// <summary>
    /// Plays the host: one session with an active project document, and the add-in's own start-up
    /// steps that run without the WPF pane. The document is linked to the sample project as the
    /// add-in does after a granted entitlement check.
    /// </summary>
    internal sealed class TestHost
    {
        public const string ProjectId = "proj-1";
        /// <summary>The shared text parameter that MapTag maps the Tag property to.</summary>
        public static readonly Guid TagParam = new Guid("6A1D1A7C-3D0B-4E55-9E0C-0C5B4F0B7A11");
        static bool s_started;

        public UIApplication UIApp { get; private set; }
        public Document Doc { get; private set; }
        public PnIdModelerContext Context { get; private set; }

        public TestHost(bool linkProject = true)
        {
            ProjectServer.Root = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TestData");
            UIApp = new UIApplication();
            if (!s_started)
            {
                // What OnStartup does before and after the pane. PipePropertyUpdater is left out:
                // its Execute reaches DockableWindowUtils, which holds the WPF pane and does not
                // load under Mono.
                ClientApp.HostApp = new RevitHostApp();
                PnIDExternalEventHandlerManager.Instance.RegisterHandlers();
                AccessoryAndEquipmentPropertyUpdater.RegisterAccessoryAndEquipmentPropertyUpdater(UIApp.UIControlledApplication);
                s_started = true;
            }
            GlobalInfo.s_UIApplication = UIApp;
            PnIdPlacingEventHandler.s_eHandler = null;
            TaskDialog.ResetRecord();

            Doc = UIApp.Application.CreateDocument("Plant.rvt", "/models/Plant.rvt");
            UIApp.SetActiveDocument(Doc);
            if (linkProject)
                LinkProject();
        }

        /// <summary>
        /// The storages and context that linking and syncing the project leave behind.
        /// </summary>
        public void LinkProject()
        {
            using (Transaction t = new Transaction(Doc, "Link"))
            {
                t.Start();
                PnIDDataStorageUtils.SetupDataStoragesOnDocumentOpened(Doc);
                PnIDDataStorageUtils.SetAssociatedProjectInfoData(Doc, ProjectId, "Sample Plant", "");
                t.Commit();
            }
            Context = PnIdModelerContext.createPnIDModelerContext(Doc.GetHashCode());
            Context.SelectedProject = P360OpenProjectDialogViewModel.OpenPnIdProject(ProjectId, false);

            PnIDKey projectKey = PnIDKey.NewProjectIdKey(ProjectId);
            HashSet<string> lines = new HashSet<string>();
            HashSet<string> lineEnds = new HashSet<string>();
            foreach (DrawingInfoViewModel drawing in Context.createDrawingInfoListCache(projectKey))
            {
                PnIDKey drawingKey = new PnIDKey(ProjectId, drawing.DrawingId, null, null, null);
                foreach (LineInfoViewModel line in Context.createLineInfoListCache(drawingKey))
                {
                    PnIDKey lineKey = new PnIDKey(ProjectId, drawing.DrawingId, line.LineId, null, null);
                    Context.createPartListCache(lineKey);
                    lines.Add(line.LineId);
                    foreach (PartInfoViewModel end in new[] { Context.getStartPart(lineKey), Context.getEndPart(lineKey) })
                        if (end != null)
                            lineEnds.Add(end.PartId);
                }
            }
            PnIDDataStorageUtils.SetupDataStorages4InstanceMapping(Doc, lines, lineEnds);
        }

        /// <summary>
        /// Runs a change to the document in a committed transaction.
        /// </summary>
        public static void Commit(Document doc, Action change)
        {
            using (Transaction t = new Transaction(doc, "Test"))
            {
                t.Start();
                change();
                t.Commit();
            }
        }

        /// <summary>
        /// An object mapping's stored value for one class, as the settings dialog saves it.
        /// </summary>
        public static string ClassJson(string pnidClass)
        {
            return JsonConvert.SerializeObject(new[] { new ObjectMappingPnIdInfo(pnidClass, pnidClass) });
        }

        /// <summary>
        /// Maps a P&amp;ID class to a Revit family or type, as the settings dialog stores it.
        /// </summary>
        public static void MapClass(Document doc, MappingType type, Element revit, string pnidClass)
        {
            PnIDDataStorageUtils.SetObjectMappingData(doc, type, new Dictionary<ElementId, string> { { revit.Id, ClassJson(pnidClass) } });
        }

        /// <summary>
        /// The Tag property mapped to a shared text parameter of pipe accessories.
        /// </summary>
        public static void MapTag(Document doc)
        {
            doc.AddSharedParameter(TagParam, "P&ID Tag", ParameterType.Text, true, BuiltInCategory.OST_PipeAccessory);
            string json = JsonConvert.SerializeObject(new[] { new PropertyMappingForJson(TagParam, "Tag") });
            PnIDDataStorageUtils.SetPropertyMappingData(doc, new Dictionary<int, string> { { (int)MappingType.ePipeAccessory, json } });
        }

        /// <summary>
        /// An instance of a new family of the category, with one type of the family's name.
        /// </summary>
        public static FamilyInstance AddInstance(Document doc, string family, BuiltInCategory category)
        {
            return doc.AddFamilyInstance(doc.AddFamilySymbol(doc.AddFamily(family, category), family));
        }

        /// <summary>
        /// A gate valve in the model, mapped to valve V-101 (part 1003) and tagged, with Tag mapped.
        /// </summary>
        public FamilyInstance MapTaggedValve()
        {
            FamilyInstance gate = AddInstance(Doc, "Gate Valve", BuiltInCategory.OST_PipeAccessory);
            Commit(Doc, () => MapTag(Doc));
            Map(Part("1003"), gate);
            gate.SetParameterValue(TagParam, "V-101");
            return gate;
        }

        /// <summary>
        /// Maps the part to the elements and stores it, as the mapping commands do.
        /// </summary>
        public void Map(PartInfoViewModel part, params Element[] elements)
        {
            Commit(Doc, () =>
            {
                DocumentInstancemappingData data = new DocumentInstancemappingData(Doc);
                PnIdRevitMappingRow row = data.getOrCreateSelectedMappingRow(part);
                foreach (Element e in elements)
                    row.ElementIds.Add(e.Id);
                data.saveData();
            });
        }

        public static List<Connector> Connectors(Element e)
        {
            ConnectorManager cm = e is MEPCurve ? ((MEPCurve)e).ConnectorManager : ((FamilyInstance)e).MEPModel.ConnectorManager;
            return cm.Connectors.Cast<Connector>().ToList();
        }

        /// <summary>
        /// A part of the sample project by its id (and segment index for a pipe run).
        /// </summary>
        public PartInfoViewModel Part(string partId, int index = 0)
        {
            return Context.getAllPartsByProject(PnIDKey.NewProjectIdKey(ProjectId)).First(p => p.PartId == partId && p.Index == index);
        }
    }
}
