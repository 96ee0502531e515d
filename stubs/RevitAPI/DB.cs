// Stand-in for the Revit host API (Autodesk.Revit.DB): ids, categories, elements, parameters, connectors.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.DB.Plumbing;

namespace Autodesk.Revit.DB
{
    public enum BuiltInCategory
    {
        INVALID = -1,
        OST_MechanicalEquipment = -2001140,
        OST_PlumbingFixtures = -2001160,
        OST_PipingSystem = -2008043,
        OST_PipeCurves = -2008044,
        OST_PipeFitting = -2008049,
        OST_PipeAccessory = -2008055,
    }

    // The numbers are the stand-in's own; only the names matter to the add-in.
    public enum BuiltInParameter
    {
        INVALID = -1,
        ALL_MODEL_FAMILY_NAME = -1000101,
        ALL_MODEL_TYPE_NAME = -1000102,
        FAMILY_CONTENT_PART_TYPE = -1000103,
        RBS_CALCULATED_SIZE = -1000104,
        RBS_PIPE_CONNECTOR_SYSTEM_CLASSIFICATION_PARAM = -1000105,
        RBS_REFERENCE_INSULATION_THICKNESS = -1000106,
        RBS_REFERENCE_INSULATION_TYPE = -1000107,
    }

    public enum StorageType { None, Integer, Double, String, ElementId }

    public enum ParameterType { Text, Integer, Number, Length }

    public enum PartType { Undefined, Elbow, Tee }

    public enum Domain { DomainPiping }

    [Flags]
    public enum ConnectorType
    {
        End = 1, Physical = 19,
    }

    public enum MEPSystemClassification { OtherPipe }

    public enum ViewType
    {
        FloorPlan, CeilingPlan, Elevation, ThreeD, ProjectBrowser,
        EngineeringPlan, AreaPlan, Section, Detail,
    }

    /// <summary>An element id: value semantics by its integer.</summary>
    public sealed class ElementId : IEquatable<ElementId>
    {
        private readonly int m_value;

        /// <summary>
        /// The integer constructor is internal in this stub, so only categories, built-in
        /// parameters and the stub itself make ids, whereas Revit's ElementId has a public
        /// constructor taking an integer.
        /// </summary>
        internal ElementId(int id) { m_value = id; }
        public ElementId(BuiltInCategory category) { m_value = (int)category; }
        public ElementId(BuiltInParameter parameter) { m_value = (int)parameter; }

        public static ElementId InvalidElementId { get { return new ElementId(-1); } }

        public int IntegerValue { get { return m_value; } }

        public bool Equals(ElementId other) { return !ReferenceEquals(other, null) && other.m_value == m_value; }
        public override bool Equals(object obj) { return Equals(obj as ElementId); }
        public override int GetHashCode() { return m_value; }
        public override string ToString() { return m_value.ToString(); }

        public static bool operator ==(ElementId a, ElementId b)
        {
            if (ReferenceEquals(a, null)) return ReferenceEquals(b, null);
            return a.Equals(b);
        }
        public static bool operator !=(ElementId a, ElementId b) { return !(a == b); }
    }

    public class Category
    {
        internal Category(BuiltInCategory bic, string name) { Id = new ElementId(bic); Name = name; BuiltInCategory = bic; }
        public ElementId Id { get; private set; }
        /// <summary>
        /// Name is internal here, while Revit's Category exposes its name publicly; code outside
        /// this assembly can only compare categories by Id.
        /// </summary>
        internal string Name { get; private set; }
        internal BuiltInCategory BuiltInCategory { get; private set; }
    }

    /// <summary>The document's categories.</summary>
    public class Categories
    {
        private readonly Dictionary<BuiltInCategory, Category> m_cats = new Dictionary<BuiltInCategory, Category>();

        public Category this[BuiltInCategory category]
        {
            get
            {
                if (category == BuiltInCategory.INVALID) return null;
                Category c;
                if (!m_cats.TryGetValue(category, out c))
                {
                    c = new Category(category, NameOf(category));
                    m_cats[category] = c;
                }
                return c;
            }
        }

        private static string NameOf(BuiltInCategory c)
        {
            switch (c)
            {
                case BuiltInCategory.OST_MechanicalEquipment: return "Mechanical Equipment";
                case BuiltInCategory.OST_PlumbingFixtures: return "Plumbing Fixtures";
                case BuiltInCategory.OST_PipingSystem: return "Piping Systems";
                case BuiltInCategory.OST_PipeCurves: return "Pipes";
                case BuiltInCategory.OST_PipeFitting: return "Pipe Fittings";
                case BuiltInCategory.OST_PipeAccessory: return "Pipe Accessories";
                default: return c.ToString();
            }
        }
    }

    public class Settings
    {
        internal Settings() { Categories = new Categories(); }
        public Categories Categories { get; private set; }
    }

    public class CategorySet : IEnumerable
    {
        private readonly List<Category> m_items = new List<Category>();
        // Host's part: the set IExternalCommandAvailability.IsCommandAvailable is given.
        public CategorySet() { }
        public bool Contains(Category category) { return category != null && m_items.Any(c => c.Id == category.Id); }
        /// <summary>
        /// Insert is internal in this stub, unlike Revit's CategorySet, whose Insert is public, so
        /// code outside cannot fill a set. A null category, or one already present by Id, is
        /// refused with false.
        /// </summary>
        internal bool Insert(Category category) { if (category == null || Contains(category)) return false; m_items.Add(category); return true; }
        public IEnumerator GetEnumerator() { return m_items.ToList().GetEnumerator(); }
    }

    public class ElementSet : IEnumerable
    {
        private readonly List<Element> m_items = new List<Element>();
        /// <summary>
        /// The constructor and Insert are internal in this stub, while Revit lets code create an
        /// ElementSet and insert elements itself. Membership here is decided by document and Id.
        /// </summary>
        internal ElementSet() { }
        public bool Contains(Element element) { return element != null && m_items.Any(e => e.Document == element.Document && e.Id == element.Id); }
        internal bool Insert(Element element) { if (element == null || Contains(element)) return false; m_items.Add(element); return true; }
        public IEnumerator GetEnumerator() { return m_items.ToList().GetEnumerator(); }
    }

    public class ParameterSet : IEnumerable
    {
        private readonly List<Parameter> m_items;
        internal ParameterSet(IEnumerable<Parameter> items) { m_items = items.ToList(); }
        public IEnumerator GetEnumerator() { return m_items.GetEnumerator(); }
    }

    public abstract class Definition
    {
        public abstract string Name { get; }
        public abstract ParameterType ParameterType { get; }
    }

    public class InternalDefinition : Definition
    {
        private readonly string m_name;
        private readonly ParameterType m_type;
        internal InternalDefinition(string name, ParameterType type, BuiltInParameter bip) { m_name = name; m_type = type; BuiltInParameter = bip; }
        public override string Name { get { return m_name; } }
        public override ParameterType ParameterType { get { return m_type; } }
        /// <summary>
        /// Internal here, unlike Revit's InternalDefinition, whose BuiltInParameter property is
        /// public.
        /// </summary>
        internal BuiltInParameter BuiltInParameter { get; private set; }
        internal StorageType StorageType { get { return StorageOf(m_type); } }

        internal static StorageType StorageOf(ParameterType type)
        {
            switch (type)
            {
                case ParameterType.Text: return StorageType.String;
                case ParameterType.Integer: return StorageType.Integer;
                case ParameterType.Number:
                case ParameterType.Length: return StorageType.Double;
                default: return StorageType.None;
            }
        }
    }

    /// <summary>A parameter of an element: a value of one storage type, possibly none yet.</summary>
    public class Parameter
    {
        private readonly Func<object> m_computed;
        internal object m_value;
        internal bool m_hasValue;

        internal Parameter(Element owner, InternalDefinition definition, StorageType storage, bool readOnly, Func<object> computed = null)
        {
            Element = owner;
            m_definition = definition;
            StorageType = storage;
            IsReadOnly = readOnly || computed != null;
            m_computed = computed;
        }

        private readonly InternalDefinition m_definition;
        public Definition Definition { get { return m_definition; } }
        public StorageType StorageType { get; private set; }
        public bool IsReadOnly { get; private set; }
        internal Element Element { get; private set; }

        internal object Value { get { return m_computed != null ? m_computed() : (m_hasValue ? m_value : null); } }

        public bool HasValue { get { return m_computed != null ? m_computed() != null : m_hasValue; } }

        public string AsString() { return StorageType == StorageType.String ? Value as string : null; }
        public double AsDouble() { return StorageType == StorageType.Double && HasValue ? (double)Value : 0.0; }
        public int AsInteger() { return StorageType == StorageType.Integer && HasValue ? (int)Value : 0; }
        public ElementId AsElementId() { return StorageType == StorageType.ElementId && HasValue ? (ElementId)Value : ElementId.InvalidElementId; }

        /// <summary>
        /// Only string and double setters exist in this stub. Revit's Parameter also has Set
        /// overloads for integers and element ids, so integer and id parameters cannot be set
        /// through this class.
        /// </summary>
        public bool Set(string value) { return SetChecked(StorageType.String, value); }
        public bool Set(double value) { return SetChecked(StorageType.Double, value); }

        private bool SetChecked(StorageType kind, object value)
        {
            if (IsReadOnly)
                throw new InvalidOperationException("The parameter '" + Definition.Name + "' is read-only.");
            if (kind != StorageType)
                return false;
            Element.Document.BeforeChange(Element, true);
            m_value = value;
            m_hasValue = true;
            return true;
        }

        // Host's part (no transaction needed outside one): gives the parameter a value, or none for null.
        internal void HostSet(object value)
        {
            Element.Document.BeforeChange(Element, false);
            m_value = value;
            m_hasValue = value != null;
        }
    }

    public class XYZ
    {
        public XYZ(double x, double y, double z) { X = x; Y = y; Z = z; }
        /// <summary>
        /// X, Y and Z, like Zero below, are internal in this stub, whereas Revit's XYZ exposes them
        /// publicly; code outside can only combine vectors through the public methods.
        /// </summary>
        internal double X { get; private set; }
        internal double Y { get; private set; }
        internal double Z { get; private set; }
        internal static XYZ Zero { get { return new XYZ(0, 0, 0); } }
        internal double GetLength() { return Math.Sqrt(X * X + Y * Y + Z * Z); }
        public XYZ Subtract(XYZ o) { return new XYZ(X - o.X, Y - o.Y, Z - o.Z); }
        public XYZ Normalize() { double l = GetLength(); return l < 1e-9 ? new XYZ(0, 0, 0) : new XYZ(X / l, Y / l, Z / l); }
        public double DotProduct(XYZ o) { return X * o.X + Y * o.Y + Z * o.Z; }
        public bool IsZeroLength() { return GetLength() < 1e-9; }
        public bool IsAlmostEqualTo(XYZ o, double tolerance) { return Subtract(o).GetLength() <= tolerance; }
        public static XYZ operator *(XYZ v, double s) { return new XYZ(v.X * s, v.Y * s, v.Z * s); }
    }

    public class Transform
    {
        /// <summary>
        /// Carries no data and offers only Identity, unlike Revit's Transform, which holds an
        /// origin and basis vectors and can transform points.
        /// </summary>
        private Transform() { }
        public static Transform Identity { get { return new Transform(); } }
    }

    public class Reference
    {
        internal Reference(Element element) { ElementId = element.Id; }
        public ElementId ElementId { get; private set; }
    }

    /// <summary>A change kind an updater trigger listens for.</summary>
    public class ChangeType
    {
        internal readonly bool Addition;
        internal ChangeType(bool addition) { Addition = addition; }
    }

    // ---------------- elements ----------------

    /// <summary>An element of a document: id, name, category, parameters, extensible-storage entities.</summary>
    public class Element
    {
        internal readonly Dictionary<BuiltInParameter, Parameter> m_builtIn = new Dictionary<BuiltInParameter, Parameter>();
        internal readonly Dictionary<Guid, Parameter> m_shared = new Dictionary<Guid, Parameter>();
        internal Dictionary<Guid, Entity> m_entities = new Dictionary<Guid, Entity>();
        internal string m_name = string.Empty;
        internal Category m_category;

        internal Element() { }

        internal Document Document { get; set; }
        public ElementId Id { get; internal set; }

        /// <summary>Host's part may set it (tracked like any change).</summary>
        public virtual string Name
        {
            get { return m_name; }
            set { Document.BeforeChange(this, false); m_name = value ?? string.Empty; }
        }

        public Category Category { get { return m_category; } }

        public static ChangeType GetChangeTypeAny() { return new ChangeType(false); }
        public static ChangeType GetChangeTypeElementAddition() { return new ChangeType(true); }

        public Parameter get_Parameter(BuiltInParameter parameterId)
        {
            Parameter p;
            if (m_builtIn.TryGetValue(parameterId, out p)) return p;
            return ComputedParameter(parameterId);
        }

        public Parameter get_Parameter(Guid guid)
        {
            Parameter p;
            if (m_shared.TryGetValue(guid, out p)) return p;
            // A shared parameter bound to this element's category appears on it, valueless.
            SharedParameterElement spe = SharedParameterElement.Lookup(Document, guid);
            if (spe == null || m_category == null) return null;
            ElementBinding binding = Document.ParameterBindings[spe.GetDefinition()] as ElementBinding;
            if (binding == null || !binding.Categories.Contains(m_category)) return null;
            if ((binding is InstanceBinding) == (this is ElementType)) return null;
            InternalDefinition def = spe.GetDefinition();
            p = new Parameter(this, def, def.StorageType, false);
            m_shared[guid] = p;
            return p;
        }

        public ParameterSet Parameters
        {
            get
            {
                var all = m_builtIn.Values.Concat(m_shared.Values).ToList();
                foreach (BuiltInParameter bip in new[] { BuiltInParameter.ALL_MODEL_TYPE_NAME, BuiltInParameter.ALL_MODEL_FAMILY_NAME, BuiltInParameter.FAMILY_CONTENT_PART_TYPE })
                {
                    if (!m_builtIn.ContainsKey(bip)) { var c = ComputedParameter(bip); if (c != null) all.Add(c); }
                }
                return new ParameterSet(all);
            }
        }

        public Entity GetEntity(Schema schema)
        {
            Entity e;
            // A null schema gives a new empty entity here instead of the exception Revit raises
            // for a null argument.
            if (schema != null && m_entities.TryGetValue(schema.GUID, out e))
                return e.Copy();
            return new Entity();
        }

        public void SetEntity(Entity entity)
        {
            if (entity == null || !entity.IsValid())
                throw new ArgumentException("The entity is not valid.");
            Document.BeforeChange(this, true);
            m_entities = new Dictionary<Guid, Entity>(m_entities);
            m_entities[entity.Schema.GUID] = entity.Copy();
        }

        internal bool HasEntity(Guid schemaGuid) { return m_entities.ContainsKey(schemaGuid); }

        // Built-in parameters the element derives from its own data rather than stores.
        internal virtual Parameter ComputedParameter(BuiltInParameter bip) { return null; }

        internal Parameter Computed(BuiltInParameter bip, string name, ParameterType type, Func<object> value)
        {
            return new Parameter(this, new InternalDefinition(name, type, bip), InternalDefinition.StorageOf(type), true, value);
        }

        internal virtual ConnectorManager GetConnectorManager() { return null; }

        // Gives the element a built-in parameter (replacing any), with a value or none (null).
        internal Parameter AddParameter(BuiltInParameter parameterId, string name, ParameterType type, object value, bool isReadOnly = false)
        {
            Document.BeforeChange(this, false);
            var def = new InternalDefinition(name, type, parameterId);
            var p = new Parameter(this, def, def.StorageType, isReadOnly);
            p.m_value = value; p.m_hasValue = value != null;
            m_builtIn[parameterId] = p;
            return p;
        }

        // Host's part: sets a shared parameter bound to the element's category (no transaction needed outside one).
        public void SetParameterValue(Guid guid, object value)
        {
            Parameter p = get_Parameter(guid);
            if (p == null)
                throw new ArgumentException("The element has no parameter " + guid + ".");
            p.HostSet(value);
        }

        // ---- state kept for rollback ----
        internal virtual object[] Capture()
        {
            var values = new Dictionary<Parameter, object[]>();
            foreach (var p in m_builtIn.Values.Concat(m_shared.Values)) values[p] = new object[] { p.m_value, p.m_hasValue };
            ConnectorManager cm = GetConnectorManager();
            var links = cm == null ? null : cm.m_connectors.Select(c => c.m_refs.ToList()).ToList();
            return new object[] {
                m_name, new Dictionary<BuiltInParameter, Parameter>(m_builtIn), new Dictionary<Guid, Parameter>(m_shared),
                values, m_entities, links };
        }

        internal virtual void Restore(object[] s)
        {
            m_name = (string)s[0];
            Refill(m_builtIn, (Dictionary<BuiltInParameter, Parameter>)s[1]);
            Refill(m_shared, (Dictionary<Guid, Parameter>)s[2]);
            foreach (var kv in (Dictionary<Parameter, object[]>)s[3]) { kv.Key.m_value = kv.Value[0]; kv.Key.m_hasValue = (bool)kv.Value[1]; }
            m_entities = (Dictionary<Guid, Entity>)s[4];
            var links = (List<List<Connector>>)s[5];
            ConnectorManager cm = GetConnectorManager();
            if (links != null)
                for (int i = 0; i < links.Count; i++) cm.m_connectors[i].m_refs = links[i];
        }

        private static void Refill<K, V>(Dictionary<K, V> target, Dictionary<K, V> from)
        {
            target.Clear();
            foreach (var kv in from) target[kv.Key] = kv.Value;
        }

        // A fresh element of the same class for ElementTransformUtils.CopyElements.
        internal virtual Element NewOfSameKind() { return (Element)Activator.CreateInstance(GetType(), true); }
    }

    public class ElementType : Element
    {
        internal ElementType() { }
        /// <summary>
        /// FamilyName is internal here and empty for a plain ElementType, whereas Revit's
        /// ElementType makes FamilyName public.
        /// </summary>
        internal virtual string FamilyName { get { return string.Empty; } }

        internal override Parameter ComputedParameter(BuiltInParameter bip)
        {
            if (bip == BuiltInParameter.ALL_MODEL_TYPE_NAME) return Computed(bip, "Type Name", ParameterType.Text, () => Name);
            if (bip == BuiltInParameter.ALL_MODEL_FAMILY_NAME) return Computed(bip, "Family Name", ParameterType.Text, () => FamilyName);
            return null;
        }
    }

    public class Family : Element
    {
        internal Family() { }
        internal Category m_familyCategory;
        internal int m_partType;

        public ElementId FamilyCategoryId { get { return m_familyCategory == null ? ElementId.InvalidElementId : m_familyCategory.Id; } }

        public ISet<ElementId> GetFamilySymbolIds()
        {
            return new HashSet<ElementId>(Document.AllElements().OfType<FamilySymbol>().Where(s => s.m_family == this).Select(s => s.Id));
        }

        internal override Parameter ComputedParameter(BuiltInParameter bip)
        {
            if (bip == BuiltInParameter.FAMILY_CONTENT_PART_TYPE) return Computed(bip, "Part Type", ParameterType.Integer, () => m_partType);
            return null;
        }
    }

    public class FamilySymbol : ElementType
    {
        internal FamilySymbol() { }
        internal Family m_family;

        internal override string FamilyName { get { return m_family == null ? string.Empty : m_family.Name; } }

        internal override Parameter ComputedParameter(BuiltInParameter bip)
        {
            if (bip == BuiltInParameter.FAMILY_CONTENT_PART_TYPE && m_family != null)
                return Computed(bip, "Part Type", ParameterType.Integer, () => m_family.m_partType);
            return base.ComputedParameter(bip);
        }
    }

    public class FamilyInstance : Element
    {
        internal FamilyInstance() { }
        internal FamilySymbol m_symbol;
        internal MEPModel m_mepModel;

        /// <summary>
        /// Read-only in this stub, whereas Revit lets code change an instance's type by setting
        /// Symbol.
        /// </summary>
        public FamilySymbol Symbol { get { return m_symbol; } }
        public MEPModel MEPModel { get { return m_mepModel; } }

        internal override ConnectorManager GetConnectorManager() { return m_mepModel == null ? null : m_mepModel.ConnectorManager; }

        internal override Parameter ComputedParameter(BuiltInParameter bip)
        {
            // The instance reports its type's names (read-only).
            if (bip == BuiltInParameter.ALL_MODEL_TYPE_NAME) return Computed(bip, "Type Name", ParameterType.Text, () => m_symbol == null ? null : m_symbol.Name);
            if (bip == BuiltInParameter.ALL_MODEL_FAMILY_NAME) return Computed(bip, "Family Name", ParameterType.Text, () => m_symbol == null ? null : m_symbol.FamilyName);
            return null;
        }
    }

    public class MEPModel
    {
        internal MEPModel(Element owner, int connectorCount) { ConnectorManager = new ConnectorManager(owner, connectorCount, true); }
        public ConnectorManager ConnectorManager { get; private set; }
    }

    public class MEPCurve : Element
    {
        internal MEPCurve() { }
        internal ConnectorManager m_connectorManager;
        public ConnectorManager ConnectorManager { get { return m_connectorManager; } }
        internal override ConnectorManager GetConnectorManager() { return m_connectorManager; }
    }

    public class MEPSystem : Element
    {
        internal MEPSystem() { }

        // The stand-in's host makes no piping systems: a system holds no elements.
        public ElementSet Elements { get { return new ElementSet(); } }
    }

    public class MEPSystemType : ElementType
    {
        internal MEPSystemType() { }
        internal MEPSystemClassification m_classification;
        public MEPSystemClassification SystemClassification { get { return m_classification; } }
        internal override string FamilyName { get { return "Piping System"; } }
    }

    public class View : Element
    {
        internal View() { }
        internal ViewType m_viewType;
        public ViewType ViewType { get { return m_viewType; } }
    }

    public class View3D : View
    {
        internal View3D() { }
        // The stand-in makes no perspective views.
        public bool IsPerspective { get { return false; } }
    }

    /// <summary>A shared parameter known to the document, by its GUID.</summary>
    public class SharedParameterElement : Element
    {
        internal SharedParameterElement() { }
        internal Guid m_guid;
        internal InternalDefinition m_definition;

        public Guid GuidValue { get { return m_guid; } }

        public InternalDefinition GetDefinition() { return m_definition; }

        public override string Name
        {
            get { return m_definition == null ? base.Name : m_definition.Name; }
            set { base.Name = value; }
        }

        public static SharedParameterElement Lookup(Document document, Guid guid)
        {
            if (document == null) return null;
            return document.AllElements().OfType<SharedParameterElement>().FirstOrDefault(e => e.m_guid == guid);
        }
    }

    public abstract class Binding { }

    public abstract class ElementBinding : Binding
    {
        internal ElementBinding(CategorySet categories) { Categories = categories; }
        public CategorySet Categories { get; private set; }
    }

    public class InstanceBinding : ElementBinding
    {
        internal InstanceBinding(CategorySet categories) : base(categories) { }
    }

    internal class TypeBinding : ElementBinding
    {
        internal TypeBinding(CategorySet categories) : base(categories) { }
    }

    /// <summary>Which definitions are bound to which categories in a document.</summary>
    public class BindingMap
    {
        private readonly Dictionary<Definition, Binding> m_map = new Dictionary<Definition, Binding>();
        internal BindingMap() { }
        public Binding this[Definition definition]
        {
            get { Binding b; return definition != null && m_map.TryGetValue(definition, out b) ? b : null; }
        }
        internal void Set(Definition definition, Binding binding) { m_map[definition] = binding; }
    }

    // ---------------- connectors ----------------

    public class ConnectorSet : IEnumerable
    {
        private readonly List<Connector> m_items;
        internal ConnectorSet(IEnumerable<Connector> items) { m_items = items.ToList(); }
        public int Size { get { return m_items.Count; } }
        public IEnumerator GetEnumerator() { return m_items.GetEnumerator(); }
    }

    public class ConnectorManager
    {
        internal readonly List<Connector> m_connectors = new List<Connector>();

        internal ConnectorManager(Element owner, int count, bool family)
        {
            Owner = owner;
            for (int i = 0; i < count; i++) m_connectors.Add(new Connector(this, i, family));
        }

        internal Element Owner { get; private set; }
        public ConnectorSet Connectors { get { return new ConnectorSet(m_connectors); } }
    }

    /// <summary>A physical piping end of a pipe or family instance; joined connectors list each other.</summary>
    public class Connector
    {
        internal List<Connector> m_refs = new List<Connector>();
        private readonly bool m_family;

        internal Connector(ConnectorManager manager, int index, bool family)
        {
            ConnectorManager = manager;
            Id = index;
            m_family = family;
            // Every stub connector is an End connector in the piping domain at the origin, while
            // Revit reports each connector's own type, domain and location.
            ConnectorType = ConnectorType.End;
            Domain = Domain.DomainPiping;
            Origin = XYZ.Zero;
        }

        /// <summary>
        /// Id is internal in this stub, while Revit's Connector exposes its index publicly; here it
        /// is the connector's position in its manager's list.
        /// </summary>
        internal int Id { get; private set; }
        internal ConnectorManager ConnectorManager { get; private set; }
        public Element Owner { get { return ConnectorManager.Owner; } }
        public ConnectorType ConnectorType { get; private set; }
        public Domain Domain { get; private set; }

        /// <summary>Host's part may set it.</summary>
        public XYZ Origin { get; set; }

        public bool IsConnected { get { return m_refs.Count > 0; } }
        public ConnectorSet AllRefs { get { return new ConnectorSet(m_refs); } }

        public MEPConnectorInfo GetMEPConnectorInfo() { return m_family ? new MEPFamilyConnectorInfo() : null; }

        // Host's part: joins two connectors (tracked like any change when a transaction is open).
        public void ConnectTo(Connector other)
        {
            if (other == null || other == this || m_refs.Contains(other)) return;
            Owner.Document.BeforeChange(Owner, false);
            other.Owner.Document.BeforeChange(other.Owner, false);
            m_refs = new List<Connector>(m_refs) { other };
            other.m_refs = new List<Connector>(other.m_refs) { this };
        }

        // Host's part: separates two joined connectors.
        public void DisconnectFrom(Connector other)
        {
            if (other == null || !m_refs.Contains(other)) return;
            Owner.Document.BeforeChange(Owner, false);
            other.Owner.Document.BeforeChange(other.Owner, false);
            m_refs = m_refs.Where(c => c != other).ToList();
            other.m_refs = other.m_refs.Where(c => c != this).ToList();
        }
    }

    public class MEPConnectorInfo
    {
        internal MEPConnectorInfo() { }
    }

    public class MEPFamilyConnectorInfo : MEPConnectorInfo
    {
        internal MEPFamilyConnectorInfo() { }

        // The stand-in's family connectors declare no parameter values.
        public ParameterValue GetConnectorParameterValue(ElementId parameterId) { return null; }
    }

    public class ParameterValue
    {
        internal ParameterValue() { }
    }

    public class IntegerParameterValue : ParameterValue
    {
        internal IntegerParameterValue() { }
        public int Value { get; private set; }
    }
}
