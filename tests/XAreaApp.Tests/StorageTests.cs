/*
 * Tests for XStorageUtil's record helpers on models opened from XML. Writes run inside Model.Edit
 * transactions and are read back through several read paths, including after a save and reopen and
 * in a second model. The records cover map fields keyed by element id or string, single string
 * fields and string dictionaries. Missing records give null or empty results, and a record is
 * found only by both its schema guid and its storage name.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using XLabUtil;
using Xunit;

public class StorageTests
{
    /// <summary>
    /// The payload type; only Text is checked after a round trip.
    /// </summary>
    public class Note
    {
        public string Text { get; set; }
    }

    [Fact]
    public void ObjectsWrittenToStorageReadBackAfterTheModelIsOpenedAgain()
    {
        var doc = Model.Open("<Element class=\"Level\" id=\"1\" />");
        string guid = Guid.NewGuid().ToString(), single = Guid.NewGuid().ToString();
        Model.Edit(doc, () =>
        {
            XStorageUtil.WriteMapFieldToStorage("Notes", guid, "notes", new ElementId(1), new Note { Text = "level" }, doc);
            XStorageUtil.WriteStringFieldToStorage("Single", single, "single", new Note { Text = "one" }, doc);
        });
        // Reads after Reopen see what was saved to the file, not what is held in memory.
        doc = Model.Reopen(doc);
        Assert.Equal("level", XStorageUtil.ReadDataFromDataMapFieldStorage_<Note>("Notes", guid, "notes", new ElementId(1), doc, false).Text);
        // This reads the same entry the low-level way: it finds the DataStorage by guid and name,
        // then reads the map entry by element id.
        Assert.Equal("level", XStorageUtil.ReadMapFieldFromElement<Note>(guid, XStorageUtil.GetDataStorage(guid, "notes", doc), new ElementId(1)).Text);

        // A second model under the same guids and names keeps its own values, "other" and "two".
        // Because of &&, the string write runs only if the map write returned true.
        var other = Model.Open("<Element class=\"Level\" id=\"1\" />");
        Model.Edit(other, () => XStorageUtil.WriteMapFieldToStorage("Notes", guid, "notes", new ElementId(1), new Note { Text = "other" }, other)
            && XStorageUtil.WriteStringFieldToStorage("Single", single, "single", new Note { Text = "two" }, other));
        Assert.Equal("other", XStorageUtil.ReadDataFromDataMapFieldStorage_<Note>("Notes", guid, "notes", new ElementId(1), other, false).Text);
        Assert.Equal("two", XStorageUtil.ReadDataFromStringFieldStorage_<Note>("Single", single, "single", other, true).Text);
    }

    [Fact]
    public void StringKeysAreOverwrittenAddedRenamedAndDeleted()
    {
        var doc = Model.Open("");
        string guid = Guid.NewGuid().ToString();
        Model.Edit(doc, () =>
        {
            XStorageUtil.WriteMapFieldToStorage("Notes", guid, "notes", "a", new Note { Text = "1" }, doc);
            // Writing key "a" twice overwrites it, so the keys stay a, b and "a" reads "2".
            XStorageUtil.WriteMapFieldToStorage("Notes", guid, "notes", "a", new Note { Text = "2" }, doc);
            XStorageUtil.WriteMapFieldToStorage("Notes", guid, "notes", "b", new Note { Text = "3" }, doc);
        });
        var map = XStorageUtil.ReadDataFromDataMapStringStorage_("Notes", guid, "notes", doc, true);
        Assert.Equal(new[] { "a", "b" }, map.Keys);
        Assert.Equal("2", XStorageUtil.ReadDataFromDataMapStringStorage_<Note>("Notes", guid, "notes", "a", doc, false).Text);

        // Each flag starts opposite to its expected value, so every assertion proves that the
        // call's result was assigned.
        bool renamed = true, deleted = true, renamedAgain = false, deletedAgain = false;
        Model.Edit(doc, () =>
        {
            // Renaming a to b fails because b exists, and deleting c fails because it is absent.
            // Since the failed rename left "a" in place, a→c then succeeds and b is deleted,
            // leaving only c.
            renamed = XStorageUtil.RenameDataMapFieldKey(doc, guid, "notes", "a", "b");
            deleted = XStorageUtil.DeleteDataMapFieldKey(doc, guid, "notes", "c");
            renamedAgain = XStorageUtil.RenameDataMapFieldKey(doc, guid, "notes", "a", "c");
            deletedAgain = XStorageUtil.DeleteDataMapFieldKey(doc, guid, "notes", "b");
        });
        Assert.False(renamed);
        Assert.False(deleted);
        Assert.True(renamedAgain && deletedAgain);
        Assert.Equal(new[] { "c" }, XStorageUtil.ReadDataFromDataMapStringStorage_("Notes", guid, "notes", doc, true).Keys);

        // guid is replaced inside the lambda, so the dictionary uses a fresh schema and the read
        // below uses the new guid.
        Model.Edit(doc, () => XStorageUtil.WriteMapFieldToStorage("Dictionary", guid = Guid.NewGuid().ToString(), "dict", new Dictionary<string, string> { ["k"] = "v" }, doc));
        Assert.Equal("v", XStorageUtil.ReadDataDictionary_("Dictionary", guid, "dict", doc, false)["k"]);
    }

    [Fact]
    public void MissingRecordsGiveDefaultsAndRecordsNeedBothNameAndSchema()
    {
        var doc = Model.Open("");
        string guid = Guid.NewGuid().ToString(), other = Guid.NewGuid().ToString();
        // On an empty model every read returns null or empty rather than throwing.
        Assert.Null(XStorageUtil.ReadDataFromDataMapFieldStorage_<Note>("Notes", guid, "notes", new ElementId(1), doc, false));
        Assert.Null(XStorageUtil.ReadDataFromDataMapFieldStorage_(guid, "notes", doc, false));
        Assert.Empty(XStorageUtil.ReadDataDictionary_("Notes", guid, "notes", doc, false));
        Assert.Empty(XStorageUtil.GetDataMapFieldFromElement(doc, "notes", guid));
        Assert.Null(XStorageUtil.ReadDataFromStringFieldStorage_<Note>("Notes", guid, "notes", doc, true));

        Model.Edit(doc, () =>
        {
            // The same name "same" under two guids makes two separate DataStorage elements, and a
            // lookup with an unmatched name gives null.
            XStorageUtil.WriteStringFieldToStorage("A", guid, "same", new Note { Text = "a" }, doc);
            XStorageUtil.WriteStringFieldToStorage("B", other, "same", new Note { Text = "b" }, doc);
        });
        Assert.NotEqual(XStorageUtil.GetDataStorage(guid, "same", doc).Id, XStorageUtil.GetDataStorage(other, "same", doc).Id);
        Assert.Equal("b", XStorageUtil.ReadDataFromStringFieldStorage_<Note>("B", other, "same", doc, false).Text);
        Assert.Null(XStorageUtil.GetDataStorage(guid, "other name", doc));

        var storage = XStorageUtil.GetDataStorage(guid, "same", doc);
        bool deleted = false;
        // Deleting the entity for guid makes the storage no longer found by guid and name.
        Model.Edit(doc, () => deleted = XStorageUtil.DeleteDataFromElement(storage, guid));
        Assert.True(deleted);
        Assert.Null(XStorageUtil.GetDataStorage(guid, "same", doc));
    }
}
