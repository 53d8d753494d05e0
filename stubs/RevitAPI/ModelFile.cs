// Stand-in for Revit's API: the model file, a plain XML file with one line per element, which
// Application.OpenDocumentFile reads and Document.Save writes back.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace Autodesk.Revit.DB
{
    internal static class ModelFile
    {
        static readonly CultureInfo inv = CultureInfo.InvariantCulture;

        internal static Document Read(Application app, string path)
        {
            var root = XDocument.Load(path).Root;
            var doc = new Document(app, (bool?)root.Attribute("family") ?? false)
            {
                PathName = path,
                Title = Path.GetFileNameWithoutExtension(path),
                IsWorkshared = (bool?)root.Attribute("workshared") ?? false,
            };
            doc.familyCategory = CategoryId((string)root.Attribute("familyCategory"));
            if (root.Attribute("units") != null) doc.units.SetFormatOptions(SpecTypeId.Length, new FormatOptions(new ForgeTypeId("unit:" + (string)root.Attribute("units"))));
            doc.worksets = ((string)root.Attribute("worksets") ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            doc.scheduleFolders = Ids((string)root.Attribute("scheduleFolders")).ToList();
            doc.sheetFolders = Ids((string)root.Attribute("sheetFolders")).ToList();
            doc.activeViewId = (long?)root.Attribute("activeView") ?? -1;
            doc.selection = Ids((string)root.Attribute("selection")).ToList();
            var rows = root.Elements("Element").ToList();
            doc.nextId = rows.Select(x => (long)x.Attribute("id")).DefaultIfEmpty(0).Max() + 1;
            doc.internalEdit++;
            foreach (var x in rows)
            {
                var type = typeof(Element).Assembly.GetTypes().First(t => t.Name == (string)x.Attribute("class") && typeof(Element).IsAssignableFrom(t));
                var e = (Element)Activator.CreateInstance(type, true);
                e.doc = doc;
                e.Id = new ElementId((long)x.Attribute("id"));
                e.UniqueId = (string)x.Attribute("uid") ?? Guid.NewGuid() + "-" + e.Id.Value.ToString("x8");
                e.name = (string)x.Attribute("name") ?? "";
                if (x.Attribute("cat") != null) e.categoryId = CategoryId((string)x.Attribute("cat"));
                e.levelId = (long?)x.Attribute("level") ?? -1;
                e.ownerViewId = (long?)x.Attribute("view") ?? -1;
                e.typeId = (long?)x.Attribute("type") ?? -1;
                e.hostId = (long?)x.Attribute("host") ?? -1;
                e.designOptionId = (long?)x.Attribute("option") ?? -1;
                e.owner = (string)x.Attribute("owner") ?? "";
                e.updates = (string)x.Attribute("updates") ?? "";
                e.workset = (string)x.Attribute("workset") ?? "";
                if (x.Attribute("loc") != null) e.point = Points((string)x.Attribute("loc"))[0];
                if (x.Attribute("box") != null)
                {
                    var b = Points((string)x.Attribute("box"));
                    e.box = new BoundingBoxXYZ { Min = b[0], Max = b[1] };
                }
                if (x.Attribute("boundary") != null)
                    e.boundary = ((string)x.Attribute("boundary")).Split(';').Select(Points).ToList();
                if (e is SpatialElement s) s.area = (double?)x.Attribute("area") ?? 0;
                e.Read(x);
                e.Init();
                foreach (var p in x.Elements("P")) ReadParameter(e, p);
                foreach (var en in x.Elements("Entity")) ReadEntity(e, en);
                doc.elements.Add(e.Id.Value, e);
            }
            doc.internalEdit--;
            doc.AddBuiltIns();
            return doc;
        }

        static void ReadParameter(Element e, XElement x)
        {
            string name = (string)x.Attribute("n");
            Parameter p;
            if (x.Attribute("g") != null)
            {
                var guid = new Guid((string)x.Attribute("g"));
                p = e.get_Parameter(guid) ?? e.AddParameter(new ExternalDefinition(name, new ForgeTypeId((string)x.Attribute("s") ?? SpecTypeId.String.Text.TypeId), guid));
            }
            else if (Enum.TryParse(name, out BuiltInParameter bip))
                p = e.get_Parameter(bip) ?? e.AddParameter(bip, (StorageType)Enum.Parse(typeof(StorageType), (string)x.Attribute("t") ?? "String"));
            else
            {
                var spec = x.Attribute("s") == null ? null : new ForgeTypeId((string)x.Attribute("s"));
                var storage = x.Attribute("t") != null ? (StorageType)Enum.Parse(typeof(StorageType), (string)x.Attribute("t")) : spec != null ? Definition.StorageOf(spec) : StorageType.String;
                p = e.LookupParameter(name) ?? e.AddParameter(new InternalDefinition(name, storage, BuiltInParameter.INVALID, spec));
            }
            p.IsReadOnly = (bool?)x.Attribute("readOnly") ?? p.IsReadOnly;
            string v = (string)x.Attribute("v");
            if (v == null) return;
            switch (p.StorageType)
            {
                case StorageType.Double: p.value = double.Parse(v, inv); break;
                case StorageType.Integer: p.value = int.Parse(v, inv); break;
                case StorageType.ElementId: p.value = long.Parse(v, inv); break;
                default: p.value = v; break;
            }
        }

        /// <summary>
        /// Map keys come back as ElementId or string and every value as string, so a schema rebuilt
        /// here on load has only string values, while Revit's extensible storage also keeps int,
        /// double, bool, XYZ, Guid and other field types.
        /// </summary>
        static Type FieldType(string name) => name == "ElementId" ? typeof(ElementId) : name == null ? null : typeof(string);

        static void ReadEntity(Element e, XElement x)
        {
            var guid = new Guid((string)x.Attribute("schema"));
            var schema = Schema.Lookup(guid);
            if (schema == null)
            {
                var builder = new SchemaBuilder(guid);
                builder.SetSchemaName((string)x.Attribute("name") ?? "");
                foreach (var f in x.Elements("F"))
                {
                    var key = FieldType((string)f.Attribute("key"));
                    (key == null ? builder.AddSimpleField((string)f.Attribute("n"), typeof(string)) : builder.AddMapField((string)f.Attribute("n"), key, typeof(string)))
                        .SetDocumentation((string)f.Attribute("doc") ?? "");
                }
                schema = builder.Finish();
            }
            var entity = new Entity(schema);
            foreach (var f in x.Elements("F"))
            {
                var field = schema.GetField((string)f.Attribute("n"));
                if (field.KeyType == null) { entity.values[field.FieldName] = (string)f.Attribute("v"); continue; }
                var map = (System.Collections.IDictionary)Activator.CreateInstance(typeof(Dictionary<,>).MakeGenericType(field.KeyType, typeof(string)));
                foreach (var i in f.Elements("I"))
                    map[field.KeyType == typeof(ElementId) ? new ElementId(long.Parse((string)i.Attribute("k"), inv)) : (object)(string)i.Attribute("k")] = (string)i.Attribute("v");
                entity.values[field.FieldName] = map;
            }
            e.entities[guid] = entity;
        }

        internal static void Write(Document doc, string path)
        {
            var root = new XElement("Model",
                new XAttribute("activeView", doc.activeViewId),
                new XAttribute("selection", string.Join(" ", doc.selection)),
                new XAttribute("units", doc.units.GetFormatOptions(SpecTypeId.Length).GetUnitTypeId().TypeId.Substring(5)));
            if (doc.IsFamilyDocument) root.SetAttributeValue("family", true);
            if (doc.familyCategory != -1) root.SetAttributeValue("familyCategory", (BuiltInCategory)doc.familyCategory);
            if (doc.IsWorkshared) root.SetAttributeValue("workshared", true);
            if (doc.worksets.Count > 0) root.SetAttributeValue("worksets", string.Join(",", doc.worksets));
            if (doc.scheduleFolders.Count > 0) root.SetAttributeValue("scheduleFolders", string.Join(" ", doc.scheduleFolders));
            if (doc.sheetFolders.Count > 0) root.SetAttributeValue("sheetFolders", string.Join(" ", doc.sheetFolders));
            string head = root.ToString();
            var lines = new List<string> { "<?xml version=\"1.0\" encoding=\"utf-8\"?>", head.Substring(0, head.Length - 2).TrimEnd() + ">" };
            foreach (var e in doc.elements.Values.Where(e => !(e is GraphicsStyle)).OrderBy(e => e.Id.Value))
                lines.Add("  " + Row(e).ToString(SaveOptions.DisableFormatting));
            lines.Add("</Model>");
            File.WriteAllLines(path, lines);
        }

        static XElement Row(Element e)
        {
            var x = new XElement("Element", new XAttribute("class", e.GetType().Name), new XAttribute("id", e.Id.Value), new XAttribute("uid", e.UniqueId));
            void Add(string name, object value) { if (value != null) x.SetAttributeValue(name, value); }
            Add("name", e.name == "" ? null : e.name);
            Add("cat", e.categoryId == -1 ? null : Enum.IsDefined(typeof(BuiltInCategory), e.categoryId) ? ((BuiltInCategory)e.categoryId).ToString() : e.categoryId.ToString(inv));
            Add("level", e.levelId == -1 ? (object)null : e.levelId);
            Add("view", e.ownerViewId == -1 ? (object)null : e.ownerViewId);
            Add("type", e.typeId == -1 ? (object)null : e.typeId);
            Add("host", e.hostId == -1 ? (object)null : e.hostId);
            Add("option", e.designOptionId == -1 ? (object)null : e.designOptionId);
            Add("area", e is SpatialElement s ? s.area : (object)null);
            Add("loc", e.point == null ? null : Text(e.point));
            Add("box", e.box == null ? null : Text(e.box.Min) + ", " + Text(e.box.Max));
            Add("boundary", e.boundary == null ? null : string.Join("; ", e.boundary.Select(l => string.Join(", ", l.Select(Text)))));
            Add("owner", e.owner == "" ? null : e.owner);
            Add("updates", e.updates == "" ? null : e.updates);
            Add("workset", e.workset == "" ? null : e.workset);
            e.Write(x);
            foreach (var p in e.parameters.Where(p => p.compute == null))
            {
                var px = new XElement("P", new XAttribute("n", p.Definition.Name));
                if (p.Definition.Guid != Guid.Empty) px.SetAttributeValue("g", p.Definition.Guid);
                px.SetAttributeValue("s", p.Definition.DataType);
                if (!(p.Definition is ExternalDefinition)) px.SetAttributeValue("t", p.StorageType);
                if (p.IsReadOnly) px.SetAttributeValue("readOnly", true);
                if (p.value != null) px.SetAttributeValue("v", p.value is double d ? d.ToString("R", inv) : Convert.ToString(p.value, inv));
                x.Add(px);
            }
            foreach (var entity in e.entities.Values)
            {
                var ex = new XElement("Entity", new XAttribute("schema", entity.Schema.GUID), new XAttribute("name", entity.Schema.SchemaName));
                foreach (var field in entity.Schema.fields)
                {
                    var fx = new XElement("F", new XAttribute("n", field.FieldName), new XAttribute("doc", field.Documentation));
                    entity.values.TryGetValue(field.FieldName, out var v);
                    if (field.KeyType == null) { if (v != null) fx.SetAttributeValue("v", v); }
                    else
                    {
                        fx.SetAttributeValue("key", field.KeyType.Name);
                        if (v is System.Collections.IDictionary map)
                            foreach (System.Collections.DictionaryEntry kv in map)
                                fx.Add(new XElement("I", new XAttribute("k", kv.Key.ToString()), new XAttribute("v", kv.Value ?? "")));
                    }
                    ex.Add(fx);
                }
                x.Add(ex);
            }
            return x;
        }

        internal static long CategoryId(string text) =>
            text == null ? -1 : Enum.TryParse(text, out BuiltInCategory c) ? (long)c : long.Parse(text, inv);

        internal static HashSet<long> Ids(string text) =>
            new HashSet<long>((text ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(t => long.Parse(t, inv)));

        internal static string Text(XYZ p) => string.Join(" ", new[] { p.X, p.Y, p.Z }.Select(d => d.ToString("R", inv)));

        /// <summary>Points written as "x y z, x y z, ...".</summary>
        internal static List<XYZ> Points(string text) => text.Split(',').Select(t =>
        {
            var v = t.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(d => double.Parse(d, inv)).ToArray();
            return new XYZ(v[0], v[1], v[2]);
        }).ToList();

        /// <summary>Closed loops of lines through each boundary's points.</summary>
        internal static IList<CurveLoop> Loops(List<List<XYZ>> boundary) => (boundary ?? new List<List<XYZ>>()).Select(pts =>
            CurveLoop.Create(pts.Select((p, i) => (Curve)Line.CreateBound(p, pts[(i + 1) % pts.Count])).ToList())).ToList();

        internal static double Area(List<List<XYZ>> boundary) => IFC.ExporterIFCUtils.ComputeAreaOfCurveLoops(Loops(boundary));
    }
}
