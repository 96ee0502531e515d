// Stand-in for the Revit host API (Autodesk.Revit.UI, .UI.Selection and .Exceptions): the UI application, documents, events raised by the host, dialogs.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI.Events;
using Autodesk.Revit.UI.Selection;

namespace Autodesk.Revit.UI
{
    public enum Result { Succeeded, Failed, Cancelled }

    public interface IExternalApplication
    {
        Result OnStartup(UIControlledApplication application);
        Result OnShutdown(UIControlledApplication application);
    }

    public interface IExternalCommand
    {
        Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
    }

    public interface IExternalCommandAvailability
    {
        bool IsCommandAvailable(UIApplication applicationData, CategorySet selectedCategories);
    }

    public interface IExternalEventHandler
    {
        void Execute(UIApplication app);
        string GetName();
    }

    public class ExternalCommandData
    {
        internal ExternalCommandData(UIApplication app) { Application = app; }
        public UIApplication Application { get; private set; }
    }

    /// <summary>
    /// The running Revit as the add-in sees it. The host part creates one with `new UIApplication()`
    /// and drives it with the methods marked "host's part".
    /// </summary>
    public class UIApplication
    {
        private readonly Dictionary<Document, UIDocument> m_uiDocs = new Dictionary<Document, UIDocument>();
        private Document m_active;

        // Host's part: a new session with its Application and the UIControlledApplication given to add-ins.
        public UIApplication()
        {
            Application = new Application();
            UIControlledApplication = new UIControlledApplication(this);
            PostedCommands = new List<RevitCommandId>();
            PlacementRequests = new List<ElementType>();
        }

        public Application Application { get; private set; }

        public UIDocument ActiveUIDocument { get { return m_active == null ? null : GetUIDocument(m_active); } }

        public void PostCommand(RevitCommandId commandId)
        {
            if (commandId == null) throw new ArgumentNullException("commandId");
            PostedCommands.Add(commandId);
        }

        public DockablePane GetDockablePane(DockablePaneId id)
        {
            if (!DockablePane.PaneIsRegistered(id))
                throw new InvalidOperationException("No dockable pane is registered with this id.");
            return new DockablePane(id);
        }

        internal UIDocument GetUIDocument(Document doc)
        {
            UIDocument u;
            if (!m_uiDocs.TryGetValue(doc, out u)) { u = new UIDocument(this, doc); m_uiDocs[doc] = u; }
            return u;
        }

        // ---------------- host's part ----------------

        /// <summary>Host's part: what add-ins receive in OnStartup/OnShutdown.</summary>
        public UIControlledApplication UIControlledApplication { get; private set; }

        /// <summary>Host's part: commands posted with PostCommand, in order.</summary>
        public List<RevitCommandId> PostedCommands { get; private set; }

        /// <summary>Host's part: types passed to UIDocument.PostRequestForElementTypePlacement, in order.</summary>
        public List<ElementType> PlacementRequests { get; private set; }

        /// <summary>Host's part: makes the document the active one (null: none), without an event.</summary>
        public void SetActiveDocument(Document doc) { m_active = doc; }

        /// <summary>Host's part: activates the view (and its document) and raises ViewActivated.</summary>
        public void ActivateView(View view)
        {
            Document doc = view.Document;
            m_active = doc;
            doc.ActiveView = view;
            UIControlledApplication.OnViewActivated(new ViewActivatedEventArgs(doc));
        }

        /// <summary>Host's part: the binding an add-in created for the command, or null.</summary>
        public AddInCommandBinding GetCommandBinding(string commandName) { return UIControlledApplication.FindBinding(commandName); }

        public void RaiseApplicationInitialized() { Application.ControlledApplication.OnApplicationInitialized(Application, new ApplicationInitializedEventArgs()); }

        public void RaiseApplicationClosing() { UIControlledApplication.OnApplicationClosing(new ApplicationClosingEventArgs()); }

        /// <summary>Host's part: an idle moment: raises Idling, then runs the external events raised so far.</summary>
        public void RaiseIdling()
        {
            UIControlledApplication.OnIdling(new IdlingEventArgs());
            ExternalEvent.RunPending(this);
        }

        public void RaiseDocumentOpened(Document doc) { Application.Documents.Insert(doc); Application.ControlledApplication.OnDocumentOpened(new DocumentOpenedEventArgs(doc)); }

        public void RaiseDocumentCreated(Document doc) { Application.Documents.Insert(doc); Application.ControlledApplication.OnDocumentCreated(new DocumentCreatedEventArgs(doc)); }

        public void RaiseFamilyLoadingIntoDocument(Document doc, string familyName)
        {
            Application.ControlledApplication.OnFamilyLoading(new FamilyLoadingIntoDocumentEventArgs(doc, familyName));
        }

        /// <summary>Host's part: the user loaded a family; handlers run inside the load's transaction, which then commits.</summary>
        public void RaiseFamilyLoadedIntoDocument(Document doc, string familyName, ElementId originalFamilyId, ElementId newFamilyId)
        {
            var args = new FamilyLoadedIntoDocumentEventArgs(doc, familyName, originalFamilyId, newFamilyId);
            if (doc.m_transaction != null) { Application.ControlledApplication.OnFamilyLoaded(args); return; }
            using (var t = new Transaction(doc, "Load Family"))
            {
                t.Start();
                Application.ControlledApplication.OnFamilyLoaded(args);
                t.Commit();
            }
        }

        /// <summary>Host's part: synchronise with central. False when a handler cancelled it; otherwise local
        /// elements become current with central, checkouts are released, and DocumentSynchronizedWithCentral follows.</summary>
        public bool SynchronizeWithCentral(Document doc)
        {
            var args = new DocumentSynchronizingWithCentralEventArgs(doc);
            Application.ControlledApplication.OnSynchronizing(args);
            if (args.IsCancelled) return false;
            doc.MarkSynchronized();
            Application.ControlledApplication.OnSynchronized(new DocumentSynchronizedWithCentralEventArgs());
            return true;
        }

        /// <summary>Host's part: Transfer Project Standards, first step; returns the external items add-ins offered.</summary>
        public IDictionary<Guid, string> RaiseTransferringProjectStandards(Document source, Document target)
        {
            var args = new TransferringProjectStandardsEventArgs(source, target);
            UIControlledApplication.OnTransferring(args);
            return args.GetExternalItems();
        }

        /// <summary>Host's part: Transfer Project Standards, after the user picked the items to transfer.</summary>
        public void RaiseTransferredProjectStandards(Document source, Document target, IDictionary<Guid, string> selectedItems)
        {
            UIControlledApplication.OnTransferred(new TransferredProjectStandardsEventArgs(source, target, selectedItems));
        }
    }

    /// <summary>The application as given to an add-in's OnStartup/OnShutdown. UI events are raised with the UIApplication as sender.</summary>
    public class UIControlledApplication
    {
        private readonly UIApplication m_uiApp;
        private readonly Dictionary<string, AddInCommandBinding> m_bindings = new Dictionary<string, AddInCommandBinding>();

        internal UIControlledApplication(UIApplication uiApp)
        {
            m_uiApp = uiApp;
            ActiveAddInId = new AddInId(Guid.Empty);
        }

        public ControlledApplication ControlledApplication { get { return m_uiApp.Application.ControlledApplication; } }

        /// <summary>Host's part may set it (the add-in's id from its manifest).</summary>
        public AddInId ActiveAddInId { get; set; }

        public event EventHandler<ApplicationClosingEventArgs> ApplicationClosing;
        public event EventHandler<IdlingEventArgs> Idling;
        public event EventHandler<TransferredProjectStandardsEventArgs> TransferredProjectStandards;
        public event EventHandler<TransferringProjectStandardsEventArgs> TransferringProjectStandards;
        public event EventHandler<ViewActivatedEventArgs> ViewActivated;

        /// <summary>Binds the command for this add-in; asking again for the same command gives the same binding.</summary>
        public AddInCommandBinding CreateAddInCommandBinding(RevitCommandId revitCommandId)
        {
            AddInCommandBinding b;
            if (!m_bindings.TryGetValue(revitCommandId.Name, out b))
            {
                b = new AddInCommandBinding(m_uiApp);
                m_bindings[revitCommandId.Name] = b;
            }
            return b;
        }

        public void RegisterDockablePane(DockablePaneId id, string title, IDockablePaneProvider provider)
        {
            DockablePane.Register(id, title, provider);
        }

        internal AddInCommandBinding FindBinding(string name) { AddInCommandBinding b; return name != null && m_bindings.TryGetValue(name, out b) ? b : null; }

        internal void OnApplicationClosing(ApplicationClosingEventArgs e) { var h = ApplicationClosing; if (h != null) h(m_uiApp, e); }
        internal void OnIdling(IdlingEventArgs e) { var h = Idling; if (h != null) h(m_uiApp, e); }
        internal void OnTransferred(TransferredProjectStandardsEventArgs e) { var h = TransferredProjectStandards; if (h != null) h(m_uiApp, e); }
        internal void OnTransferring(TransferringProjectStandardsEventArgs e) { var h = TransferringProjectStandards; if (h != null) h(m_uiApp, e); }
        internal void OnViewActivated(ViewActivatedEventArgs e) { var h = ViewActivated; if (h != null) h(m_uiApp, e); }
    }

    /// <summary>A document as shown in the UI: selection, shown elements, placement requests.</summary>
    public class UIDocument
    {
        internal UIDocument(UIApplication app, Document doc)
        {
            Application = app;
            Document = doc;
            Selection = new Autodesk.Revit.UI.Selection.Selection(doc);
            ShownElements = new List<ICollection<ElementId>>();
        }

        public UIApplication Application { get; private set; }
        public Document Document { get; private set; }
        public Autodesk.Revit.UI.Selection.Selection Selection { get; private set; }

        public void ShowElements(ICollection<ElementId> elementIds)
        {
            if (elementIds == null || elementIds.Count == 0)
                throw new ArgumentException("The collection of elements to show is empty.");
            ShownElements.Add(new List<ElementId>(elementIds));
        }

        public bool CanPlaceElementType(ElementType elementType)
        {
            return elementType != null && elementType.Document == Document && (elementType is FamilySymbol || elementType is PipeType);
        }

        public void PostRequestForElementTypePlacement(ElementType elementType)
        {
            if (!CanPlaceElementType(elementType))
                throw new ArgumentException("The type cannot be placed in this document.");
            Application.PlacementRequests.Add(elementType);
        }

        public void PromptForFamilyInstancePlacement(FamilySymbol familySymbol)
        {
            if (!CanPlaceElementType(familySymbol))
                throw new ArgumentException("The family symbol cannot be placed in this document.");
        }

        /// <summary>Host's part: each ShowElements call's ids, in order.</summary>
        public List<ICollection<ElementId>> ShownElements { get; private set; }
    }

    // ---------------- commands ----------------

    public enum PostableCommand { Pipe, PipeAccessory, PipeFitting, MechanicalEquipment }

    public class RevitCommandId
    {
        private static readonly Dictionary<string, RevitCommandId> s_ids = new Dictionary<string, RevitCommandId>();

        private RevitCommandId(string name) { Name = name; }

        internal string Name { get; private set; }

        public static RevitCommandId LookupCommandId(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            lock (s_ids)
            {
                RevitCommandId id;
                if (!s_ids.TryGetValue(name, out id)) { id = new RevitCommandId(name); s_ids[name] = id; }
                return id;
            }
        }

        public static RevitCommandId LookupPostableCommandId(PostableCommand postableCommand)
        {
            return LookupCommandId("ID_POSTABLE_" + postableCommand.ToString().ToUpperInvariant());
        }
    }

    public class AddInCommandBinding
    {
        private readonly UIApplication m_uiApp;

        internal AddInCommandBinding(UIApplication uiApp) { m_uiApp = uiApp; }

        public event EventHandler<CanExecuteEventArgs> CanExecute;
        public event EventHandler<ExecutedEventArgs> Executed;

        /// <summary>Host's part: asks the add-in whether the command can run now.</summary>
        public bool RaiseCanExecute(Document activeDocument)
        {
            var args = new CanExecuteEventArgs(activeDocument);
            var h = CanExecute;
            if (h != null) h(m_uiApp, args);
            return args.CanExecute;
        }

        /// <summary>Host's part: the user runs the command.</summary>
        public void RaiseExecuted(Document activeDocument)
        {
            var h = Executed;
            if (h != null) h(m_uiApp, new ExecutedEventArgs(activeDocument));
        }
    }

    // ---------------- external events ----------------

    public enum ExternalEventRequest { Accepted, Pending, Denied }

    /// <summary>Raise() queues the handler; it runs at the host's next UIApplication.RaiseIdling().</summary>
    public class ExternalEvent : IDisposable
    {
        private static readonly List<ExternalEvent> s_pending = new List<ExternalEvent>();
        private readonly IExternalEventHandler m_handler;
        private bool m_disposed;

        private ExternalEvent(IExternalEventHandler handler) { m_handler = handler; }

        internal static ExternalEvent Create(IExternalEventHandler handler)
        {
            if (handler == null) throw new ArgumentNullException("handler");
            return new ExternalEvent(handler);
        }

        public static ExternalEvent CreateJournalable(IExternalEventHandler handler) { return Create(handler); }

        public ExternalEventRequest Raise()
        {
            lock (s_pending)
            {
                if (m_disposed) return ExternalEventRequest.Denied;
                if (s_pending.Contains(this)) return ExternalEventRequest.Pending;
                s_pending.Add(this);
                return ExternalEventRequest.Accepted;
            }
        }

        public void Dispose()
        {
            lock (s_pending) { m_disposed = true; s_pending.Remove(this); }
        }

        // Runs the events raised before this call; events raised while they run wait for the next idle.
        internal static void RunPending(UIApplication app)
        {
            List<ExternalEvent> batch;
            lock (s_pending) { batch = new List<ExternalEvent>(s_pending); s_pending.Clear(); }
            foreach (ExternalEvent e in batch)
            {
                if (e.m_disposed) continue;
                try { e.m_handler.Execute(app); }
                catch (Exception ex) { app.Application.ReportedExceptions.Add(ex); }
            }
        }
    }

    // ---------------- task dialog ----------------

    public enum TaskDialogResult { None, Cancel, CommandLink1, CommandLink2 }

    public enum TaskDialogCommandLinkId { CommandLink1, CommandLink2 }

    [Flags]
    public enum TaskDialogCommonButtons { Cancel = 8, Close = 32 }

    public enum TaskDialogIcon { TaskDialogIconWarning }

    /// <summary>A dialog: Show() records it and answers with the host part's next queued answer, else Cancel.</summary>
    public class TaskDialog : IDisposable
    {
        private static readonly Queue<TaskDialogResult> s_answers = new Queue<TaskDialogResult>();
        private static readonly List<TaskDialog> s_shown = new List<TaskDialog>();

        public TaskDialog(string title)
        {
            Title = title;
            TitleAutoPrefix = true;
            CommandLinks = new Dictionary<TaskDialogCommandLinkId, string>();
        }

        public string Title { get; private set; }
        public bool TitleAutoPrefix { get; set; }
        public string MainInstruction { get; set; }
        public string MainContent { get; set; }
        public TaskDialogIcon MainIcon { get; set; }
        public TaskDialogCommonButtons CommonButtons { get; set; }

        public void AddCommandLink(TaskDialogCommandLinkId id, string mainContent, string supportingContent)
        {
            CommandLinks[id] = string.IsNullOrEmpty(supportingContent) ? mainContent : mainContent + "\n" + supportingContent;
        }

        public TaskDialogResult Show()
        {
            lock (s_answers)
            {
                s_shown.Add(this);
                return s_answers.Count > 0 ? s_answers.Dequeue() : TaskDialogResult.Cancel;
            }
        }

        public void Dispose() { }

        /// <summary>Host's part: the command links added, with their texts.</summary>
        public IDictionary<TaskDialogCommandLinkId, string> CommandLinks { get; private set; }

        /// <summary>Host's part: the answer for the next dialog shown.</summary>
        public static void QueueAnswer(TaskDialogResult answer) { lock (s_answers) s_answers.Enqueue(answer); }

        /// <summary>Host's part: the dialogs shown so far, in order.</summary>
        public static IList<TaskDialog> ShownDialogs { get { lock (s_answers) return s_shown.ToList(); } }

        /// <summary>Host's part: forgets the shown dialogs and queued answers.</summary>
        public static void ResetRecord() { lock (s_answers) { s_answers.Clear(); s_shown.Clear(); } }
    }

    public enum ContextualHelpType { Url, ContextId }

    public class ContextualHelp
    {
        private static readonly List<string> s_launched = new List<string>();
        public ContextualHelp(ContextualHelpType helpType, string helpPath) { HelpPath = helpPath; }
        internal string HelpPath { get; private set; }
        public void Launch() { lock (s_launched) s_launched.Add(HelpPath); }

        /// <summary>Host's part: the help paths launched, in order.</summary>
        public static IList<string> Launched { get { lock (s_launched) return s_launched.ToList(); } }
    }

    // ---------------- dockable panes ----------------

    public enum DockPosition { Right, Tabbed }

    public enum EditorInteractionType { None }

    public class DockablePaneId
    {
        public DockablePaneId(Guid guid) { Guid = guid; }
        internal Guid Guid { get; private set; }
        public override bool Equals(object obj) { var o = obj as DockablePaneId; return o != null && o.Guid == Guid; }
        public override int GetHashCode() { return Guid.GetHashCode(); }
    }

    public class DockablePaneState
    {
        public DockablePaneState() { DockPosition = DockPosition.Tabbed; }
        public DockPosition DockPosition { get; set; }
    }

    public class EditorInteraction
    {
        internal EditorInteraction() { }
        public EditorInteractionType InteractionType { get; set; }
    }

    /// <summary>Filled in by the pane's provider at registration. (The only class here with a WPF member.)</summary>
    public class DockablePaneProviderData
    {
        internal DockablePaneProviderData()
        {
            InitialState = new DockablePaneState();
            EditorInteraction = new EditorInteraction();
        }

        public System.Windows.FrameworkElement FrameworkElement { get; set; }
        public DockablePaneState InitialState { get; set; }
        public EditorInteraction EditorInteraction { get; set; }
        public bool VisibleByDefault { get; set; }
    }

    public interface IDockablePaneProvider
    {
        void SetupDockablePane(DockablePaneProviderData data);
    }

    /// <summary>A registered pane: shown or hidden. Registration is for the whole session.</summary>
    public class DockablePane
    {
        private class Record { public bool Shown; public object Data; }
        private static readonly Dictionary<Guid, Record> s_panes = new Dictionary<Guid, Record>();
        private readonly Guid m_guid;

        internal DockablePane(DockablePaneId id) { m_guid = id.Guid; }

        public static bool PaneIsRegistered(DockablePaneId id) { lock (s_panes) return s_panes.ContainsKey(id.Guid); }

        public bool IsShown() { return s_panes[m_guid].Shown; }
        public void Show() { s_panes[m_guid].Shown = true; }
        public void Hide() { s_panes[m_guid].Shown = false; }

        internal static void Register(DockablePaneId id, string title, IDockablePaneProvider provider)
        {
            lock (s_panes)
            {
                if (s_panes.ContainsKey(id.Guid))
                    throw new ArgumentException("A dockable pane with this id is already registered.");
                s_panes[id.Guid] = new Record();
            }
            bool visible;
            s_panes[id.Guid].Data = DockablePaneSetup.Run(provider, out visible);
            s_panes[id.Guid].Shown = visible;
        }
    }

    // Kept apart so that only this code touches the WPF-typed provider data.
    internal static class DockablePaneSetup
    {
        internal static object Run(IDockablePaneProvider provider, out bool visibleByDefault)
        {
            var data = new DockablePaneProviderData();
            provider.SetupDockablePane(data);
            visibleByDefault = data.VisibleByDefault;
            return data;
        }
    }

    // ---------------- helpers of the host's own UI ----------------

    /// <summary>State of the editor around a document, as the add-in's browser asks it.</summary>
    public static class BrowserUtility
    {
        public static bool DocumentAllowChange(Document doc) { return doc != null && !doc.IsReadOnly && !doc.IsLinked && !doc.InFailureMode; }
        public static bool IsInSketchMode(Document doc) { return doc != null && doc.InSketchMode; }
        // The stand-in has no edit, group edit or assembly edit mode.
        public static bool IsInEditMode(Document doc) { return false; }
        public static bool IsInGroupEditMode(Document doc) { return false; }
        public static bool IsInAssemblyEditMode(Document doc) { return false; }
        public static bool IsInFailureMode(Document doc) { return doc != null && doc.InFailureMode; }

        // The stand-in replays no journal.
        public static bool IsJournalReplaying() { return false; }

        public static void StartArrowEditor(UIDocument uiDoc) { }
    }

    public static class UIPlumbingUtils
    {
        /// <summary>Sets what the pipe editor starts with: pipe type, system type (or invalid), diameter in feet.</summary>
        public static void PrepareDataForPipeEditor(Document document, ElementId pipeTypeId, ElementId systemTypeId, double diameter)
        {
            if (!(document.GetElement(pipeTypeId) is PipeType))
                throw new ArgumentException("pipeTypeId is not a pipe type of the document.");
            if (systemTypeId != ElementId.InvalidElementId && !(document.GetElement(systemTypeId) is PipingSystemType))
                throw new ArgumentException("systemTypeId is not a piping system type of the document.");
            if (diameter <= 0)
                throw new ArgumentException("The diameter must be positive.");
            PreparedSystemTypeId = systemTypeId;
            PreparedDiameter = diameter;
        }

        /// <summary>Host's part: what the last PrepareDataForPipeEditor call set.</summary>
        public static ElementId PreparedSystemTypeId { get; private set; }
        public static double PreparedDiameter { get; private set; }
    }
}

namespace Autodesk.Revit.UI.Selection
{
    public enum ObjectType { Element }

    public interface ISelectionFilter
    {
        bool AllowElement(Element elem);
        bool AllowReference(Reference reference, XYZ position);
    }

    /// <summary>The document's selection; picks are answered from the host part's queue.</summary>
    public class Selection
    {
        private readonly Document m_doc;
        private readonly Queue<ElementId> m_picks = new Queue<ElementId>();
        private List<ElementId> m_selected = new List<ElementId>();

        internal Selection(Document doc) { m_doc = doc; }

        public ICollection<ElementId> GetElementIds() { return new List<ElementId>(m_selected); }

        public void SetElementIds(ICollection<ElementId> elementIds)
        {
            m_selected = elementIds.Where(id => m_doc.GetElement(id) != null).Distinct().ToList();
        }

        /// <summary>The user clicks the next queued element the filter allows; an empty queue or a queued null is a cancel (throws).</summary>
        public Reference PickObject(ObjectType objectType, ISelectionFilter selectionFilter, string statusPrompt)
        {
            while (true)
            {
                ElementId id;
                lock (m_picks) id = m_picks.Count > 0 ? m_picks.Dequeue() : null;
                if (id == null)
                    throw new Autodesk.Revit.Exceptions.OperationCanceledException("The user cancelled the pick.");
                Element e = m_doc.GetElement(id);
                if (e == null) continue;
                if (selectionFilter != null && !selectionFilter.AllowElement(e)) continue;
                return new Reference(e);
            }
        }

        /// <summary>Host's part: the user's next pick (null: the user cancels).</summary>
        public void QueuePick(ElementId elementId) { lock (m_picks) m_picks.Enqueue(elementId); }
    }
}

namespace Autodesk.Revit.Exceptions
{
    /// <summary>The user cancelled the operation, such as a pick.</summary>
    public class OperationCanceledException : Exception
    {
        public OperationCanceledException(string message) : base(message) { }
    }
}
