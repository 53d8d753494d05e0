using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
using System.IO;

namespace XAreaApp.Areas
{
    /// <summary>
    /// Creates shared parameters through a temporary shared parameter file and binds them to the
    /// model. The application's own shared parameter file setting is put back afterwards.
    /// </summary>
    internal class SharedParameterUtils
    {
        /// <summary>
        /// Each property becomes a definition with its own GUID in a group named setupName, and is
        /// bound as an instance parameter to its categories under its group, in one transaction.
        /// A parameter already bound is bound again rather than doubled. No transaction may be open.
        /// </summary>
        public void CreateParameterSetup(Document doc, List<SharedProperty> properties, string setupName)
        {
            var app = doc.Application;
            string oldFile = app.SharedParametersFilename;
            string tempFile = Path.Combine(Path.GetTempPath(), setupName + ".txt");
            File.WriteAllText(tempFile, "");
            try
            {
                app.SharedParametersFilename = tempFile;
                DefinitionFile file = app.OpenSharedParameterFile();
                DefinitionGroup group = file.Groups.Create(setupName);
                using (Transaction trans = new Transaction(doc, "Create Shared Parameters"))
                {
                    trans.Start();
                    foreach (SharedProperty prop in properties)
                    {
                        var options = new ExternalDefinitionCreationOptions(prop.Name, prop.DataType)
                        {
                            GUID = prop.Guid,
                            Visible = prop.Visible,
                            Description = prop.Description,
                        };
                        Definition definition = group.Definitions.Create(options);
                        CategorySet categories = new CategorySet();
                        foreach (long id in prop.BindingCategoryIds)
                            categories.Insert(Category.GetCategory(doc, new ElementId(id)));
                        InstanceBinding binding = new InstanceBinding(categories);
                        if (!doc.ParameterBindings.Insert(definition, binding, prop.GroupTypeId))
                            doc.ParameterBindings.ReInsert(definition, binding, prop.GroupTypeId);
                    }
                    trans.Commit();
                }
            }
            finally
            {
                app.SharedParametersFilename = oldFile;
                File.Delete(tempFile);
            }
        }
    }
}
