using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
using XLabUtil;

namespace SolbeVio.Utilities
{
    /// <summary>
    /// Unique ids of the debug elements drawn into a document, kept in that document's extensible
    /// storage the way AreaStorageEx keeps the area settings.
    /// </summary>
    public class XDebugStorageEx
    {
        public List<string> UniqueIds { get; set; } = new List<string>();

        public static Guid SchemaGuid = new Guid("3C7D1E55-8A0F-4B9E-9D62-0E4B7F1A2C93");
        public static string SchemaName = "XDebugStorageExV1";
        public static string DataStorageName = "6A1F0C3E-2B7D-4E58-A9C4-5D8E3B1F7A20";

        public IList<string> Get(Document doc)
        {
            XDebugStorageEx find = XStorageUtil.ReadDataFromStringFieldStorage_<XDebugStorageEx>(SchemaName, SchemaGuid.ToString(), DataStorageName, doc, true);
            return find == null ? new List<string>() : find.UniqueIds;
        }

        /// <summary>
        /// Records one more element; runs inside the caller's transaction.
        /// </summary>
        public void Set(Document doc, string uniqueId)
        {
            XDebugStorageEx data = new XDebugStorageEx();
            data.UniqueIds.AddRange(Get(doc));
            data.UniqueIds.Add(uniqueId);
            XStorageUtil.WriteStringFieldToStorage(SchemaName, SchemaGuid.ToString(), DataStorageName, data, doc);
        }

        /// <summary>
        /// Clears the record in a transaction of its own.
        /// </summary>
        public void ReSet(Document doc)
        {
            using (Transaction trans = new Transaction(doc, "Reset Debug Storage"))
            {
                trans.Start();
                XStorageUtil.WriteStringFieldToStorage(SchemaName, SchemaGuid.ToString(), DataStorageName, new XDebugStorageEx(), doc);
                trans.Commit();
            }
        }
    }
}
