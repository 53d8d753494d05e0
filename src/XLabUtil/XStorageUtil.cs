/*
 * Stores .NET objects as XML text inside Revit Extensible Storage entities, either on named
 * DataStorage elements or on any element. Each schema is found by a GUID string and has one field:
 * a map keyed by ElementId, a map keyed by string, or a single string. Writes go from a public
 * Write or Read method with creation enabled, through GetOrCreate*Storage, which finds the
 * DataStorage by schema and name or creates and seeds one. They then pass through
 * WriteDataMapFieldToElement or WriteStringFieldToElement and GetOrCreate*SchemaEntity, which
 * builds the schema with Create*Schema when Schema.Lookup finds none, and end in
 * Set*OnSchemaEntity, which serializes the value and calls SetEntity. Reads repeat the lookup and
 * deserialize, returning default or empty results when a piece is missing. Most writes open
 * SubTransactions, which Revit only allows inside an open Transaction.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

#nullable disable
namespace XLabUtil
{
  /// <summary>
  /// Holds no state of its own: every call looks up the schema and DataStorage again, so results
  /// reflect the document and the schemas loaded at call time.
  /// </summary>
  public class XStorageUtil
  {
    /// <summary>
    /// Every schema below holds its data in one field of this name. Saved models find their data
    /// by it, so it must not change.
    /// </summary>
    private const string _dataFieldName = "DataFieldName";

    /// <summary>
    /// Serializes data under an ElementId key in the named DataStorage and returns false only when
    /// no storage is found or made. If the storage is new, a default instance of data's runtime
    /// type is written under key first and then replaced by data. data.GetType() is called, so a
    /// null data throws NullReferenceException. Write exceptions reach the caller.
    /// </summary>
    public static bool WriteMapFieldToStorage(
      string schemaName,
      string schemaGuidString,
      string dataStorageName,
      ElementId key,
      object data,
      Autodesk.Revit.DB.Document document)
    {
      // The runtime type of data is passed so that a newly created record is seeded with a value
      // of the same type, which the later write then overwrites.
      DataStorage dataStorage = XStorageUtil.GetOrCreateDataMapFieldStorage(schemaName, schemaGuidString, dataStorageName, key, data.GetType(), document);
      return dataStorage != null && XStorageUtil.WriteDataMapFieldToElement(schemaName, schemaGuidString, key, data, dataStorage);
    }

    /// <summary>
    /// Same flow as the ElementId overload, but against a schema whose map is keyed by string, so
    /// both must agree on the key kind for one schema GUID.
    /// </summary>
    public static bool WriteMapFieldToStorage(
      string schemaName,
      string schemaGuidString,
      string dataStorageName,
      string key,
      object data,
      Autodesk.Revit.DB.Document document)
    {
      DataStorage dataStorage = XStorageUtil.GetOrCreateDataMapFieldStorage(schemaName, schemaGuidString, dataStorageName, key, data.GetType(), document);
      return dataStorage != null && XStorageUtil.WriteDataMapFieldToElement(schemaName, schemaGuidString, key, data, dataStorage);
    }

    /// <summary>
    /// Stores a whole string-to-string map. A new record is first seeded with an empty map, and the
    /// write then replaces the entire map with data, so keys absent from data are not kept.
    /// </summary>
    public static bool WriteMapFieldToStorage(
      string schemaName,
      string schemaGuidString,
      string dataStorageName,
      IDictionary<string, string> data,
      Autodesk.Revit.DB.Document document)
    {
      DataStorage dataStorage = XStorageUtil.GetOrCreateDataMapFieldStorage(schemaName, schemaGuidString, dataStorageName, document);
      return dataStorage != null && XStorageUtil.WriteDataMapFieldToElement(schemaName, schemaGuidString, data, dataStorage);
    }

    /// <summary>
    /// Writes one serialized object into the single string field. The get-or-create step opens no
    /// SubTransaction of its own, while the write runs inside one here, so the caller must already
    /// hold an open Transaction.
    /// </summary>
    public static bool WriteStringFieldToStorage(
      string schemaName,
      string schemaGuidString,
      string dataStorageName,
      object data,
      Autodesk.Revit.DB.Document document)
    {
      DataStorage dataStorage = XStorageUtil.GetOrCreateStringFieldStorage(schemaName, schemaGuidString, dataStorageName, data.GetType(), document);
      if (dataStorage == null)
        return false;
      using (SubTransaction subTransaction = new SubTransaction(document))
      {
        subTransaction.Start();
        bool written = XStorageUtil.WriteStringFieldToElement(schemaName, schemaGuidString, data, dataStorage);
        subTransaction.Commit();
        return written;
      }
    }

    /// <summary>
    /// Writes data onto the element whose id is key, using key as the map key too. Unlike the
    /// *ToElement writers, it opens its own Transaction named "save_data", and any exception inside
    /// the try rolls it back and makes the method return false instead of throwing.
    /// </summary>
    public static bool WriteMapFieldToElement(
      string schemaName,
      string schemaGuidString,
      ElementId key,
      object data,
      Autodesk.Revit.DB.Document document)
    {
      bool written = false;
      Autodesk.Revit.DB.Element element = document.GetElement(key);
      using (Transaction transaction = new Transaction(element.Document, "save_data"))
      {
        try
        {
          transaction.Start();
          Entity schemaEntity = null;
          // When the schema has to be created, CreateMapFieldSchema has already stored a default
          // instance under key on this element, and the next call overwrites that entry with data.
          if (XStorageUtil.GetSchemaEntity(ref schemaEntity, schemaName, schemaGuidString, key, element, data.GetType()))
          {
            XStorageUtil.SetDataMapFieldOnSchemaEntity(element, key, schemaEntity, data);
            written = true;
          }
          transaction.Commit();
        }
        catch
        {
          transaction.RollBack();
          return false;
        }
      }
      return written;
    }

    /// <summary>
    /// Yields the element's entity for the schema, building the schema first if Schema.Lookup finds
    /// none. If the element holds no valid entity for it, DeleteDataFromElement runs for that
    /// schema and a fresh Entity is started. Returns false only when schema creation yields null.
    /// Exceptions, including FormatException from a malformed GUID string, reach the caller.
    /// </summary>
    private static bool GetSchemaEntity(
      ref Entity schemaEntity,
      string schemaName,
      string schemaGuidString,
      ElementId key,
      Autodesk.Revit.DB.Element element,
      Type defaultDataType)
    {
      try
      {
        Guid guid = new Guid(schemaGuidString);
        Schema schema = Schema.Lookup(guid);
        if (schema == null)
        {
          schema = XStorageUtil.CreateMapFieldSchema(schemaName, schemaGuidString, key, element, defaultDataType);
          if (schema == null)
            return false;
        }
        schemaEntity = element.GetEntity(schema);
        if (!schemaEntity.IsValid())
        {
          XStorageUtil.DeleteDataFromElement(element, schemaGuidString);
          schemaEntity = new Entity(schema);
        }
      }
      catch
      {
        throw;
      }
      return true;
    }

    /// <summary>
    /// Runs inside a SubTransaction, so a caller's open Transaction is required. The lookup matches
    /// both schema and name, so a DataStorage with this name but no entity for this schema is not
    /// found, and a second one with the same name is created.
    /// </summary>
    public static DataStorage GetOrCreateDataMapFieldStorage(
      string schemaName,
      string schemaGuid,
      string dataStorageName,
      ElementId key,
      Type dataType,
      Autodesk.Revit.DB.Document document)
    {
      Autodesk.Revit.DB.Element element = null;
      using (SubTransaction subTransaction = new SubTransaction(document))
      {
        subTransaction.Start();
        element = XStorageUtil.GetDataStorage(schemaGuid, dataStorageName, document);
        // A newly created record must receive an entity at once, because GetDataStorage only finds
        // records that hold one. The write below builds the schema when the session lacks it, and
        // writes that first entity.
        if (element == null)
        {
          element = DataStorage.Create(document);
          element.Name = dataStorageName;
          // Stores a default instance of dataType under key, so Activator.CreateInstance needs a
          // public parameterless constructor.
          XStorageUtil.WriteDataMapFieldToElement(schemaName, schemaGuid, key, Activator.CreateInstance(dataType), element);
        }
        subTransaction.Commit();
      }
      // The cast gives null only if element is not a DataStorage. Both branches here produce
      // DataStorage elements.
      return element as DataStorage;
    }

    /// <summary>
    /// String-keyed counterpart: the seed default of dataType is written under the string key, and
    /// the schema built for a new record has a string-keyed map.
    /// </summary>
    public static DataStorage GetOrCreateDataMapFieldStorage(
      string schemaName,
      string schemaGuid,
      string datastorageName,
      string key,
      Type dataType,
      Autodesk.Revit.DB.Document document)
    {
      Autodesk.Revit.DB.Element element = null;
      using (SubTransaction subTransaction = new SubTransaction(document))
      {
        subTransaction.Start();
        element = XStorageUtil.GetDataStorage(schemaGuid, datastorageName, document);
        if (element == null)
        {
          element = DataStorage.Create(document);
          element.Name = datastorageName;
          XStorageUtil.WriteDataMapFieldToElement(schemaName, schemaGuid, key, Activator.CreateInstance(dataType), element);
        }
        subTransaction.Commit();
      }
      return element as DataStorage;
    }

    /// <summary>
    /// Seeds a new record with an empty string map rather than a default object, so no type needs a
    /// parameterless constructor here.
    /// </summary>
    public static DataStorage GetOrCreateDataMapFieldStorage(
      string schemaName,
      string schemaGuid,
      string datastorageName,
      Autodesk.Revit.DB.Document document)
    {
      Autodesk.Revit.DB.Element element = null;
      using (SubTransaction subTransaction = new SubTransaction(document))
      {
        subTransaction.Start();
        element = XStorageUtil.GetDataStorage(schemaGuid, datastorageName, document);
        if (element == null)
        {
          element = DataStorage.Create(document);
          element.Name = datastorageName;
          XStorageUtil.WriteDataMapFieldToElement(schemaName, schemaGuid, new Dictionary<string, string>(), element);
        }
        subTransaction.Commit();
      }
      return element as DataStorage;
    }

    /// <summary>
    /// Unlike the map variants, this wraps nothing in a SubTransaction itself. Creation happens
    /// directly in the caller's transaction, and only the seeding write opens one.
    /// </summary>
    public static DataStorage GetOrCreateStringFieldStorage(
      string schemaName,
      string schemaGuid,
      string dataStorageName,
      Type dataType,
      Autodesk.Revit.DB.Document document)
    {
      Autodesk.Revit.DB.Element element = null;
      element = XStorageUtil.GetDataStorage(schemaGuid, dataStorageName, document);
      if (element == null)
      {
        element = DataStorage.Create(document);
        element.Name = dataStorageName;
        // Writes a serialized default instance of dataType into the string field, so the record
        // can be found by GetDataStorage later. The schema is built only when the session lacks it.
        XStorageUtil.WriteStringFieldToElement(schemaName, schemaGuid, Activator.CreateInstance(dataType), element);
      }
      return element as DataStorage;
    }

    /// <summary>
    /// Lookup only: never creates a record. Note the argument order (name, then GUID), which is the
    /// reverse of GetDataStorage. Any field kind matches, since GetDataStorage checks only that an
    /// entity of the schema exists.
    /// </summary>
    public static DataStorage GetStringFieldStorage(
      string dataStorageName,
      string schemaGuid,
      Autodesk.Revit.DB.Document document)
    {
      return XStorageUtil.GetDataStorage(schemaGuid, dataStorageName, document);
    }

    /// <summary>
    /// With create true, the storage may be created and seeded with a default T under key before
    /// reading, so the read then returns that default object. With create false and no storage,
    /// default(T) is returned, for example null for a class type.
    /// </summary>
    public static T ReadDataFromDataMapFieldStorage_<T>(
      string schemaName,
      string schemaGuidString,
      string dataStorageName,
      ElementId key,
      Autodesk.Revit.DB.Document document,
      bool create)
    {
      DataStorage dataStorage = create ? XStorageUtil.GetOrCreateDataMapFieldStorage(schemaName, schemaGuidString, dataStorageName, key, typeof (T), document) : XStorageUtil.GetDataStorage(schemaGuidString, dataStorageName, document);
      return dataStorage == null ? default (T) : XStorageUtil.ReadDataMapFieldFromElement<T>(schemaGuidString, key, dataStorage);
    }

    /// <summary>
    /// String-keyed read. A missing key, a missing schema or a value that fails to deserialize all
    /// give default(T), so callers cannot tell these cases apart.
    /// </summary>
    public static T ReadDataFromDataMapFieldStorage_<T>(
      string schemaName,
      string schemaGuidString,
      string dataStorageName,
      string key,
      Autodesk.Revit.DB.Document document,
      bool create)
    {
      DataStorage dataStorage = create ? XStorageUtil.GetOrCreateDataMapFieldStorage(schemaName, schemaGuidString, dataStorageName, key, typeof (T), document) : XStorageUtil.GetDataStorage(schemaGuidString, dataStorageName, document);
      return dataStorage == null ? default (T) : XStorageUtil.ReadDataMapFieldFromElement<T>(schemaGuidString, key, dataStorage);
    }

    /// <summary>
    /// Returns the raw string map without deserializing. A missing storage gives a new empty
    /// dictionary, so callers always receive a non-null map from this path.
    /// </summary>
    public static IDictionary<string, string> ReadDataDictionary_(
      string schemaName,
      string schemaGuidString,
      string dataStorageName,
      Autodesk.Revit.DB.Document document,
      bool create)
    {
      DataStorage dataStorage = create ? XStorageUtil.GetOrCreateDataMapFieldStorage(schemaName, schemaGuidString, dataStorageName, document) : XStorageUtil.GetDataStorage(schemaGuidString, dataStorageName, document);
      return dataStorage == null ? new Dictionary<string, string>() : XStorageUtil.ReadDataDictionary_(schemaGuidString, dataStorage);
    }

    /// <summary>
    /// Same lookup as the string-keyed ReadDataFromDataMapFieldStorage_ overload. When create is
    /// true, a new record is seeded with a default T under key.
    /// </summary>
    public static T ReadDataFromDataMapStringStorage_<T>(
      string schemaName,
      string schemaGuidString,
      string datastorageName,
      string key,
      Autodesk.Revit.DB.Document document,
      bool create)
    {
      DataStorage dataStorage = create ? XStorageUtil.GetOrCreateDataMapFieldStorage(schemaName, schemaGuidString, datastorageName, key, typeof (T), document) : XStorageUtil.GetDataStorage(schemaGuidString, datastorageName, document);
      return dataStorage == null ? default (T) : XStorageUtil.ReadDataMapFieldFromElement<T>(schemaGuidString, key, dataStorage);
    }

    /// <summary>
    /// Returns null, not an empty map, when no storage is found. Otherwise it returns the
    /// ElementId-keyed map with values still as XML text.
    /// </summary>
    public static IDictionary<ElementId, string> ReadDataFromDataMapFieldStorage_(
      string schemaGuidString,
      string dataStorageName,
      Autodesk.Revit.DB.Document document,
      bool readOnly)
    {
      DataStorage dataStorage = XStorageUtil.GetDataStorage(schemaGuidString, dataStorageName, document);
      return dataStorage == null ? null : XStorageUtil.ReadDataMapFieldFromElement(schemaGuidString, dataStorage);
    }

    /// <summary>
    /// Unlike the ElementId-keyed reader above, a missing storage gives an empty dictionary here
    /// rather than null.
    /// </summary>
    public static IDictionary<string, string> ReadDataFromDataMapStringStorage_(
      string schemaName,
      string schemaGuidString,
      string dataStorageName,
      Autodesk.Revit.DB.Document document,
      bool readOnly)
    {
      DataStorage dataStorage = XStorageUtil.GetDataStorage(schemaGuidString, dataStorageName, document);
      return dataStorage == null ? new Dictionary<string, string>() : XStorageUtil.ReadDataMapStringFromElement(schemaGuidString, dataStorage);
    }

    /// <summary>
    /// Returns the map exactly as entity.Get gives it. Changes to the returned dictionary are not
    /// stored on the element unless it is set back with Set and SetEntity.
    /// </summary>
    public static IDictionary<ElementId, string> ReadDataMapFieldFromElement(
      string schemaGuidString,
      Autodesk.Revit.DB.Element element)
    {
      IDictionary<ElementId, string> dictionary = new Dictionary<ElementId, string>();
      if (element == null)
        return dictionary;
      Guid guid = new Guid(schemaGuidString);
      Schema schema = Schema.Lookup(guid);
      if (schema == null)
        return dictionary;
      Entity entity = element.GetEntity(schema);
      return !entity.IsValid() ? dictionary : entity.Get<IDictionary<ElementId, string>>(_dataFieldName);
    }

    /// <summary>
    /// String-keyed counterpart. A null element, an unknown schema GUID or an element without an
    /// entity each return a new empty dictionary.
    /// </summary>
    public static IDictionary<string, string> ReadDataMapStringFromElement(
      string schemaGuidString,
      Autodesk.Revit.DB.Element element)
    {
      IDictionary<string, string> dictionary = new Dictionary<string, string>();
      if (element == null)
        return dictionary;
      Guid guid = new Guid(schemaGuidString);
      Schema schema = Schema.Lookup(guid);
      if (schema == null)
        return dictionary;
      Entity entity = element.GetEntity(schema);
      return !entity.IsValid() ? dictionary : entity.Get<IDictionary<string, string>>(_dataFieldName);
    }

    public static T ReadDataFromStringFieldStorage_<T>(
      string schemaName,
      string schemaGuidString,
      string dataStorageName,
      Autodesk.Revit.DB.Document document,
      bool readOnly)
    {
      // A false readOnly takes the get-or-create path, which may add a record. A true readOnly
      // only looks up an existing one.
      Autodesk.Revit.DB.Element dataStorageElement = !readOnly ? XStorageUtil.GetOrCreateStringFieldStorage(schemaName, schemaGuidString, dataStorageName, typeof (T), document) : XStorageUtil.GetDataStorage(schemaGuidString, dataStorageName, document);
      // Deserialization errors propagate from this path, because ReadStringFieldFromElement
      // rethrows rather than returning default.
      return dataStorageElement == null ? default (T) : XStorageUtil.ReadStringFieldFromElement<T>(schemaGuidString, dataStorageElement);
    }

    /// <summary>
    /// Reads the string field from an element the caller already holds. A null element gives
    /// default(T) without touching the schema.
    /// </summary>
    public static T ReadDataFromStringFieldElement_<T>(
      string schemaGuidString,
      Autodesk.Revit.DB.Element element)
    {
      return element == null ? default (T) : XStorageUtil.ReadStringFieldFromElement<T>(schemaGuidString, element);
    }

    /// <summary>
    /// Reads one ElementId-keyed entry from the element's own entity and deserializes it as T. Any
    /// deserialization exception is swallowed. For example, XML written from a different type whose
    /// root element does not match T gives default(T).
    /// </summary>
    public static T ReadMapFieldFromElement<T>(
      string schemaGuidString,
      Autodesk.Revit.DB.Element element,
      ElementId key)
    {
      if (element == null)
        return default (T);
      Guid guid = new Guid(schemaGuidString);
      Schema schema = Schema.Lookup(guid);
      if (schema == null)
        return default (T);
      Entity entity = element.GetEntity(schema);
      if (!entity.IsValid())
        return default (T);
      string s = null;
      IDictionary<ElementId, string> dictionary = entity.Get<IDictionary<ElementId, string>>(_dataFieldName);
      // A missing key leaves s null, which returns default(T) below.
      if (dictionary.ContainsKey(key))
        s = dictionary[key];
      if (s == null)
        return default (T);
      // XmlSerializer needs T to be a public type with a public parameterless constructor, and the
      // XML root must match T for deserialization to succeed.
      XmlSerializer xmlSerializer = new XmlSerializer(typeof (T));
      using (StringReader stringReader = new StringReader(s))
      {
        try
        {
          return (T) xmlSerializer.Deserialize(stringReader);
        }
        catch
        {
          return default (T);
        }
      }
    }

    /// <summary>
    /// Same steps as ReadMapFieldFromElement, with the key given before the element.
    /// </summary>
    public static T ReadDataMapFieldFromElement<T>(
      string schemaGuidString,
      ElementId key,
      Autodesk.Revit.DB.Element element)
    {
      if (element == null)
        return default (T);
      Guid guid = new Guid(schemaGuidString);
      Schema schema = Schema.Lookup(guid);
      if (schema == null)
        return default (T);
      Entity entity = element.GetEntity(schema);
      if (!entity.IsValid())
        return default (T);
      string s = null;
      IDictionary<ElementId, string> dictionary = entity.Get<IDictionary<ElementId, string>>(_dataFieldName);
      if (dictionary.ContainsKey(key))
        s = dictionary[key];
      if (s == null)
        return default (T);
      XmlSerializer xmlSerializer = new XmlSerializer(typeof (T));
      using (StringReader stringReader = new StringReader(s))
      {
        try
        {
          return (T) xmlSerializer.Deserialize(stringReader);
        }
        catch
        {
          return default (T);
        }
      }
    }

    /// <summary>
    /// String-keyed version: the schema's map must have string keys, because the entity is read as
    /// IDictionary&lt;string, string&gt;.
    /// </summary>
    public static T ReadDataMapFieldFromElement<T>(
      string schemaGuidString,
      string key,
      Autodesk.Revit.DB.Element element)
    {
      if (element == null)
        return default (T);
      Guid guid = new Guid(schemaGuidString);
      Schema schema = Schema.Lookup(guid);
      if (schema == null)
        return default (T);
      Entity entity = element.GetEntity(schema);
      if (!entity.IsValid())
        return default (T);
      string s = null;
      IDictionary<string, string> dictionary = entity.Get<IDictionary<string, string>>(_dataFieldName);
      if (dictionary.ContainsKey(key))
        s = dictionary[key];
      if (s == null)
        return default (T);
      XmlSerializer xmlSerializer = new XmlSerializer(typeof (T));
      using (StringReader stringReader = new StringReader(s))
      {
        try
        {
          return (T) xmlSerializer.Deserialize(stringReader);
        }
        catch
        {
          return default (T);
        }
      }
    }

    /// <summary>
    /// Like ReadDataMapStringFromElement, but it also replaces a null map from the entity with an
    /// empty dictionary.
    /// </summary>
    public static IDictionary<string, string> ReadDataDictionary_(
      string schemaGuidString,
      Autodesk.Revit.DB.Element element)
    {
      IDictionary<string, string> dictionary = new Dictionary<string, string>();
      if (element == null)
        return dictionary;
      Guid guid = new Guid(schemaGuidString);
      Schema schema = Schema.Lookup(guid);
      if (schema == null)
        return dictionary;
      Entity entity = element.GetEntity(schema);
      if (!entity.IsValid())
        return dictionary;
      IDictionary<string, string> map = entity.Get<IDictionary<string, string>>(_dataFieldName);
      return map != null ? map : dictionary;
    }

    /// <summary>
    /// Unlike the map readers, a value that fails to deserialize is rethrown here, usually as an
    /// InvalidOperationException from XmlSerializer, rather than mapped to default(T).
    /// </summary>
    public static T ReadStringFieldFromElement<T>(
      string schemaGuidString,
      Autodesk.Revit.DB.Element element)
    {
      if (element == null)
        return default (T);
      Guid guid = new Guid(schemaGuidString);
      Schema schema = Schema.Lookup(guid);
      if (schema == null)
        return default (T);
      Entity entity = element.GetEntity(schema);
      if (!entity.IsValid())
        return default (T);
      string s = entity.Get<string>(_dataFieldName);
      if (s == null)
        return default (T);
      XmlSerializer xmlSerializer = new XmlSerializer(typeof (T));
      using (StringReader stringReader = new StringReader(s))
      {
        try
        {
          return (T) xmlSerializer.Deserialize(stringReader);
        }
        catch
        {
          throw;
        }
      }
    }

    /// <summary>
    /// Each miss (no storage, no schema, no entity) returns an empty SortedDictionary. A hit
    /// returns whatever map the entity holds.
    /// </summary>
    public static IDictionary<ElementId, string> GetDataMapFieldFromElement(
      Autodesk.Revit.DB.Document document,
      string dataStorageName,
      string schemaGuidString)
    {
      DataStorage dataStorage = XStorageUtil.GetDataStorage(schemaGuidString, dataStorageName, document);
      if (dataStorage == null)
        return new SortedDictionary<ElementId, string>();
      Guid guid = new Guid(schemaGuidString);
      Schema schema = Schema.Lookup(guid);
      if (schema == null)
        return new SortedDictionary<ElementId, string>();
      Entity entity = dataStorage.GetEntity(schema);
      return !entity.IsValid() ? new SortedDictionary<ElementId, string>() : entity.Get<IDictionary<ElementId, string>>(_dataFieldName);
    }

    /// <summary>
    /// Moves a string-keyed entry from keyOld to keyNew. For example, {"a":"x"} with a→b becomes
    /// {"b":"x"}. If keyOld is absent, keyNew is added with an empty string, so c→b on {"a":"x"}
    /// gives {"a":"x","b":""}. If keyNew already exists, it returns false before anything is saved.
    /// Renaming a key to itself removes it and adds it back, returning true.
    /// </summary>
    public static bool RenameDataMapFieldKey(
      Autodesk.Revit.DB.Document document,
      string schemaGuidString,
      string dataStorageName,
      string keyOld,
      string keyNew)
    {
      DataStorage dataStorage = XStorageUtil.GetDataStorage(schemaGuidString, dataStorageName, document);
      if (dataStorage == null)
        return false;
      Guid guid = new Guid(schemaGuidString);
      Schema schema = Schema.Lookup(guid);
      if (schema == null)
        return false;
      Entity entity = dataStorage.GetEntity(schema);
      if (!entity.IsValid())
        return false;
      IDictionary<string, string> dictionary = entity.Get<IDictionary<string, string>>(_dataFieldName);
      string data = string.Empty;
      if (dictionary.ContainsKey(keyOld))
      {
        data = dictionary[keyOld];
        dictionary.Remove(keyOld);
      }
      if (!dictionary.ContainsKey(keyNew))
        dictionary.Add(keyNew, data);
      else
        return false;
      // The change is stored inside a SubTransaction, so the caller must have a Transaction open.
      using (SubTransaction subTransaction = new SubTransaction(document))
      {
        subTransaction.Start();
        // Set puts the edited map into the entity, and SetEntity stores that entity on the
        // DataStorage element.
        entity.Set<IDictionary<string, string>>(_dataFieldName, dictionary);
        dataStorage.SetEntity(entity);
        subTransaction.Commit();
      }
      return true;
    }

    /// <summary>
    /// Removes one string key and saves the map. It returns false when the storage, schema, entity
    /// or key is missing, and saves nothing in those cases.
    /// </summary>
    public static bool DeleteDataMapFieldKey(
      Autodesk.Revit.DB.Document document,
      string schemaGuidString,
      string dataStorageName,
      string key)
    {
      DataStorage dataStorage = XStorageUtil.GetDataStorage(schemaGuidString, dataStorageName, document);
      if (dataStorage == null)
        return false;
      Guid guid = new Guid(schemaGuidString);
      Schema schema = Schema.Lookup(guid);
      if (schema == null)
        return false;
      Entity entity = dataStorage.GetEntity(schema);
      if (!entity.IsValid())
        return false;
      IDictionary<string, string> dictionary = entity.Get<IDictionary<string, string>>(_dataFieldName);
      if (dictionary.ContainsKey(key))
      {
        if (!dictionary.Remove(key))
          return false;
      }
      else
        return false;
      using (SubTransaction subTransaction = new SubTransaction(document))
      {
        subTransaction.Start();
        entity.Set<IDictionary<string, string>>(_dataFieldName, dictionary);
        dataStorage.SetEntity(entity);
        subTransaction.Commit();
      }
      return true;
    }

    /// <summary>
    /// Serializes data under an ElementId key on any element, merging into the existing map. It
    /// returns false for a null element or when get-or-create yields no entity. Other failures roll
    /// back the SubTransaction and rethrow.
    /// </summary>
    public static bool WriteDataMapFieldToElement(
      string schemaName,
      string schemaGuidString,
      ElementId key,
      object data,
      Autodesk.Revit.DB.Element element)
    {
      bool written = false;
      if (element == null)
        return false;
      // This SubTransaction is disposed by a using declaration. It is committed on success and
      // rolled back before the exception is rethrown.
      using SubTransaction subTransaction = new SubTransaction(element.Document);
      subTransaction.Start();
      try
      {
        Entity schemaEntity = null;
        // If the schema did not exist, CreateMapFieldSchema stores a default instance of data's
        // type under key first, and the next call replaces that entry with data.
        if (XStorageUtil.GetOrCreateMapFieldSchemaEntity(ref schemaEntity, schemaName, key, schemaGuidString, element, data.GetType()))
        {
          XStorageUtil.SetDataMapFieldOnSchemaEntity(element, key, schemaEntity, data);
          written = true;
        }
        subTransaction.Commit();
      }
      catch
      {
        subTransaction.RollBack();
        throw;
      }
      return written;
    }

    /// <summary>
    /// String-keyed merge write. Other keys in the map keep their values, and only key is added or
    /// replaced.
    /// </summary>
    public static bool WriteDataMapFieldToElement(
      string schemaName,
      string schemaGuidString,
      string key,
      object data,
      Autodesk.Revit.DB.Element element)
    {
      bool written = false;
      if (element == null)
        return false;
      using (SubTransaction subTransaction = new SubTransaction(element.Document))
      {
        subTransaction.Start();
        try
        {
          Entity schemaEntity = null;
          if (XStorageUtil.GetOrCreateMapFieldSchemaEntity(ref schemaEntity, schemaName, key, schemaGuidString, element, data.GetType()))
          {
            XStorageUtil.SetDataMapFieldOnSchemaEntity(element, key, schemaEntity, data);
            written = true;
          }
          subTransaction.Commit();
        }
        catch
        {
          subTransaction.RollBack();
          throw;
        }
      }
      return written;
    }

    /// <summary>
    /// Replaces the whole string map with data rather than merging. For example, stored {"a":"1"}
    /// written with {"b":"2"} becomes {"b":"2"}.
    /// </summary>
    public static bool WriteDataMapFieldToElement(
      string schemaName,
      string schemaGuidString,
      IDictionary<string, string> data,
      Autodesk.Revit.DB.Element element)
    {
      bool written = false;
      if (element == null)
        return false;
      using SubTransaction subTransaction = new SubTransaction(element.Document);
      subTransaction.Start();
      try
      {
        Entity schemaEntity = null;
        if (XStorageUtil.GetOrCreateMapFieldSchemaEntity(ref schemaEntity, schemaName, schemaGuidString, element))
        {
          schemaEntity.Set<IDictionary<string, string>>(_dataFieldName, data);
          element.SetEntity(schemaEntity);
          written = true;
        }
        subTransaction.Commit();
      }
      catch
      {
        subTransaction.RollBack();
        throw;
      }
      return written;
    }

    /// <summary>
    /// Replaces the single string field with the XML of data. When the schema is created here, a
    /// default instance is written first and then overwritten.
    /// </summary>
    public static bool WriteStringFieldToElement(
      string schemaName,
      string schemaGuidString,
      object data,
      Autodesk.Revit.DB.Element element)
    {
      bool written = false;
      if (element == null)
        return false;
      using (SubTransaction subTransaction = new SubTransaction(element.Document))
      {
        subTransaction.Start();
        try
        {
          Entity schemaEntity = null;
          if (XStorageUtil.GetOrCreateStringFieldSchemaEntity(ref schemaEntity, schemaName, schemaGuidString, element, data.GetType()))
          {
            XStorageUtil.SetStringFieldOnSchemaEntity(element, schemaEntity, data);
            written = true;
          }
          subTransaction.Commit();
        }
        catch
        {
          subTransaction.RollBack();
          throw;
        }
      }
      return written;
    }

    /// <summary>
    /// Returns false for a null element or a GUID whose schema is not loaded. Otherwise it returns
    /// the result of DeleteEntity for that schema.
    /// </summary>
    public static bool DeleteDataFromElement(
      Autodesk.Revit.DB.Element element,
      string strGuidSchema)
    {
      bool deleted = false;
      if (element == null)
        return false;
      Guid guid = new Guid(strGuidSchema);
      Schema schema = Schema.Lookup(guid);
      if (schema != null)
        deleted = element.DeleteEntity(schema);
      return deleted;
    }

    /// <summary>
    /// Scans every DataStorage in the document and returns the first one that has a valid entity
    /// for the schema and exactly this Name (a case-sensitive comparison). If Schema.Lookup finds
    /// no schema for the GUID, nothing is scanned and null is returned.
    /// </summary>
    public static DataStorage GetDataStorage(
      string schemaGuid,
      string dataStorageName,
      Autodesk.Revit.DB.Document document)
    {
      Autodesk.Revit.DB.Element element = null;
      Guid guid = new Guid(schemaGuid);
      Schema schema = Schema.Lookup(guid);
      if (schema != null)
      {
        Entity entity = null;
        FilteredElementIterator elementIterator = new FilteredElementCollector(document).WherePasses(new ElementClassFilter(typeof (DataStorage))).GetElementIterator();
        while (elementIterator.MoveNext())
        {
          DataStorage current = (DataStorage) elementIterator.Current;
          entity = current.GetEntity(schema);
          // The null check comes before IsValid, so IsValid is never called on a null entity. The
          // name test runs only for elements that carry the schema.
          if (entity != null && entity.IsValid() && current.Name == dataStorageName)
          {
            element = current;
            break;
          }
        }
      }
      return element as DataStorage;
    }

    /// <summary>
    /// Builds an ElementId-to-string map schema with public read and write access and the given
    /// name. It then writes a default instance of defaultDataType under key onto element, so the
    /// element holds a valid entity right away.
    /// </summary>
    private static Schema CreateMapFieldSchema(
      string schemaName,
      string schemaGuidString,
      ElementId key,
      Autodesk.Revit.DB.Element element,
      Type defaultDataType)
    {
      Schema schema = (Schema) null;
      using (SubTransaction subTransaction = new SubTransaction(element.Document))
      {
        subTransaction.Start();
        try
        {
          SchemaBuilder schemaBuilder = new SchemaBuilder(new Guid(schemaGuidString));
          schemaBuilder.SetReadAccessLevel(AccessLevel.Public);
          schemaBuilder.SetWriteAccessLevel(AccessLevel.Public);
          // The ElementId key type fixed here means readers of this schema must request
          // IDictionary<ElementId, string>.
          schemaBuilder.AddMapField(_dataFieldName, typeof (ElementId), typeof (string)).SetDocumentation("Generic data field");
          schemaBuilder.SetSchemaName(schemaName);
          schema = schemaBuilder.Finish();
          // A fresh Entity is used so that SetDataMapFieldOnSchemaEntity starts from the new
          // schema's map field.
          Entity entity = new Entity(schema);
          object instance = Activator.CreateInstance(defaultDataType);
          XStorageUtil.SetDataMapFieldOnSchemaEntity(element, key, entity, instance);
        }
        catch
        {
          subTransaction.RollBack();
          throw;
        }
        // Commit sits after the try, so it runs only when building and seeding succeeded. The
        // catch path has already rolled back and rethrown.
        subTransaction.Commit();
      }
      return schema;
    }

    /// <summary>
    /// String-keyed variant: the map is declared string to string, and the seed default of
    /// defaultDataType is stored under the string key.
    /// </summary>
    private static Schema CreateMapFieldSchema(
      string schemaName,
      string schemaGuidString,
      string key,
      Autodesk.Revit.DB.Element element,
      Type defaultDataType)
    {
      Schema schema = (Schema) null;
      using (SubTransaction subTransaction = new SubTransaction(element.Document))
      {
        subTransaction.Start();
        try
        {
          SchemaBuilder schemaBuilder = new SchemaBuilder(new Guid(schemaGuidString));
          schemaBuilder.SetReadAccessLevel(AccessLevel.Public);
          schemaBuilder.SetWriteAccessLevel(AccessLevel.Public);
          schemaBuilder.AddMapField(_dataFieldName, typeof (string), typeof (string)).SetDocumentation("Generic data field");
          schemaBuilder.SetSchemaName(schemaName);
          schema = schemaBuilder.Finish();
          Entity entity = new Entity(schema);
          object instance = Activator.CreateInstance(defaultDataType);
          XStorageUtil.SetDataMapFieldOnSchemaEntity(element, key, entity, instance);
        }
        catch
        {
          subTransaction.RollBack();
          throw;
        }
        subTransaction.Commit();
      }
      return schema;
    }

    /// <summary>
    /// Builds a string-to-string map schema and stores an empty map on element, with no object
    /// serialization.
    /// </summary>
    private static Schema CreateMapFieldSchema(
      string schemaName,
      string schemaGuidString,
      Autodesk.Revit.DB.Element element)
    {
      Schema schema = (Schema) null;
      using (SubTransaction subTransaction = new SubTransaction(element.Document))
      {
        subTransaction.Start();
        try
        {
          SchemaBuilder schemaBuilder = new SchemaBuilder(new Guid(schemaGuidString));
          schemaBuilder.SetReadAccessLevel(AccessLevel.Public);
          schemaBuilder.SetWriteAccessLevel(AccessLevel.Public);
          schemaBuilder.AddMapField(_dataFieldName, typeof (string), typeof (string)).SetDocumentation("Generic data field");
          schemaBuilder.SetSchemaName(schemaName);
          schema = schemaBuilder.Finish();
          Entity entity = new Entity(schema);
          entity.Set<IDictionary<string, string>>(_dataFieldName, new Dictionary<string, string>());
          element.SetEntity(entity);
        }
        catch
        {
          subTransaction.RollBack();
          throw;
        }
        subTransaction.Commit();
      }
      return schema;
    }

    /// <summary>
    /// Declares a simple string field rather than a map, then stores the XML of a default instance
    /// of defaultDataType on element.
    /// </summary>
    private static Schema CreateStringFieldSchema(
      string schemaName,
      string schemaGuidString,
      Autodesk.Revit.DB.Element element,
      Type defaultDataType)
    {
      Schema schema = (Schema) null;
      using (SubTransaction subTransaction = new SubTransaction(element.Document))
      {
        subTransaction.Start();
        try
        {
          SchemaBuilder schemaBuilder = new SchemaBuilder(new Guid(schemaGuidString));
          schemaBuilder.SetReadAccessLevel(AccessLevel.Public);
          schemaBuilder.SetWriteAccessLevel(AccessLevel.Public);
          schemaBuilder.AddSimpleField(_dataFieldName, typeof (string)).SetDocumentation("Generic data field");
          schemaBuilder.SetSchemaName(schemaName);
          schema = schemaBuilder.Finish();
          Entity entity = new Entity(schema);
          object instance = Activator.CreateInstance(defaultDataType);
          XStorageUtil.SetStringFieldOnSchemaEntity(element, entity, instance);
        }
        catch
        {
          subTransaction.RollBack();
          throw;
        }
        subTransaction.Commit();
      }
      return schema;
    }

    /// <summary>
    /// Serializes data with its runtime type, so readers must use a T whose XML root matches it. It
    /// then adds key or replaces its value, writes the map back and sets the entity on element. For
    /// example, if key 42 is present its text is replaced, otherwise a new entry is added. Other
    /// keys are untouched.
    /// </summary>
    private static void SetDataMapFieldOnSchemaEntity(
      Autodesk.Revit.DB.Element element,
      ElementId key,
      Entity schemaEntity,
      object data)
    {
      XmlSerializer xmlSerializer = new XmlSerializer(data.GetType());
      using (StringWriter stringWriter = new StringWriter())
      {
        xmlSerializer.Serialize(stringWriter, data);
        IDictionary<ElementId, string> dictionary = schemaEntity.Get<IDictionary<ElementId, string>>(_dataFieldName);
        if (dictionary.ContainsKey(key))
          dictionary[key] = stringWriter.ToString();
        else
          dictionary.Add(key, stringWriter.ToString());
        schemaEntity.Set<IDictionary<ElementId, string>>(_dataFieldName, dictionary);
        element.SetEntity(schemaEntity);
      }
    }

    /// <summary>
    /// Same insert-or-replace step for a string-keyed map.
    /// </summary>
    private static void SetDataMapFieldOnSchemaEntity(
      Autodesk.Revit.DB.Element element,
      string key,
      Entity schemaEntity,
      object data)
    {
      XmlSerializer xmlSerializer = new XmlSerializer(data.GetType());
      using (StringWriter stringWriter = new StringWriter())
      {
        xmlSerializer.Serialize(stringWriter, data);
        IDictionary<string, string> dictionary = schemaEntity.Get<IDictionary<string, string>>(_dataFieldName);
        if (dictionary.ContainsKey(key))
          dictionary[key] = stringWriter.ToString();
        else
          dictionary.Add(key, stringWriter.ToString());
        schemaEntity.Set<IDictionary<string, string>>(_dataFieldName, dictionary);
        element.SetEntity(schemaEntity);
      }
    }

    /// <summary>
    /// Sets data as the whole map with no merge, then stores the entity on element.
    /// </summary>
    private static void SetDataMapFieldOnSchemaEntity(
      Autodesk.Revit.DB.Element element,
      Entity schemaEntity,
      IDictionary<string, string> data)
    {
      schemaEntity.Set<IDictionary<string, string>>(_dataFieldName, data);
      element.SetEntity(schemaEntity);
    }

    /// <summary>
    /// Stores the XML of data as the single string value, replacing any earlier one.
    /// </summary>
    private static void SetStringFieldOnSchemaEntity(
      Autodesk.Revit.DB.Element element,
      Entity schemaEntity,
      object data)
    {
      XmlSerializer xmlSerializer = new XmlSerializer(data.GetType());
      using (StringWriter stringWriter = new StringWriter())
      {
        xmlSerializer.Serialize(stringWriter, data);
        schemaEntity.Set<string>(_dataFieldName, stringWriter.ToString());
        element.SetEntity(schemaEntity);
      }
    }

    /// <summary>
    /// Returns the element's entity for the schema, creating the schema with a seed under key when
    /// the lookup fails. If the element has no valid entity, DeleteDataFromElement runs for that
    /// schema and a new empty Entity is used. Note the argument order: the key comes before the
    /// GUID.
    /// </summary>
    private static bool GetOrCreateMapFieldSchemaEntity(
      ref Entity schemaEntity,
      string schemaName,
      ElementId key,
      string schemaGuidString,
      Autodesk.Revit.DB.Element element,
      Type defaultDataType)
    {
      try
      {
        Guid guid = new Guid(schemaGuidString);
        Schema schema = Schema.Lookup(guid);
        if (schema == null)
        {
          schema = XStorageUtil.CreateMapFieldSchema(schemaName, schemaGuidString, key, element, defaultDataType);
          if (schema == null)
            return false;
        }
        schemaEntity = element.GetEntity(schema);
        if (!schemaEntity.IsValid())
        {
          XStorageUtil.DeleteDataFromElement(element, schemaGuidString);
          schemaEntity = new Entity(schema);
        }
      }
      catch
      {
        throw;
      }
      return true;
    }

    /// <summary>
    /// String-keyed counterpart. Schema creation here declares a string-keyed map.
    /// </summary>
    private static bool GetOrCreateMapFieldSchemaEntity(
      ref Entity schemaEntity,
      string schemaName,
      string key,
      string schemaGuidString,
      Autodesk.Revit.DB.Element element,
      Type defaultDataType)
    {
      try
      {
        Guid guid = new Guid(schemaGuidString);
        Schema schema = Schema.Lookup(guid);
        if (schema == null)
        {
          schema = XStorageUtil.CreateMapFieldSchema(schemaName, schemaGuidString, key, element, defaultDataType);
          if (schema == null)
            return false;
        }
        schemaEntity = element.GetEntity(schema);
        if (!schemaEntity.IsValid())
        {
          XStorageUtil.DeleteDataFromElement(element, schemaGuidString);
          schemaEntity = new Entity(schema);
        }
      }
      catch
      {
        throw;
      }
      return true;
    }

    /// <summary>
    /// Keyless map variant. A missing schema is created with an empty string map already stored on
    /// element.
    /// </summary>
    private static bool GetOrCreateMapFieldSchemaEntity(
      ref Entity schemaEntity,
      string schemaName,
      string schemaGuidString,
      Autodesk.Revit.DB.Element element)
    {
      try
      {
        Guid guid = new Guid(schemaGuidString);
        Schema schema = Schema.Lookup(guid);
        if (schema == null)
        {
          schema = XStorageUtil.CreateMapFieldSchema(schemaName, schemaGuidString, element);
          if (schema == null)
            return false;
        }
        schemaEntity = element.GetEntity(schema);
        if (!schemaEntity.IsValid())
        {
          XStorageUtil.DeleteDataFromElement(element, schemaGuidString);
          schemaEntity = new Entity(schema);
        }
      }
      catch
      {
        throw;
      }
      return true;
    }

    /// <summary>
    /// String-field counterpart. A missing schema is created with a simple string field holding a
    /// serialized default instance of defaultDataType.
    /// </summary>
    private static bool GetOrCreateStringFieldSchemaEntity(
      ref Entity schemaEntity,
      string schemaName,
      string schemaGuidString,
      Autodesk.Revit.DB.Element element,
      Type defaultDataType)
    {
      try
      {
        Guid guid = new Guid(schemaGuidString);
        Schema schema = Schema.Lookup(guid);
        if (schema == null)
        {
          schema = XStorageUtil.CreateStringFieldSchema(schemaName, schemaGuidString, element, defaultDataType);
          if (schema == null)
            return false;
        }
        schemaEntity = element.GetEntity(schema);
        if (!schemaEntity.IsValid())
        {
          XStorageUtil.DeleteDataFromElement(element, schemaGuidString);
          schemaEntity = new Entity(schema);
        }
      }
      catch
      {
        throw;
      }
      return true;
    }

    /// <summary>
    /// Never creates a schema: returns false when Schema.Lookup finds none, and otherwise follows
    /// the same invalid-entity handling as the get-or-create methods.
    /// </summary>
    private static bool GetMapFieldSchemaEntity(
      ref Entity schemaEntity,
      string schemaGuidString,
      Autodesk.Revit.DB.Element element)
    {
      try
      {
        Guid guid = new Guid(schemaGuidString);
        Schema schema = Schema.Lookup(guid);
        if (schema == null)
          return false;
        schemaEntity = element.GetEntity(schema);
        if (!schemaEntity.IsValid())
        {
          XStorageUtil.DeleteDataFromElement(element, schemaGuidString);
          schemaEntity = new Entity(schema);
        }
      }
      catch
      {
        throw;
      }
      return true;
    }
  }
}
