// Stands in for Revit: opens a model file through the Revit stand-in, creates the command that a
// ribbon button names from XAreaApp.dll, runs it, and saves the model when the command succeeded.
using System;
using System.IO;
using System.Reflection;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

static class Program
{
    [STAThread]
    static int Main(string[] args)
    {
        if (args.Length != 2)
        {
            Console.WriteLine("Usage: RevitHost <model file> <command class>");
            return 2;
        }
        var app = new Autodesk.Revit.ApplicationServices.Application();
        Document doc = app.OpenDocumentFile(Path.GetFullPath(args[0]));
        var assembly = Assembly.LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "XAreaApp.dll"));
        var command = (IExternalCommand)Activator.CreateInstance(assembly.GetType(args[1], true));
        string message = "";
        Result result = command.Execute(new ExternalCommandData(new UIApplication(doc)), ref message, new ElementSet());
        Console.WriteLine("Result: " + result + (result == Result.Succeeded ? "" : " " + message));
        if (result == Result.Succeeded) doc.Save();
        return result == Result.Succeeded ? 0 : 1;
    }
}
