// Stand-in for the Revit host API (Autodesk.Revit.DB.ExtensibleStorage): schemas, fields, entities, data storage.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB.ExtensibleStorage
{
    public enum AccessLevel { Public }

    internal enum FieldKind { Simple, Array, Map }

    public class Field
    {
        internal Field(Schema schema, string name, FieldKind kind, Type keyType, Type valueType)
        {
            Schema = schema; FieldName = name; Kind = kind; KeyType = keyType; ValueType = valueType;
        }

        internal Schema Schema { get; set; }
        internal string FieldName { get; private set; }
        internal Type KeyType { get; private set; }
        internal Type ValueType { get; private set; }
        internal FieldKind Kind { get; private set; }

        // The exact type Get<T>/Set<T> must be called with.
        internal Type AccessType
        {
            get
            {
                switch (Kind)
                {
                    case FieldKind.Array: return typeof(IList<>).MakeGenericType(ValueType);
                    case FieldKind.Map: return typeof(IDictionary<,>).MakeGenericType(KeyType, ValueType);
                    default: return ValueType;
                }
            }
        }

        internal object DefaultValue()
        {
            switch (Kind)
            {
                case FieldKind.Array: return Activator.CreateInstance(typeof(List<>).MakeGenericType(ValueType));
                case FieldKind.Map: return Activator.CreateInstance(typeof(Dictionary<,>).MakeGenericType(KeyType, ValueType));
                default:
                    if (ValueType == typeof(string)) return string.Empty;
                    if (ValueType == typeof(ElementId)) return ElementId.InvalidElementId;
                    return ValueType.IsValueType ? Activator.CreateInstance(ValueType) : null;
            }
        }

        // A fresh copy of a stored value (containers are copied, simple values are immutable).
        internal object CopyOf(object value)
        {
            switch (Kind)
            {
                case FieldKind.Array: return Activator.CreateInstance(typeof(List<>).MakeGenericType(ValueType), value);
                case FieldKind.Map: return Activator.CreateInstance(typeof(Dictionary<,>).MakeGenericType(KeyType, ValueType), value);
                default: return value;
            }
        }
    }

    public class FieldBuilder
    {
        /// <summary>
        /// This builder records nothing and has no setters, unlike Revit's FieldBuilder, which sets
        /// a field's documentation and units.
        /// </summary>
        internal FieldBuilder() { }
    }

    /// <summary>A schema, registered for the whole session by SchemaBuilder.Finish.</summary>
    public class Schema
    {
        private static readonly Dictionary<Guid, Schema> s_registry = new Dictionary<Guid, Schema>();
        internal readonly List<Field> m_fields = new List<Field>();

        internal Schema(Guid guid) { GUID = guid; }

        public Guid GUID { get; private set; }

        public Field GetField(string name) { return m_fields.FirstOrDefault(f => f.FieldName == name); }

        public static Schema Lookup(Guid guid)
        {
            lock (s_registry)
            {
                Schema s;
                return s_registry.TryGetValue(guid, out s) ? s : null;
            }
        }

        internal static void Register(Schema schema)
        {
            lock (s_registry)
            {
                if (s_registry.ContainsKey(schema.GUID))
                    throw new InvalidOperationException("A schema with this GUID already exists.");
                s_registry[schema.GUID] = schema;
            }
        }
    }

    public class SchemaBuilder
    {
        private readonly Schema m_schema;
        private bool m_finished;

        public SchemaBuilder(Guid guid) { m_schema = new Schema(guid); }

        // The stand-in keeps no access levels, vendor, documentation or name.
        public void SetReadAccessLevel(AccessLevel level) { }
        public void SetWriteAccessLevel(AccessLevel level) { }
        public void SetVendorId(string vendorId) { }
        public void SetDocumentation(string documentation) { }
        public void SetSchemaName(string name) { }

        public FieldBuilder AddSimpleField(string name, Type fieldType) { return Add(name, FieldKind.Simple, null, fieldType); }
        public FieldBuilder AddArrayField(string name, Type fieldType) { return Add(name, FieldKind.Array, null, fieldType); }
        public FieldBuilder AddMapField(string name, Type keyType, Type valueType) { return Add(name, FieldKind.Map, keyType, valueType); }

        private FieldBuilder Add(string name, FieldKind kind, Type keyType, Type valueType)
        {
            if (m_finished) throw new InvalidOperationException("The schema is already finished.");
            if (string.IsNullOrEmpty(name) || m_schema.GetField(name) != null)
                throw new ArgumentException("The field name is empty or already used.");
            var f = new Field(m_schema, name, kind, keyType, valueType);
            m_schema.m_fields.Add(f);
            return new FieldBuilder();
        }

        public Schema Finish()
        {
            if (m_finished) throw new InvalidOperationException("The schema is already finished.");
            Schema.Register(m_schema);
            m_finished = true;
            return m_schema;
        }
    }

    /// <summary>Values for a schema's fields. A copy: it changes an element only through Element.SetEntity.</summary>
    public class Entity
    {
        private readonly Dictionary<string, object> m_values = new Dictionary<string, object>();

        internal Entity() { }

        public Entity(Schema schema)
        {
            if (schema == null) throw new ArgumentNullException("schema");
            Schema = schema;
        }

        internal Schema Schema { get; private set; }

        public bool IsValid() { return Schema != null; }

        /// <summary>
        /// In this stub Get&lt;T&gt;(Field) works for every field type, whereas Revit requires the
        /// overload that takes a unit for fields holding floating-point or XYZ values.
        /// </summary>
        public T Get<T>(Field field) { return (T)GetValue(Check(field, typeof(T))); }

        public void Set<T>(Field field, T value) { SetValue(Check(field, typeof(T)), value); }
        public void Set<T>(string fieldName, T value) { Set<T>(FieldByName(fieldName), value); }

        public void Clear(string fieldName) { m_values.Remove(FieldByName(fieldName).FieldName); }

        internal Entity Copy()
        {
            var e = new Entity { Schema = Schema };
            foreach (var kv in m_values) e.m_values[kv.Key] = Schema.GetField(kv.Key).CopyOf(kv.Value);
            return e;
        }

        private Field FieldByName(string name)
        {
            if (!IsValid()) throw new InvalidOperationException("The entity is not valid.");
            Field f = Schema.GetField(name);
            if (f == null) throw new ArgumentException("The schema has no field '" + name + "'.");
            return f;
        }

        private Field Check(Field field, Type requested)
        {
            if (!IsValid()) throw new InvalidOperationException("The entity is not valid.");
            if (field == null) throw new ArgumentNullException("field");
            if (field.Schema != Schema) throw new ArgumentException("The field belongs to another schema.");
            if (requested != null && requested != field.AccessType)
                throw new ArgumentException("The field '" + field.FieldName + "' holds " + field.AccessType + ", not " + requested + ".");
            return field;
        }

        private object GetValue(Field field)
        {
            object v;
            return m_values.TryGetValue(field.FieldName, out v) ? field.CopyOf(v) : field.DefaultValue();
        }

        private void SetValue(Field field, object value)
        {
            if (value == null)
            {
                // A null string is kept as the empty string; a missing container is refused.
                if (field.Kind == FieldKind.Simple && field.ValueType == typeof(string)) value = string.Empty;
                else throw new ArgumentNullException("value");
            }
            m_values[field.FieldName] = field.CopyOf(value);
        }
    }

    /// <summary>An element that only carries entities; it has no category.</summary>
    public class DataStorage : Element
    {
        internal DataStorage() { }

        public static DataStorage Create(Document document)
        {
            document.RequireModifiable();
            return document.AddElement(new DataStorage(), null);
        }
    }

    /// <summary>Passes the elements that carry a valid entity of the schema.</summary>
    public class ExtensibleStorageFilter : ElementFilter
    {
        private readonly Guid m_schemaGuid;
        public ExtensibleStorageFilter(Guid schemaGuid) { m_schemaGuid = schemaGuid; }
        internal override bool Passes(Element element) { return element.HasEntity(m_schemaGuid); }
    }
}
