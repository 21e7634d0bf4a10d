// Stand-in for the Revit host's application, UI and IFC utility API (Autodesk.Revit.ApplicationServices,
// .UI, .DB.IFC): not Revit, only the members that the add-in, its example and its tests call, written
// from those callers.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.ApplicationServices
{
    public class ControlledApplication
    {
        public ControlledApplication(string versionNumber)
        {
            VersionNumber = versionNumber;
        }

        public string VersionNumber { get; }
    }

    public class Application : ControlledApplication
    {
        public Application(string versionNumber) : base(versionNumber) { }

        /// <summary>
        /// Opens a family document from a template file that lists, one a line, what the template
        /// holds: "material NAME", "parameter NAME" (a family parameter) or "subcategory NAME" (of
        /// Generic Models).
        /// </summary>
        public Document NewFamilyDocument(string templateFileName)
        {
            var document = new Document();
            foreach (var line in File.ReadAllLines(templateFileName).Where(l => l.Trim().Length > 0))
            {
                var kind = line.Substring(0, line.IndexOf(' '));
                var name = line.Substring(kind.Length + 1).Trim();
                if (kind == "material")
                    Material.Create(document, name);
                else if (kind == "parameter")
                    document.FamilyManager.Parameters[name] = new FamilyParameter(name);
                else if (kind == "subcategory")
                    document.Settings.Categories[BuiltInCategory.OST_GenericModel].SubCategories.Add(name);
                else
                    throw new InvalidDataException($"{templateFileName}: {line}");
            }
            return document;
        }
    }
}

namespace Autodesk.Revit.UI
{
    public enum Result
    {
        Succeeded,
    }

    public interface IExternalApplication
    {
        Result OnStartup(UIControlledApplication application);
        Result OnShutdown(UIControlledApplication application);
    }

    public class UIControlledApplication
    {
        public UIControlledApplication(ApplicationServices.ControlledApplication controlledApplication)
        {
            ControlledApplication = controlledApplication;
        }

        public ApplicationServices.ControlledApplication ControlledApplication { get; }
    }

    public class UIDocument
    {
        public UIDocument(Document document)
        {
            Document = document;
        }

        public Document Document { get; }
    }

    public class UIApplication
    {
        public UIApplication(ApplicationServices.Application application)
        {
            Application = application;
        }

        public ApplicationServices.Application Application { get; }
        public UIDocument ActiveUIDocument { get; set; }
    }
}

namespace Autodesk.Revit.DB.IFC
{
    public static class ExporterIFCUtils
    {
        /// <summary>
        /// Groups loops as an outer loop followed by its holes. The faces here have one outer loop
        /// each, the largest, so all loops form one group that starts with it.
        /// </summary>
        public static IList<IList<CurveLoop>> SortCurveLoops(IList<CurveLoop> loops) =>
            new List<IList<CurveLoop>> { loops.OrderByDescending(l => Polygon.Area(l.Points)).ToList() };

        /// <summary>
        /// The area inside the largest loop less that of the other loops, in square feet.
        /// </summary>
        public static double ComputeAreaOfCurveLoops(IList<CurveLoop> loops) => Polygon.NetArea(loops.Select(l => l.Points));
    }
}
