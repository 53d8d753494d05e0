// Stand-in for Revit's API: the application, which opens and creates models, and the shared
// parameter file with its definitions and bindings.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.ApplicationServices
{
    public class Application
    {
        internal readonly List<Document> documents = new List<Document>();
        int families;

        /// <summary>
        /// Revit gives the user name set in its own options, which can differ from the system
        /// login. This stub always gives the system login.
        /// </summary>
        public string Username => Environment.UserName;
        /// <summary>Family templates shipped with the stand-in, beside this assembly.</summary>
        public string FamilyTemplatePath { get; set; } = Path.Combine(Path.GetDirectoryName(new Uri(typeof(Application).Assembly.CodeBase).LocalPath), "FamilyTemplates");
        public string SharedParametersFilename { get; set; } = "";
        public double ShortCurveTolerance => 1.0 / 256.0;

        public Document OpenDocumentFile(string filePath)
        {
            var doc = ModelFile.Read(this, filePath);
            documents.Add(doc);
            return doc;
        }

        public Document NewFamilyDocument(string templateFileName)
        {
            var doc = ModelFile.Read(this, templateFileName);
            doc.PathName = "";
            doc.Title = "Family" + ++families;
            documents.Add(doc);
            return doc;
        }

        public Document NewProjectDocument(UnitSystem unitSystem)
        {
            var doc = new Document(this, false) { Title = "Project" + (documents.Count + 1) };
            doc.units.CopyFrom(new Units(unitSystem));
            doc.AddBuiltIns();
            documents.Add(doc);
            return doc;
        }

        public DefinitionFile OpenSharedParameterFile() =>
            File.Exists(SharedParametersFilename) ? new DefinitionFile(SharedParametersFilename) : null;
    }
}

namespace Autodesk.Revit.DB
{
    /// <summary>A shared parameter file: groups and parameter lines, tab-separated.</summary>
    public class DefinitionFile
    {
        internal DefinitionFile(string path) { Filename = path; }
        public string Filename { get; }
        public DefinitionGroups Groups => new DefinitionGroups(this);
    }

    public class DefinitionGroups
    {
        readonly DefinitionFile file;
        internal DefinitionGroups(DefinitionFile definitionFile) { file = definitionFile; }
        List<DefinitionGroup> Read() => File.ReadAllLines(file.Filename).Where(l => l.StartsWith("GROUP\t"))
            .Select(l => new DefinitionGroup(file, l.Split('\t')[2], int.Parse(l.Split('\t')[1]))).ToList();
        public DefinitionGroup Create(string name)
        {
            var groups = Read();
            if (groups.Any(g => g.Name == name)) throw new ArgumentException("The group already exists.");
            int id = groups.Count + 1;
            File.AppendAllText(file.Filename, "GROUP\t" + id + "\t" + name + Environment.NewLine);
            return new DefinitionGroup(file, name, id);
        }
    }

    public class DefinitionGroup
    {
        internal readonly DefinitionFile file;
        internal readonly int id;
        internal DefinitionGroup(DefinitionFile definitionFile, string name, int groupId) { file = definitionFile; Name = name; id = groupId; }
        public string Name { get; }
        public Definitions Definitions => new Definitions(this);
    }

    public class Definitions
    {
        readonly DefinitionGroup group;
        internal Definitions(DefinitionGroup definitionGroup) { group = definitionGroup; }
        List<Definition> Read() => File.ReadAllLines(group.file.Filename).Select(l => l.Split('\t'))
            .Where(f => f[0] == "PARAM" && f[4] == group.id.ToString())
            .Select(f => (Definition)new ExternalDefinition(f[2], new ForgeTypeId(f[3]), new Guid(f[1]))).ToList();
        public Definition Create(ExternalDefinitionCreationOptions options)
        {
            if (Read().Any(d => d.Name == options.Name)) throw new ArgumentException("The parameter already exists in the group.");
            var guid = options.GUID == Guid.Empty ? Guid.NewGuid() : options.GUID;
            File.AppendAllText(group.file.Filename, string.Join("\t", "PARAM", guid, options.Name, options.Type.TypeId, group.id,
                options.Description.Replace('\t', ' ').Replace('\n', ' '), options.Visible ? "1" : "0") + Environment.NewLine);
            return new ExternalDefinition(options.Name, options.Type, guid);
        }
    }

    public class ExternalDefinitionCreationOptions
    {
        public ExternalDefinitionCreationOptions(string name, ForgeTypeId dataType) { Name = name; Type = dataType; }
        public string Name { get; set; }
        public ForgeTypeId Type { get; set; }
        public Guid GUID { get; set; } = Guid.Empty;
        public string Description { get; set; } = "";
        public bool Visible { get; set; } = true;
    }

    public class CategorySet : IEnumerable<Category>
    {
        readonly List<Category> items = new List<Category>();
        public bool Insert(Category category)
        {
            if (category == null || Contains(category)) return false;
            items.Add(category);
            return true;
        }
        public bool Contains(Category category) => items.Any(c => c.Id == category.Id);
        public IEnumerator<Category> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public abstract class Binding { }

    public class ElementBinding : Binding
    {
        protected ElementBinding(CategorySet categories) { Categories = categories; }
        public CategorySet Categories { get; set; }
    }

    public class InstanceBinding : ElementBinding
    {
        public InstanceBinding(CategorySet categories) : base(categories) { }
    }

    /// <summary>The model's parameter bindings: a bound parameter is on every element of its categories.</summary>
    public class BindingMap
    {
        readonly Document doc;
        internal Dictionary<string, (Definition definition, ElementBinding binding, ForgeTypeId group)> map =
            new Dictionary<string, (Definition, ElementBinding, ForgeTypeId)>();
        internal BindingMap(Document document) { doc = document; }

        static string Key(Definition d) => d.Guid != Guid.Empty ? d.Guid.ToString() : d.Name;
        public bool Contains(Definition definition) => map.ContainsKey(Key(definition));

        public bool Insert(Definition definition, Binding binding, ForgeTypeId groupTypeId) =>
            !Contains(definition) && ReInsert(definition, binding, groupTypeId);

        public bool ReInsert(Definition definition, Binding binding, ForgeTypeId groupTypeId)
        {
            doc.Modify();
            map[Key(definition)] = (definition, (ElementBinding)binding, groupTypeId);
            if (!doc.elements.Values.OfType<ParameterElement>().Any(p => Key(p.GetDefinition()) == Key(definition)))
                doc.AddElement(definition is ExternalDefinition ? new SharedParameterElement() : new ParameterElement(), definition.Name).definition = definition;
            foreach (var e in doc.elements.Values.ToList()) Apply(e);
            return true;
        }

        internal void Apply(Element e)
        {
            foreach (var (definition, binding, _) in map.Values)
                if (binding.Categories.Any(c => c.Id.Value == e.categoryId) && !(e is ElementType)) e.AddParameter(definition);
        }
    }
}
