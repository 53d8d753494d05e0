// Stand-in for Revit's API: extensible storage, schemas and entities kept on elements.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB.ExtensibleStorage
{
    public class Field
    {
        internal Field(string name, Type valueType, Type keyType) { FieldName = name; ValueType = valueType; KeyType = keyType; }
        public string FieldName { get; }
        public Type ValueType { get; }
        /// <summary>The key type of a map field; null for a simple field.</summary>
        public Type KeyType { get; }
        public string Documentation { get; internal set; } = "";
    }

    public class FieldBuilder
    {
        readonly Field field;
        internal FieldBuilder(Field f) { field = f; }
        public FieldBuilder SetDocumentation(string documentation)
        {
            field.Documentation = documentation;
            return this;
        }
    }

    public class Schema
    {
        static readonly Dictionary<Guid, Schema> registry = new Dictionary<Guid, Schema>();
        internal readonly List<Field> fields = new List<Field>();
        internal Schema(Guid guid, string name) { GUID = guid; SchemaName = name; }
        public Guid GUID { get; }
        public string SchemaName { get; }
        public Field GetField(string name) => fields.FirstOrDefault(f => f.FieldName == name);
        public static Schema Lookup(Guid guid) => registry.TryGetValue(guid, out var s) ? s : null;

        /// <summary>A GUID that a registered schema holds cannot be built again in the session.</summary>
        internal static Schema Register(Schema schema)
        {
            if (registry.ContainsKey(schema.GUID)) throw new InvalidOperationException("A schema with this GUID already exists.");
            return registry[schema.GUID] = schema;
        }
    }

    public class SchemaBuilder
    {
        readonly Guid guid;
        readonly List<Field> fields = new List<Field>();
        string name = "";
        public SchemaBuilder(Guid guid) { this.guid = guid; }
        /// <summary>
        /// Both access setters drop the level, so any code can read and write an entity here; Revit
        /// limits Vendor and Application levels to the matching vendor or add-in.
        /// </summary>
        public SchemaBuilder SetReadAccessLevel(AccessLevel level) => this;
        public SchemaBuilder SetWriteAccessLevel(AccessLevel level) => this;
        public SchemaBuilder SetSchemaName(string schemaName) { name = schemaName; return this; }
        public FieldBuilder AddSimpleField(string fieldName, Type fieldType) => Add(new Field(fieldName, fieldType, null));
        public FieldBuilder AddMapField(string fieldName, Type keyType, Type valueType) => Add(new Field(fieldName, valueType, keyType));
        FieldBuilder Add(Field f)
        {
            fields.Add(f);
            return new FieldBuilder(f);
        }
        public Schema Finish()
        {
            var schema = new Schema(guid, name);
            schema.fields.AddRange(fields);
            return Schema.Register(schema);
        }
    }

    /// <summary>The values of one schema's fields; Get and Set copy, so a change counts once set and stored.</summary>
    public class Entity
    {
        internal readonly Dictionary<string, object> values = new Dictionary<string, object>();
        public Entity() { }
        public Entity(Schema schema) { Schema = schema; }
        public Schema Schema { get; }
        public bool IsValid() => Schema != null;

        public T Get<T>(string fieldName)
        {
            var field = Check(fieldName, typeof(T));
            values.TryGetValue(fieldName, out var v);
            if (field.KeyType == null) return (T)v;
            return (T)Copy(v, field);
        }

        public void Set<T>(string fieldName, T value)
        {
            var field = Check(fieldName, typeof(T));
            values[fieldName] = field.KeyType == null ? value : Copy(value, field);
        }

        Field Check(string fieldName, Type type)
        {
            var field = Schema?.GetField(fieldName) ?? throw new ArgumentException("The schema has no field " + fieldName + ".");
            var expected = field.KeyType == null ? field.ValueType : typeof(IDictionary<,>).MakeGenericType(field.KeyType, field.ValueType);
            if (type != expected) throw new InvalidOperationException("The field " + fieldName + " holds " + expected.Name + ", not " + type.Name + ".");
            return field;
        }

        static object Copy(object map, Field field)
        {
            var copy = (System.Collections.IDictionary)Activator.CreateInstance(typeof(Dictionary<,>).MakeGenericType(field.KeyType, field.ValueType));
            if (map is System.Collections.IDictionary source)
                foreach (System.Collections.DictionaryEntry kv in source) copy[kv.Key] = kv.Value;
            return copy;
        }

        internal Entity Copy()
        {
            var e = new Entity(Schema);
            foreach (var kv in values) e.values[kv.Key] = kv.Value is System.Collections.IDictionary ? Copy(kv.Value, Schema.GetField(kv.Key)) : kv.Value;
            return e;
        }
    }
}
