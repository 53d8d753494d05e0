/*
 * Holds the dialog's three settings and stores them in the document as a string field, identified
 * by a schema name, a schema GUID and a data storage name.
 */
using Autodesk.Revit.DB;
using System;
using System.Windows.Forms;
using XLabUtil;

namespace XAreaApp.Areas
{
    public class AreaStorageEx
    {
        public long ViewScheduleId { get; set; } = -1;
        public bool UseFilledRegions { get; set; } = false;
        public bool IncludeLinks { get; set; } = false;

        public static Guid SchemaGuid = new Guid("9307E46B-BFB3-41AB-8A55-67929E6DB861");
        public static string SchemaName = "AreaStorageExV1";
        public static string DataStorageName = "D0DBA0F7-BA17-4616-9B74-99B1CF123D1E";

        /// <summary>
        /// Returns the stored settings or, when nothing is read, a new object with the defaults: no
        /// schedule (-1) and both options off.
        /// </summary>
        public static AreaStorageEx GetSettings(Document doc)
        {
            AreaStorageEx find = XStorageUtil.ReadDataFromStringFieldStorage_<AreaStorageEx>(SchemaName, SchemaGuid.ToString(), DataStorageName, doc, true);
            if (find == null) find = new AreaStorageEx();
            return find;
        }
        /// <summary>
        /// Writes inside its own transaction, so the caller must not have one open. On an exception
        /// it shows the message, rolls the transaction back and returns false; otherwise it commits
        /// and returns the write result.
        /// </summary>
        public static bool SetSettings(AreaStorageEx data, Document doc)
        {
            bool ok = false;
            using (Transaction trans = new Transaction(doc, "Save Area Settings"))
            {
                trans.Start();
                try
                {
                    ok = XStorageUtil.WriteStringFieldToStorage(SchemaName, SchemaGuid.ToString(), DataStorageName, data, doc);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message);
                    trans.RollBack();
                    return false;
                }
                trans.Commit();
            }
            return ok;
        }
    }
}
