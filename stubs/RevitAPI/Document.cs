// Stand-in for the Revit host API (Autodesk.Revit.DB): documents, transactions, updaters, failures, copying, worksharing.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.DB.Plumbing;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Revit's TransactionStatus has further values, such as Pending and Error, that this stub
    /// lacks; here Start, Commit and RollBack only ever return Started, Committed or RolledBack.
    /// </summary>
    public enum TransactionStatus { Uninitialized, Started, RolledBack, Committed }

    /// <summary>
    /// Revit's ModelUpdatesStatus also has UpdatedInCentral and DeletedInCentral, which this stub
    /// cannot report, so GetModelUpdatesStatus never shows changes that other users made in
    /// central.
    /// </summary>
    public enum ModelUpdatesStatus { CurrentWithCentral, NotYetInCentral }

    /// <summary>A document: its elements with ids assigned in order, its open transaction and change record.</summary>
    public class Document
    {
        private readonly SortedDictionary<int, Element> m_elements = new SortedDictionary<int, Element>();
        private int m_nextId = 1;
        internal Transaction m_transaction;
        internal int m_readOnlyDepth;
        internal IUpdater m_runningUpdater;

        internal readonly Dictionary<int, ModelUpdatesStatus> m_centralStatus = new Dictionary<int, ModelUpdatesStatus>();

        internal Document(Application app, string title, string pathName, bool isFamilyDocument)
        {
            Application = app;
            Title = title ?? string.Empty;
            PathName = pathName ?? string.Empty;
            IsFamilyDocument = isFamilyDocument;
            Settings = new Settings();
            ParameterBindings = new BindingMap();
            m_units = new Units();
            PipeSettings ps = new PipeSettings();
            AddElement(ps, null);
        }

        public Application Application { get; private set; }

        /// <summary>Host's part may set it.</summary>
        public string Title { get; set; }
        /// <summary>Host's part may set it.</summary>
        public string PathName { get; set; }
        public bool IsFamilyDocument { get; private set; }
        /// <summary>Host's part may set it.</summary>
        public bool IsLinked { get; set; }
        /// <summary>Host's part may set it.</summary>
        public bool IsWorkshared { get; set; }
        /// <summary>Host's part may set it: a read-only document takes no change.</summary>
        public bool IsReadOnly { get; set; }

        public Settings Settings { get; private set; }
        public BindingMap ParameterBindings { get; private set; }

        private readonly Units m_units;
        public Units GetUnits() { return m_units; }

        /// <summary>Set by the host part through UIApplication.ActivateView.</summary>
        public View ActiveView { get; internal set; }

        // Host's part: states of the editor that BrowserUtility reports.
        public bool InSketchMode { get; set; }
        public bool InFailureMode { get; set; }

        public Element GetElement(ElementId id)
        {
            if (id == null) return null;
            Element e;
            return m_elements.TryGetValue(id.IntegerValue, out e) ? e : null;
        }

        public Element GetElement(Reference reference) { return reference == null ? null : GetElement(reference.ElementId); }

        internal IEnumerable<Element> AllElements() { return m_elements.Values.ToList(); }

        public ICollection<ElementId> Delete(ICollection<ElementId> elementIds)
        {
            RequireModifiable();
            foreach (ElementId id in elementIds)
                if (GetElement(id) == null)
                    throw new ArgumentException("The element " + id + " does not exist in the document.");
            var deleted = new List<ElementId>();
            foreach (ElementId id in elementIds.ToList())
                DeleteCascade(GetElement(id), deleted);
            return deleted;
        }

        private void DeleteCascade(Element e, List<ElementId> deleted)
        {
            if (e == null || !m_elements.ContainsKey(e.Id.IntegerValue)) return;
            foreach (Element dep in AllElements().Where(x =>
                (x is FamilySymbol && ((FamilySymbol)x).m_family == e) ||
                (x is FamilyInstance && ((FamilyInstance)x).m_symbol == e) ||
                (x is Pipe && ((Pipe)x).m_pipeType == e)))
                DeleteCascade(dep, deleted);
            ConnectorManager cm = e.GetConnectorManager();
            if (cm != null)
                foreach (Connector c in cm.m_connectors)
                    foreach (Connector other in c.m_refs.ToList())
                        c.DisconnectFrom(other);
            RemoveElement(e);
            deleted.Add(e.Id);
        }

        public FailureMessageKey PostFailure(FailureMessage message)
        {
            RequireModifiable();
            // The message is ignored and nothing is posted, unlike Revit, where a posted failure
            // is processed at the end of the transaction and can be shown to the user; Commit here
            // runs no failure processing at all.
            return new FailureMessageKey();
        }

        /// <summary>The stand-in has no family files on disk: nothing is loaded.</summary>
        public bool LoadFamily(string filename, out Family family)
        {
            // The filename is never read and the result is always false with a null family,
            // whereas Revit loads the family file from disk and returns true when the family was
            // loaded.
            family = null;
            RequireModifiable();
            return false;
        }

        // ---------------- adding and removing elements ----------------

        internal T AddElement<T>(T e, BuiltInCategory? category) where T : Element
        {
            e.Document = this;
            e.Id = new ElementId(m_nextId++);
            e.m_category = category.HasValue ? Settings.Categories[category.Value] : null;
            m_elements[e.Id.IntegerValue] = e;
            if (m_transaction != null)
            {
                m_transaction.RecordAdded(e);
                if (IsWorkshared) m_centralStatus[e.Id.IntegerValue] = ModelUpdatesStatus.NotYetInCentral;
            }
            return e;
        }

        internal void RemoveElement(Element e)
        {
            if (m_transaction != null) m_transaction.RecordDeleted(e);
            m_elements.Remove(e.Id.IntegerValue);
        }

        internal void PutBack(Element e) { m_elements[e.Id.IntegerValue] = e; }
        internal void TakeOut(Element e) { m_elements.Remove(e.Id.IntegerValue); }

        // Every change of an element passes here first. API changes need an open transaction;
        // the host part's own changes do not, and are recorded only when one is open.
        internal void BeforeChange(Element e, bool apiCall)
        {
            if (apiCall) RequireModifiable();
            if (m_transaction != null && m_elements.ContainsKey(e.Id.IntegerValue))
                m_transaction.RecordModified(e);
        }

        internal void RequireModifiable()
        {
            if (IsReadOnly)
                throw new InvalidOperationException("The document is read-only.");
            if (m_readOnlyDepth > 0)
                throw new InvalidOperationException("The document cannot be modified in this context.");
            if (m_transaction == null)
                throw new InvalidOperationException("Attempt to modify the model outside of a transaction.");
        }

        // ---------------- host's part: building a scene ----------------

        /// <summary>Host's part: a loadable family of the given category; partType is a PartType value.</summary>
        public Family AddFamily(string name, BuiltInCategory category, int partType = 0)
        {
            Family f = AddElement(new Family(), null);
            f.m_name = name;
            f.m_familyCategory = Settings.Categories[category];
            f.m_partType = partType;
            return f;
        }

        /// <summary>Host's part: a type (symbol) of the family.</summary>
        public FamilySymbol AddFamilySymbol(Family family, string name)
        {
            FamilySymbol s = AddElement(new FamilySymbol(), null);
            s.m_category = family.m_familyCategory;
            s.m_family = family;
            s.m_name = name;
            return s;
        }

        /// <summary>Host's part: an instance of the symbol with that many piping connectors.</summary>
        public FamilyInstance AddFamilyInstance(FamilySymbol symbol, int connectorCount = 2)
        {
            FamilyInstance i = AddElement(new FamilyInstance(), null);
            i.m_category = symbol.m_category;
            i.m_symbol = symbol;
            i.m_name = symbol.Name;
            i.m_mepModel = new MEPModel(i, connectorCount);
            return i;
        }

        /// <summary>Host's part: a pipe type.</summary>
        public PipeType AddPipeType(string name)
        {
            PipeType t = AddElement(new PipeType(), BuiltInCategory.OST_PipeCurves);
            t.m_name = name;
            return t;
        }

        /// <summary>Host's part: a piping system type.</summary>
        public PipingSystemType AddPipingSystemType(string name, MEPSystemClassification classification = MEPSystemClassification.OtherPipe)
        {
            PipingSystemType t = AddElement(new PipingSystemType(), BuiltInCategory.OST_PipingSystem);
            t.m_name = name;
            t.m_classification = classification;
            return t;
        }

        /// <summary>Host's part: a pipe of the type, diameter in feet, with two unjoined ends.</summary>
        public Pipe AddPipe(PipeType pipeType, double diameter)
        {
            Pipe p = AddElement(new Pipe(), BuiltInCategory.OST_PipeCurves);
            p.m_pipeType = pipeType;
            p.m_name = pipeType.Name;
            p.m_connectorManager = new ConnectorManager(p, 2, false);
            p.AddParameter(BuiltInParameter.RBS_CALCULATED_SIZE, "Size", ParameterType.Length, diameter, true);
            p.AddParameter(BuiltInParameter.RBS_REFERENCE_INSULATION_THICKNESS, "Insulation Thickness", ParameterType.Length, null);
            p.AddParameter(BuiltInParameter.RBS_REFERENCE_INSULATION_TYPE, "Insulation Type", ParameterType.Text, null);
            return p;
        }

        /// <summary>Host's part: a shared parameter bound (instance or type binding) to the categories.</summary>
        public SharedParameterElement AddSharedParameter(Guid guid, string name, ParameterType type, bool instanceBinding, params BuiltInCategory[] categories)
        {
            SharedParameterElement e = AddElement(new SharedParameterElement(), null);
            e.m_guid = guid;
            e.m_definition = new InternalDefinition(name, type, BuiltInParameter.INVALID);
            e.m_name = name;
            var set = new CategorySet();
            foreach (BuiltInCategory c in categories) set.Insert(Settings.Categories[c]);
            ParameterBindings.Set(e.m_definition, instanceBinding ? (Binding)new InstanceBinding(set) : new TypeBinding(set));
            return e;
        }

        /// <summary>Host's part: a view; activate it with UIApplication.ActivateView.</summary>
        public View AddView(string name, ViewType viewType)
        {
            View v = AddElement(viewType == ViewType.ThreeD ? new View3D() : new View(), null);
            v.m_name = name;
            v.m_viewType = viewType;
            return v;
        }

        // Called after a synchronisation: everything local is now in central.
        internal void MarkSynchronized()
        {
            foreach (int k in m_centralStatus.Keys.ToList())
                if (m_centralStatus[k] == ModelUpdatesStatus.NotYetInCentral) m_centralStatus[k] = ModelUpdatesStatus.CurrentWithCentral;
        }

        internal void RaiseDocumentChanged(ICollection<ElementId> added, ICollection<ElementId> modified, ICollection<ElementId> deleted, UndoOperation op)
        {
            m_readOnlyDepth++;
            try
            {
                Application.ControlledApplication.OnDocumentChanged(new DocumentChangedEventArgs(this, added, modified, deleted, op));
            }
            finally { m_readOnlyDepth--; }
        }
    }

    /// <summary>A transaction: records the changes, runs updaters and raises DocumentChanged on commit, undoes them on rollback.</summary>
    public class Transaction : IDisposable
    {
        private readonly Document m_doc;
        private TransactionStatus m_status = TransactionStatus.Uninitialized;

        private readonly List<int> m_added = new List<int>();
        private readonly HashSet<int> m_addedSet = new HashSet<int>();
        private readonly List<int> m_modified = new List<int>();
        private readonly Dictionary<int, object[]> m_before = new Dictionary<int, object[]>();
        private readonly List<Element> m_deleted = new List<Element>();
        // Every change in order, with the updater that made it (null: not an updater).
        internal readonly List<Tuple<int, bool, IUpdater>> m_log = new List<Tuple<int, bool, IUpdater>>();

        public Transaction(Document document, string name)
        {
            m_doc = document;
            Name = name;
        }

        internal string Name { get; private set; }


        public TransactionStatus Start()
        {
            if (m_status != TransactionStatus.Uninitialized)
                throw new InvalidOperationException("The transaction has already been started.");
            if (m_doc.m_transaction != null)
                throw new InvalidOperationException("Another transaction is already open in the document.");
            if (m_doc.IsReadOnly || m_doc.m_readOnlyDepth > 0)
                throw new InvalidOperationException("Starting a transaction is not permitted in this context.");
            m_doc.m_transaction = this;
            m_status = TransactionStatus.Started;
            return m_status;
        }

        public TransactionStatus Commit()
        {
            if (m_status != TransactionStatus.Started)
                throw new InvalidOperationException("The transaction has not been started.");
            try
            {
                UpdaterRegistry.RunUpdaters(m_doc, this);
            }
            catch (Exception ex)
            {
                m_doc.Application.ReportedExceptions.Add(ex);
                return RollBack();
            }
            m_doc.m_transaction = null;
            m_status = TransactionStatus.Committed;

            var deletedIds = new HashSet<int>(m_deleted.Select(e => e.Id.IntegerValue));
            var added = m_added.Where(i => !deletedIds.Contains(i)).Select(i => new ElementId(i)).ToList();
            var modified = m_modified.Where(i => !deletedIds.Contains(i)).Select(i => new ElementId(i)).ToList();
            var deleted = m_deleted.Where(e => !m_addedSet.Contains(e.Id.IntegerValue)).Select(e => e.Id).ToList();
            if (added.Count + modified.Count + deleted.Count > 0)
                m_doc.RaiseDocumentChanged(added, modified, deleted, UndoOperation.TransactionCommitted);
            return m_status;
        }

        /// <summary>
        /// RollBack is internal in this stub but public in Revit, so add-in code that calls it
        /// directly does not compile here; it is reached only through Dispose on a started
        /// transaction or through a failing updater in Commit.
        /// </summary>
        internal TransactionStatus RollBack()
        {
            if (m_status != TransactionStatus.Started)
                throw new InvalidOperationException("The transaction has not been started.");
            // Undo in reverse: put deleted elements back, drop added ones, restore the state of modified ones.
            foreach (Element e in m_deleted) m_doc.PutBack(e);
            foreach (int id in m_added) { Element e = m_doc.GetElement(new ElementId(id)); if (e != null) m_doc.TakeOut(e); m_doc.m_centralStatus.Remove(id); }
            foreach (var kv in m_before) { Element e = m_doc.GetElement(new ElementId(kv.Key)); if (e != null) e.Restore(kv.Value); }
            m_doc.m_transaction = null;
            m_status = TransactionStatus.RolledBack;
            return m_status;
        }

        public void Dispose()
        {
            if (m_status == TransactionStatus.Started)
                RollBack();
        }

        internal void RecordAdded(Element e)
        {
            m_added.Add(e.Id.IntegerValue);
            m_addedSet.Add(e.Id.IntegerValue);
            m_log.Add(Tuple.Create(e.Id.IntegerValue, true, m_doc.m_runningUpdater));
        }

        internal void RecordModified(Element e)
        {
            int id = e.Id.IntegerValue;
            if (m_addedSet.Contains(id)) return;
            if (!m_before.ContainsKey(id))
            {
                m_before[id] = e.Capture();
                m_modified.Add(id);
            }
            m_log.Add(Tuple.Create(id, false, m_doc.m_runningUpdater));
        }

        internal void RecordDeleted(Element e)
        {
            if (!m_addedSet.Contains(e.Id.IntegerValue) && !m_before.ContainsKey(e.Id.IntegerValue))
                m_before[e.Id.IntegerValue] = e.Capture();
            m_deleted.Add(e);
        }

        internal bool WasAdded(int id) { return m_addedSet.Contains(id); }
    }

    // ---------------- updaters ----------------

    public enum ChangePriority { MEPAccessoriesFittingsSegmentsWires }

    public class AddInId
    {
        // Host's part: the add-in's id (UIControlledApplication.ActiveAddInId).
        public AddInId(Guid val) { Guid = val; }
        internal Guid Guid { get; private set; }
    }

    public class UpdaterId
    {
        public UpdaterId(AddInId addInId, Guid updaterGuid) { AddInId = addInId; Guid = updaterGuid; }
        internal AddInId AddInId { get; private set; }
        internal Guid Guid { get; private set; }
        /// <summary>
        /// Equality compares only the updater GUID and ignores the AddInId, whereas Revit
        /// identifies an updater by the pair of add-in id and GUID.
        /// </summary>
        public override bool Equals(object obj) { var o = obj as UpdaterId; return o != null && o.Guid == Guid; }
        public override int GetHashCode() { return Guid.GetHashCode(); }
    }

    public interface IUpdater
    {
        void Execute(UpdaterData data);
        string GetAdditionalInformation();
        ChangePriority GetChangePriority();
        UpdaterId GetUpdaterId();
        string GetUpdaterName();
    }

    /// <summary>What one updater is told: the document and the added elements matching its triggers.</summary>
    public class UpdaterData
    {
        private readonly Document m_doc;
        private readonly List<ElementId> m_added;
        /// <summary>
        /// This stub gives an updater only the ids of added elements; Revit's UpdaterData also
        /// offers GetModifiedElementIds, GetDeletedElementIds and IsChangeTriggered, so here a
        /// modification can trigger an updater but cannot be read from the data.
        /// </summary>
        internal UpdaterData(Document doc, List<ElementId> added) { m_doc = doc; m_added = added; }
        public Document GetDocument() { return m_doc; }
        public ICollection<ElementId> GetAddedElementIds() { return new List<ElementId>(m_added); }
    }

    /// <summary>The session's updaters and their triggers. Updaters run inside the committing transaction.</summary>
    public static class UpdaterRegistry
    {
        private class Entry
        {
            public IUpdater Updater;
            public readonly List<Tuple<ElementFilter, ChangeType>> Triggers = new List<Tuple<ElementFilter, ChangeType>>();
        }

        private static readonly List<Entry> s_entries = new List<Entry>();

        public static void RegisterUpdater(IUpdater updater)
        {
            if (IsUpdaterRegistered(updater.GetUpdaterId()))
                throw new ArgumentException("The updater is already registered.");
            s_entries.Add(new Entry { Updater = updater });
        }

        /// <summary>
        /// IsUpdaterRegistered is internal here, while Revit exposes it publicly.
        /// </summary>
        internal static bool IsUpdaterRegistered(UpdaterId id) { return s_entries.Any(e => e.Updater.GetUpdaterId().Equals(id)); }

        public static void UnregisterUpdater(UpdaterId id)
        {
            if (!IsUpdaterRegistered(id))
                throw new ArgumentException("The updater is not registered.");
            s_entries.RemoveAll(e => e.Updater.GetUpdaterId().Equals(id));
        }

        public static void AddTrigger(UpdaterId id, ElementFilter filter, ChangeType change)
        {
            Entry entry = s_entries.FirstOrDefault(e => e.Updater.GetUpdaterId().Equals(id));
            if (entry == null)
                throw new ArgumentException("The updater is not registered.");
            entry.Triggers.Add(Tuple.Create(filter, change));
        }

        // Runs each updater once, in priority order; it sees the changes made so far, except its own.
        internal static void RunUpdaters(Document doc, Transaction t)
        {
            foreach (Entry entry in s_entries.OrderBy(e => (int)e.Updater.GetChangePriority()).ToList())
            {
                var added = new List<ElementId>();
                bool triggered = false;
                foreach (var change in t.m_log.ToList())
                {
                    if (change.Item3 == entry.Updater) continue;
                    Element e = doc.GetElement(new ElementId(change.Item1));
                    if (e == null) continue;
                    bool isAdded = t.WasAdded(change.Item1);
                    foreach (var trig in entry.Triggers)
                    {
                        if (trig.Item2.Addition != isAdded || !trig.Item1.Passes(e)) continue;
                        triggered = true;
                        if (isAdded && !added.Contains(e.Id)) added.Add(e.Id);
                    }
                }
                if (!triggered) continue;
                doc.m_runningUpdater = entry.Updater;
                try { entry.Updater.Execute(new UpdaterData(doc, added)); }
                finally { doc.m_runningUpdater = null; }
            }
        }
    }

    // ---------------- failures ----------------

    public enum FailureSeverity { Warning }

    public class FailureDefinitionId
    {
        public FailureDefinitionId(Guid guid) { Guid = guid; }
        internal Guid Guid { get; private set; }
        public override bool Equals(object obj) { var o = obj as FailureDefinitionId; return o != null && o.Guid == Guid; }
        public override int GetHashCode() { return Guid.GetHashCode(); }
    }

    public class FailureDefinition
    {
        private static readonly Dictionary<Guid, FailureDefinition> s_registry = new Dictionary<Guid, FailureDefinition>();

        private FailureDefinition() { }

        public static FailureDefinition CreateFailureDefinition(FailureDefinitionId id, FailureSeverity severity, string messageString)
        {
            if (s_registry.ContainsKey(id.Guid))
                throw new ArgumentException("A failure definition with this id already exists.");
            // The severity and message string are discarded, whereas Revit keeps them on the
            // definition and uses them for the failure shown to the user.
            var d = new FailureDefinition();
            s_registry[id.Guid] = d;
            return d;
        }

        internal static FailureDefinition Find(FailureDefinitionId id)
        {
            FailureDefinition d;
            return id != null && s_registry.TryGetValue(id.Guid, out d) ? d : null;
        }
    }

    public class FailureMessage
    {
        public FailureMessage(FailureDefinitionId id)
        {
            if (FailureDefinition.Find(id) == null)
                throw new ArgumentException("No failure definition is registered with this id.");
        }
    }

    public class FailureMessageKey
    {
        internal FailureMessageKey() { }
    }

    // ---------------- copying between documents ----------------

    public enum DuplicateTypeAction { UseDestinationTypes, Abort }

    public class DuplicateTypeNamesHandlerArgs
    {
        internal DuplicateTypeNamesHandlerArgs(Document document) { Document = document; }
        internal Document Document { get; private set; }
    }

    public interface IDuplicateTypeNamesHandler
    {
        DuplicateTypeAction OnDuplicateTypeNamesFound(DuplicateTypeNamesHandlerArgs args);
    }

    public class CopyPasteOptions
    {
        public CopyPasteOptions() { }
        internal IDuplicateTypeNamesHandler Handler { get; private set; }
        public void SetDuplicateTypeNamesHandler(IDuplicateTypeNamesHandler handler) { Handler = handler; }
    }

    public static class ElementTransformUtils
    {
        /// <summary>
        /// Copies the elements (with the types and families they rest on) into the destination document,
        /// with their parameters and entities. Types, families and shared parameters that the destination
        /// already has by name (by GUID for shared parameters) are handed to the duplicate-type handler:
        /// UseDestinationTypes keeps the destination's and copies no duplicate; Abort cancels the copy.
        /// Returns the ids in the destination of the copied elements: the new ones, and for those kept by
        /// UseDestinationTypes the destination's own.
        /// </summary>
        public static ICollection<ElementId> CopyElements(Document sourceDocument, ICollection<ElementId> elementsToCopy,
            Document destinationDocument, Transform transform, CopyPasteOptions options)
        {
            if (sourceDocument == destinationDocument)
                throw new ArgumentException("The source and destination documents must differ.");
            destinationDocument.RequireModifiable();

            var order = new List<Element>();
            foreach (ElementId id in elementsToCopy)
            {
                Element e = sourceDocument.GetElement(id);
                if (e == null) throw new ArgumentException("The element " + id + " does not exist in the source document.");
                AddWithDependencies(e, order);
            }

            var map = new Dictionary<Element, Element>();
            var duplicates = new List<ElementId>();
            foreach (Element e in order)
            {
                Element existing = FindDuplicate(e, destinationDocument);
                if (existing != null) { map[e] = existing; duplicates.Add(existing.Id); }
            }
            if (duplicates.Count > 0)
            {
                DuplicateTypeAction action = options != null && options.Handler != null
                    ? options.Handler.OnDuplicateTypeNamesFound(new DuplicateTypeNamesHandlerArgs(destinationDocument))
                    : DuplicateTypeAction.UseDestinationTypes;
                if (action == DuplicateTypeAction.Abort)
                    throw new OperationCanceledException("The copy was cancelled because of duplicate type names.");
            }

            var result = new List<ElementId>();
            foreach (Element e in order)
            {
                if (!map.ContainsKey(e))
                    map[e] = CopyOne(e, destinationDocument, map);
                result.Add(map[e].Id);
            }
            return result;
        }

        private static void AddWithDependencies(Element e, List<Element> order)
        {
            if (order.Contains(e)) return;
            if (e is FamilySymbol && ((FamilySymbol)e).m_family != null) AddWithDependencies(((FamilySymbol)e).m_family, order);
            if (e is FamilyInstance && ((FamilyInstance)e).m_symbol != null) AddWithDependencies(((FamilyInstance)e).m_symbol, order);
            if (e is Pipe && ((Pipe)e).m_pipeType != null) AddWithDependencies(((Pipe)e).m_pipeType, order);
            order.Add(e);
        }

        private static Element FindDuplicate(Element e, Document dest)
        {
            if (e is SharedParameterElement)
                return SharedParameterElement.Lookup(dest, ((SharedParameterElement)e).m_guid);
            if (e is Family)
                return dest.AllElements().OfType<Family>().FirstOrDefault(f => f.Name == e.Name);
            if (e is FamilySymbol)
            {
                var fs = (FamilySymbol)e;
                return dest.AllElements().OfType<FamilySymbol>().FirstOrDefault(s => s.Name == fs.Name && s.FamilyName == fs.FamilyName);
            }
            if (e is ElementType)
                return dest.AllElements().Where(x => x.GetType() == e.GetType()).FirstOrDefault(x => x.Name == e.Name);
            return null;
        }

        private static Element CopyOne(Element e, Document dest, Dictionary<Element, Element> map)
        {
            // The transform argument is never used, whereas Revit applies it to the copied
            // elements.
            Element c = dest.AddElement(e.NewOfSameKind(), null);
            c.m_name = e.m_name;
            c.m_category = e.m_category == null ? null : dest.Settings.Categories[e.m_category.BuiltInCategory];
            c.m_entities = e.m_entities.ToDictionary(kv => kv.Key, kv => kv.Value.Copy());
            foreach (var kv in e.m_builtIn)
            {
                Parameter p = kv.Value;
                Parameter q = c.AddParameter(kv.Key, p.Definition.Name, p.Definition.ParameterType, p.m_hasValue ? p.m_value : null, p.IsReadOnly);
            }
            foreach (var kv in e.m_shared)
            {
                if (!kv.Value.m_hasValue) continue;
                var spe = SharedParameterElement.Lookup(dest, kv.Key);
                if (spe == null) continue;
                Parameter q = c.get_Parameter(kv.Key);
                if (q != null) { q.m_value = kv.Value.m_value; q.m_hasValue = true; }
            }
            Func<Element, Element> mapped = x => x == null ? null : (map.ContainsKey(x) ? map[x] : null);
            if (e is Family) { var f = (Family)c; f.m_familyCategory = ((Family)e).m_familyCategory == null ? null : dest.Settings.Categories[((Family)e).m_familyCategory.BuiltInCategory]; f.m_partType = ((Family)e).m_partType; }
            if (e is FamilySymbol) ((FamilySymbol)c).m_family = (Family)mapped(((FamilySymbol)e).m_family);
            if (e is FamilyInstance)
            {
                var fi = (FamilyInstance)c;
                fi.m_symbol = (FamilySymbol)mapped(((FamilyInstance)e).m_symbol);
                fi.m_mepModel = new MEPModel(fi, ((FamilyInstance)e).m_mepModel == null ? 0 : ((FamilyInstance)e).m_mepModel.ConnectorManager.m_connectors.Count);
            }
            if (e is Pipe) { ((Pipe)c).m_pipeType = (PipeType)mapped(((Pipe)e).m_pipeType); ((Pipe)c).m_connectorManager = new ConnectorManager(c, 2, false); }
            if (e is MEPSystemType) ((MEPSystemType)c).m_classification = ((MEPSystemType)e).m_classification;
            if (e is View) ((View)c).m_viewType = ((View)e).m_viewType;
            if (e is SharedParameterElement)
            {
                var s = (SharedParameterElement)e;
                var t = (SharedParameterElement)c;
                t.m_guid = s.m_guid;
                t.m_definition = new InternalDefinition(s.m_definition.Name, s.m_definition.ParameterType, BuiltInParameter.INVALID);
                var binding = s.Document.ParameterBindings[s.m_definition] as ElementBinding;
                if (binding != null)
                {
                    var set = new CategorySet();
                    foreach (Category cat in binding.Categories) set.Insert(dest.Settings.Categories[cat.BuiltInCategory]);
                    dest.ParameterBindings.Set(t.m_definition, binding is InstanceBinding ? (Binding)new InstanceBinding(set) : new TypeBinding(set));
                }
            }
            return c;
        }
    }

    // ---------------- worksharing ----------------

    public static class WorksharingUtils
    {
        /// <summary>Checks the elements out to the user; returns those the user now owns.</summary>
        public static ICollection<ElementId> CheckoutElements(Document document, ICollection<ElementId> elementIds)
        {
            if (!document.IsWorkshared)
                throw new ArgumentException("The document is not workshared.");
            var owned = new List<ElementId>();
            foreach (ElementId id in elementIds)
            {
                // Every existing element is reported as owned, with no check of ownership by other
                // users, whereas Revit cannot check out elements that another user owns.
                if (document.GetElement(id) != null) owned.Add(id);
            }
            return owned;
        }

        public static ModelUpdatesStatus GetModelUpdatesStatus(Document document, ElementId elementId)
        {
            if (!document.IsWorkshared)
                throw new ArgumentException("The document is not workshared.");
            ModelUpdatesStatus st;
            if (document.m_centralStatus.TryGetValue(elementId.IntegerValue, out st)) return st;
            return ModelUpdatesStatus.CurrentWithCentral;
        }
    }
}
