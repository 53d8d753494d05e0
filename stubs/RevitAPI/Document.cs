// Stand-in for Revit's API: the in-memory model, its transactions and element collectors.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Autodesk.Revit.ApplicationServices;

namespace Autodesk.Revit.DB
{
    public class Document
    {
        internal Dictionary<long, Element> elements = new Dictionary<long, Element>();
        internal Dictionary<long, Category> categories = new Dictionary<long, Category>();
        internal long nextId = 1;
        internal long activeViewId = -1;
        internal List<long> selection = new List<long>();
        internal List<long> scheduleFolders = new List<long>(), sheetFolders = new List<long>();
        internal List<string> worksets = new List<string>();
        internal long familyCategory = -1;
        internal readonly Units units = new Units(UnitSystem.Metric);
        internal readonly BindingMap bindings;
        [NonSerialized] internal List<object> transactions = new List<object>();
        [NonSerialized] internal int internalEdit;
        [NonSerialized] internal List<FailureMessageAccessor> failures = new List<FailureMessageAccessor>();
        [NonSerialized] readonly Application app;

        internal Document(Application application, bool isFamily)
        {
            app = application;
            IsFamilyDocument = isFamily;
            bindings = new BindingMap(this);
        }

        /// <summary>Revit's own categories with their graphics styles, and a text type, in every model.</summary>
        internal void AddBuiltIns()
        {
            internalEdit++;
            foreach (BuiltInCategory c in Enum.GetValues(typeof(BuiltInCategory)))
                if (c != BuiltInCategory.INVALID && !categories.ContainsKey((long)c)) AddCategory((long)c, CategoryName(c), null);
            if (!elements.Values.OfType<TextNoteType>().Any()) AddElement(new TextNoteType(), "2.5mm Arial");
            internalEdit--;
        }

        static string CategoryName(BuiltInCategory c) => c switch
        {
            BuiltInCategory.OST_GenericModel => "Generic Models",
            BuiltInCategory.OST_ProjectInformation => "Project Information",
            BuiltInCategory.OST_MEPSpaces => "Spaces",
            BuiltInCategory.OST_VolumeOfInterest => "Scope Boxes",
            _ => c.ToString().Substring(4),
        };

        public Application Application => app;
        public string PathName { get; internal set; } = "";
        public string Title { get; internal set; } = "";
        public bool IsFamilyDocument { get; }
        public bool IsWorkshared { get; internal set; }
        public bool IsModifiable => transactions.Count > 0 || internalEdit > 0;
        public ProjectInfo ProjectInformation => elements.Values.OfType<ProjectInfo>().FirstOrDefault();
        public Settings Settings => new Settings(this);
        public BindingMap ParameterBindings => bindings;
        public Creation.Document Create => new Creation.Document(this);
        public Creation.FamilyItemFactory FamilyCreate => new Creation.FamilyItemFactory(this);
        public Units GetUnits() => units;

        public Element GetElement(ElementId id) => id != null && elements.TryGetValue(id.Value, out var e) ? e : null;
        public Element GetElement(string uniqueId) => elements.Values.FirstOrDefault(e => e.UniqueId == uniqueId);
        public Element GetElement(Reference reference) => GetElement(reference.ElementId);

        public ICollection<ElementId> Delete(ElementId id) => Delete(new List<ElementId> { id });
        public ICollection<ElementId> Delete(ICollection<ElementId> ids)
        {
            Modify();
            var deleted = new List<ElementId>();
            var queue = new Queue<long>(ids.Select(i => i.Value));
            while (queue.Count > 0)
            {
                long id = queue.Dequeue();
                if (!elements.Remove(id)) continue;
                deleted.Add(new ElementId(id));
                foreach (var dependent in elements.Values.Where(e => e.hostId == id || e.ownerViewId == id).ToList())
                    queue.Enqueue(dependent.Id.Value);
            }
            return deleted;
        }

        /// <summary>
        /// Revit recalculates the model here, but this stub does nothing.
        /// </summary>
        public void Regenerate() { }

        public WorksetId GetWorksetId(ElementId id)
        {
            var e = GetElement(id);
            return e == null || string.IsNullOrEmpty(e.workset) ? WorksetId.InvalidWorksetId : new WorksetId(worksets.IndexOf(e.workset) + 1);
        }
        public WorksetTable GetWorksetTable() => new WorksetTable(this);

        /// <summary>
        /// The group is ignored: this stub gives the first text note type for any group, where
        /// Revit gives the default type of the group asked for.
        /// </summary>
        public ElementId GetDefaultElementTypeId(ElementTypeGroup group) =>
            elements.Values.OfType<TextNoteType>().Select(t => t.Id).FirstOrDefault() ?? ElementId.InvalidElementId;

        public bool Save()
        {
            ModelFile.Write(this, PathName);
            return true;
        }
        public void SaveAs(string path)
        {
            string folder = Path.GetDirectoryName(Path.GetFullPath(path));
            if (path.Contains(":") || !Directory.Exists(folder)) throw new IOException("The folder of " + path + " does not exist.");
            PathName = path;
            Save();
        }
        public bool Close() => Close(true);
        public bool Close(bool saveModified)
        {
            if (saveModified && PathName != "") Save();
            app.documents.Remove(this);
            return true;
        }

        /// <summary>Loads this family document into a project as a family with one type.</summary>
        public Family LoadFamily(Document targetDocument)
        {
            if (!IsFamilyDocument || targetDocument.IsModifiable) throw new InvalidOperationException("The target document has an open transaction.");
            targetDocument.internalEdit++;
            try
            {
                var family = targetDocument.AddElement(new Family(), Title, familyCategory);
                var symbol = targetDocument.AddElement(new FamilySymbol(), Title, familyCategory);
                symbol.familyId = family.Id.Value;
                symbol.placementPoints = elements.Values.OfType<ReferencePoint>().Count(p => p.adaptive);
                family.symbolIds.Add(symbol.Id.Value);
                return family;
            }
            finally { targetDocument.internalEdit--; }
        }

        internal void Modify()
        {
            if (!IsModifiable) throw new InvalidOperationException("The document has no open transaction, so it cannot be modified.");
        }

        internal long NextId() => nextId++;

        internal T AddElement<T>(T e, string name = "", long category = -1) where T : Element
        {
            Modify();
            e.doc = this;
            e.Id = new ElementId(NextId());
            e.UniqueId = Guid.NewGuid() + "-" + e.Id.Value.ToString("x8");
            e.name = name;
            if (category != -1) e.categoryId = category;
            e.Init();
            elements.Add(e.Id.Value, e);
            bindings.Apply(e);
            return e;
        }

        internal Category GetCategory(long id) => categories.TryGetValue(id, out var c) ? c : null;

        internal Category AddCategory(long id, string name, Category parent)
        {
            var c = new Category { doc = this, Id = new ElementId(id), name = name, parent = parent };
            categories[id] = c;
            internalEdit++;
            var style = AddElement(new GraphicsStyle(), name);
            internalEdit--;
            c.styleId = style.Id.Value;
            return c;
        }

        internal void PostWarning(FailureDefinitionId id, string text) => failures.Add(new FailureMessageAccessor(id, text));

        // Snapshots for RollBack: every field of the document, its elements, their parameters and the
        // categories is copied, collections one level deep, and written back on RollBack.
        static readonly Dictionary<Type, FieldInfo[]> fieldCache = new Dictionary<Type, FieldInfo[]>();

        static FieldInfo[] Fields(Type type)
        {
            if (fieldCache.TryGetValue(type, out var f)) return f;
            var list = new List<FieldInfo>();
            for (var t = type; t != null && t != typeof(object); t = t.BaseType)
                list.AddRange(t.GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly)
                    .Where(x => !x.IsNotSerialized && !x.IsInitOnly));
            return fieldCache[type] = list.ToArray();
        }

        static object CopyValue(object v) => (v is ICollection || v is ISet<long>) && !(v is Array) ? Activator.CreateInstance(v.GetType(), v) : v;

        internal object TakeSnapshot()
        {
            var objects = new List<object> { this, units, bindings };
            objects.AddRange(categories.Values);
            foreach (var e in elements.Values)
            {
                objects.Add(e);
                objects.AddRange(e.parameters);
            }
            return objects.Select(o => (o, Fields(o.GetType()).Select(f => CopyValue(f.GetValue(o))).ToArray())).ToList();
        }

        internal void Restore(object snapshot)
        {
            foreach (var (o, values) in (List<(object, object[])>)snapshot)
            {
                var fields = Fields(o.GetType());
                for (int i = 0; i < fields.Length; i++) fields[i].SetValue(o, CopyValue(values[i]));
            }
        }
    }

    public class Transaction : IDisposable
    {
        readonly Document doc;
        string name;
        object snapshot;
        TransactionStatus status = TransactionStatus.Uninitialized;
        FailureHandlingOptions options = new FailureHandlingOptions();

        public Transaction(Document document) : this(document, "") { }
        public Transaction(Document document, string name) { doc = document; this.name = name; }

        public TransactionStatus Start() => Start(name);
        public TransactionStatus Start(string transactionName)
        {
            if (doc.transactions.Count > 0) throw new InvalidOperationException("Another transaction is already open in the document.");
            name = transactionName;
            snapshot = doc.TakeSnapshot();
            doc.transactions.Add(this);
            return status = TransactionStatus.Started;
        }

        public TransactionStatus Commit()
        {
            End();
            var accessor = new FailuresAccessor(doc);
            // The preprocessor's result is ignored, so returning ProceedWithRollBack still commits
            // here. Revit rolls the transaction back in that case.
            if (doc.failures.Count > 0) options.Preprocessor?.PreprocessFailures(accessor);
            foreach (var f in doc.failures) Console.WriteLine("Warning: " + f.GetDescriptionText());
            doc.failures.Clear();
            return status = TransactionStatus.Committed;
        }

        public TransactionStatus RollBack()
        {
            End();
            doc.Restore(snapshot);
            doc.failures.Clear();
            return status = TransactionStatus.RolledBack;
        }

        void End()
        {
            if (status != TransactionStatus.Started) throw new InvalidOperationException("The transaction has not been started.");
            doc.transactions.Clear();
        }

        public bool HasStarted() => status != TransactionStatus.Uninitialized;
        public FailureHandlingOptions GetFailureHandlingOptions() => options;
        public void SetFailureHandlingOptions(FailureHandlingOptions failureOptions) { options = failureOptions; }

        public void Dispose()
        {
            if (status == TransactionStatus.Started) RollBack();
        }
    }

    public class SubTransaction : IDisposable
    {
        readonly Document doc;
        object snapshot;
        TransactionStatus status = TransactionStatus.Uninitialized;

        public SubTransaction(Document document) { doc = document; }

        public TransactionStatus Start()
        {
            if (doc.transactions.Count == 0) throw new InvalidOperationException("A sub-transaction needs an open transaction.");
            snapshot = doc.TakeSnapshot();
            doc.transactions.Add(this);
            return status = TransactionStatus.Started;
        }

        public TransactionStatus Commit()
        {
            End();
            return status = TransactionStatus.Committed;
        }

        public TransactionStatus RollBack()
        {
            End();
            doc.Restore(snapshot);
            return status = TransactionStatus.RolledBack;
        }

        void End()
        {
            if (status != TransactionStatus.Started || doc.transactions.LastOrDefault() != this)
                throw new InvalidOperationException("The sub-transaction is not the innermost one open.");
            doc.transactions.RemoveAt(doc.transactions.Count - 1);
        }

        public void Dispose()
        {
            if (status == TransactionStatus.Started && doc.transactions.Contains(this)) RollBack();
        }
    }

    public class FailureHandlingOptions
    {
        internal IFailuresPreprocessor Preprocessor;
        public FailureHandlingOptions SetFailuresPreprocessor(IFailuresPreprocessor preprocessor)
        {
            Preprocessor = preprocessor;
            return this;
        }
    }

    public interface IFailuresPreprocessor
    {
        FailureProcessingResult PreprocessFailures(FailuresAccessor failuresAccessor);
    }

    public class FailureDefinitionId : IEquatable<FailureDefinitionId>
    {
        internal FailureDefinitionId(Guid guid) { Guid = guid; }
        public Guid Guid { get; }
        public bool Equals(FailureDefinitionId other) => other is not null && other.Guid == Guid;
        public override bool Equals(object obj) => Equals(obj as FailureDefinitionId);
        public override int GetHashCode() => Guid.GetHashCode();
        public static bool operator ==(FailureDefinitionId a, FailureDefinitionId b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(FailureDefinitionId a, FailureDefinitionId b) => !(a == b);
    }

    public static class BuiltInFailures
    {
        public static class OverlapFailures
        {
            public static FailureDefinitionId DuplicateInstances => new FailureDefinitionId(new Guid("b4176cef-6086-45a7-a066-6c1b6a2e1e8a"));
        }
    }

    public class FailureMessageAccessor
    {
        readonly FailureDefinitionId id;
        readonly string text;
        internal FailureMessageAccessor(FailureDefinitionId id, string text) { this.id = id; this.text = text; }
        public FailureDefinitionId GetFailureDefinitionId() => id;
        public string GetDescriptionText() => text;
    }

    public class FailuresAccessor
    {
        readonly Document doc;
        internal FailuresAccessor(Document document) { doc = document; }
        public IList<FailureMessageAccessor> GetFailureMessages() => doc.failures.ToList();
        public void DeleteWarning(FailureMessageAccessor failure) => doc.failures.Remove(failure);
    }

    public abstract class ElementFilter
    {
        internal abstract bool Passes(Element e);
    }

    public class ElementClassFilter : ElementFilter
    {
        readonly Type type;
        public ElementClassFilter(Type type) { this.type = type; }
        internal override bool Passes(Element e) => type.IsInstanceOfType(e);
    }

    public class ElementMulticategoryFilter : ElementFilter
    {
        readonly HashSet<long> ids;
        public ElementMulticategoryFilter(ICollection<ElementId> categoryIds) { ids = new HashSet<long>(categoryIds.Select(i => i.Value)); }
        internal override bool Passes(Element e) => ids.Contains(e.categoryId);
    }

    public class FilteredElementCollector : IEnumerable<Element>
    {
        readonly Func<IEnumerable<Element>> source;
        readonly List<Func<Element, bool>> filters = new List<Func<Element, bool>>();

        public FilteredElementCollector(Document document) { source = () => document.elements.Values; }
        public FilteredElementCollector(Document document, ElementId viewId)
        {
            var view = document.GetElement(viewId) as View ?? throw new ArgumentException("viewId is not a view.");
            source = () => view.Shown();
        }
        public FilteredElementCollector(Document document, ICollection<ElementId> elementIds)
        {
            source = () => elementIds.Select(document.GetElement).Where(e => e != null);
        }

        FilteredElementCollector Where(Func<Element, bool> f)
        {
            filters.Add(f);
            return this;
        }

        public FilteredElementCollector OfClass(Type type) => Where(type.IsInstanceOfType);
        public FilteredElementCollector OfCategory(BuiltInCategory category) => Where(e => e.categoryId == (long)category);
        public FilteredElementCollector OfCategoryId(ElementId categoryId) => Where(e => e.categoryId == categoryId.Value);
        public FilteredElementCollector WhereElementIsElementType() => Where(e => e is ElementType);
        public FilteredElementCollector WhereElementIsNotElementType() => Where(e => !(e is ElementType));
        public FilteredElementCollector WherePasses(ElementFilter filter) => Where(filter.Passes);

        /// <summary>
        /// A collector with no filter yields every element in this stub. Revit throws when a
        /// collector without a filter is iterated.
        /// </summary>
        List<Element> Evaluate() => source().Where(e => filters.All(f => f(e))).OrderBy(e => e.Id.Value).ToList();
        public Element FirstElement() => Evaluate().FirstOrDefault();
        public ICollection<ElementId> ToElementIds() => Evaluate().Select(e => e.Id).ToList();
        public FilteredElementIterator GetElementIterator() => new FilteredElementIterator(Evaluate());
        public IEnumerator<Element> GetEnumerator() => Evaluate().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class FilteredElementIterator : IEnumerator<Element>
    {
        readonly List<Element> items;
        int index = -1;
        internal FilteredElementIterator(List<Element> elements) { items = elements; }
        public Element Current => items[index];
        object IEnumerator.Current => Current;
        public bool MoveNext() => ++index < items.Count;
        public void Reset() { index = -1; }
        public void Dispose() { }
    }
}
