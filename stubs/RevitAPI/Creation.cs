// Stand-in for the Revit host's creation API (Autodesk.Revit.Creation): not Revit, only the members
// that the add-in calls, written from its calls.
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace Autodesk.Revit.Creation
{
    public class FamilyInstanceCreationData
    {
        public FamilyInstanceCreationData(XYZ location, FamilySymbol symbol, StructuralType structuralType)
        {
            Location = location;
            Symbol = symbol;
        }

        internal XYZ Location { get; }
        internal FamilySymbol Symbol { get; }
        public Line Axis { get; set; }
        public double RotateAngle { get; set; }
    }

    public class Document
    {
        private readonly DB.Document document;

        internal Document(DB.Document document)
        {
            this.document = document;
        }

        /// <summary>
        /// Places one instance for each item, turned by its angle about its axis.
        /// </summary>
        public ICollection<ElementId> NewFamilyInstances2(List<FamilyInstanceCreationData> dataList) =>
            dataList.Select(d => new FamilyInstance(document, d.Symbol, new LocationPoint(d.Location, d.RotateAngle)).Id).ToList();
    }

    public class FamilyItemFactory
    {
        private readonly DB.Document document;

        internal FamilyItemFactory(DB.Document document)
        {
            this.document = document;
        }

        public Extrusion NewExtrusion(bool isSolid, CurveArrArray profile, SketchPlane sketchPlane, double end) =>
            new Extrusion(document, profile);

        public ModelText NewModelText(string text, ModelTextType modelTextType, SketchPlane sketchPlane, XYZ position, HorizontalAlign horizontalAlign, double depth) =>
            new ModelText(document, text);
    }
}
