extern alias part001;
extern alias part002;

using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using SolveRia_Common_CS.Handlers.Element;
using SolveRia_Common_CS.Handlers.Element.Definitions;
using SolveRia_Common_CS.SolveriaGeometry;

namespace Example
{
    /// <summary>
    /// The host's part: a Revit session (in the stand-in) with a small project, and one part of the
    /// element module started in it as Revit starts it, then created as SolveRia creates it.
    /// </summary>
    public class Session
    {
        public const string REVIT_VERSION = "2024";
        private const double METRES_PER_FOOT = 0.3048;

        private Session(Document document, IObjectHandler objects, ISlabHandler slabs, IRoofHandler roofs,
            Func<DetailsType, IList<TObjectInfo>, IList<string>> placeObjects)
        {
            Document = document;
            Objects = objects;
            Slabs = slabs;
            Roofs = roofs;
            PlaceObjects = placeObjects;
        }

        public Document Document { get; }
        public IObjectHandler Objects { get; }
        public ISlabHandler Slabs { get; }
        public IRoofHandler Roofs { get; }
        public Func<DetailsType, IList<TObjectInfo>, IList<string>> PlaceObjects { get; }

        /// <param name="part">"001" or "002".</param>
        public static Session Start(string part)
        {
            var app = new Application(REVIT_VERSION);
            var uiApp = new UIApplication(app) { ActiveUIDocument = new UIDocument(BuildProject()) };
            var startup = new UIControlledApplication(app);
            switch (part)
            {
                case "001":
                    new part001::Solveria.Addon.RevitAddon().OnStartup(startup);
                    var handler001 = new part001::Solveria.Addon.Element.ElementHandler(uiApp);
                    return new Session(uiApp.ActiveUIDocument.Document, handler001.Objects, handler001.Slabs, handler001.Roofs, handler001.PlaceObjects);
                case "002":
                    new part002::Solveria.Addon.RevitAddon().OnStartup(startup);
                    var handler002 = new part002::Solveria.Addon.Element.ElementHandler(uiApp);
                    return new Session(uiApp.ActiveUIDocument.Document, handler002.Objects, handler002.Slabs, handler002.Roofs, handler002.PlaceObjects);
                default:
                    throw new ArgumentException($"Unknown part '{part}': give 001 or 002.");
            }
        }

        /// <summary>
        /// Two levels (0 and 3 m); a 250 mm floor type (200 concrete, 50 screed); a 310 mm roof type
        /// (200 concrete, 100 insulation, 10 without material); a 10 x 8 m floor with a 2 x 2 m
        /// opening on the ground level, a 5 x 4 m floor and a 10 x 8 m flat roof on the upper one.
        /// </summary>
        private static Document BuildProject()
        {
            var document = new Document();
            var concrete = Material.Create(document, "Concrete");
            var screed = Material.Create(document, "Screed");
            var insulation = Material.Create(document, "Insulation");
            var floorType = new FloorType(document, "Floor 250");
            floorType.SetCompoundStructure(Layers(Tuple.Create(0.2, concrete), Tuple.Create(0.05, screed)));
            var roofType = new RoofType(document, "Roof 310");
            roofType.SetCompoundStructure(Layers(Tuple.Create(0.2, concrete), Tuple.Create(0.1, insulation), Tuple.Create(0.01, ElementId.InvalidElementId)));
            var ground = Level.Create(document, 0);
            var upper = Level.Create(document, Feet(3));

            Floor.Create(document, new[] { Rectangle(0, 0, 10, 8), Rectangle(4, 3, 2, 2, true) }, floorType.Id, ground.Id);
            Floor.Create(document, new[] { Rectangle(0, 0, 5, 4) }, floorType.Id, upper.Id);
            FootPrintRoof.Create(document, new[] { Rectangle(0, 0, 10, 8) }, roofType.Id, upper.Id);
            return document;
        }

        private static double Feet(double metres) => metres / METRES_PER_FOOT;

        /// <param name="layers">Width in metres and material of each layer.</param>
        private static CompoundStructure Layers(params Tuple<double, ElementId>[] layers) =>
            CompoundStructure.CreateSimpleCompoundStructure(layers.Select(l => new CompoundStructureLayer(Feet(l.Item1), l.Item2)).ToList());

        /// <summary>
        /// A rectangle in metres, counter-clockwise seen from above, or clockwise for an opening.
        /// </summary>
        private static CurveLoop Rectangle(double x, double y, double width, double depth, bool opening = false)
        {
            var corners = new[] { new XYZ(x, y, 0), new XYZ(x + width, y, 0), new XYZ(x + width, y + depth, 0), new XYZ(x, y + depth, 0) }
                .Select(c => c * Feet(1)).ToList();
            if (opening)
                corners.Reverse();
            return CurveLoop.Create(corners.Select((c, i) => (Curve)Line.CreateBound(c, corners[(i + 1) % corners.Count])).ToList());
        }

        /// <summary>
        /// An anchor marker as SolveRia sends it: a 0.3 x 0.2 m panel at (1, 2, 3) m, turned a
        /// quarter turn.
        /// </summary>
        public static TObjectInfo Anchor(double anchorsPerM2, string anchor, string lang = null)
        {
            var info = Marker();
            info.Attributes.ObjectParameters["nAnchorAmount"] = new TObjectParameter { RealValue = anchorsPerM2 };
            info.Attributes.ObjectParameters["stAnchor"] = new TObjectParameter { StringValue = anchor };
            if (lang != null)
                info.Attributes.ObjectParameters["stLang"] = new TObjectParameter { StringValue = lang };
            return info;
        }

        /// <summary>
        /// A wind-load marker as SolveRia sends it, loads in kN/m², placed as an anchor marker is.
        /// </summary>
        public static TObjectInfo WindLoad(double pull, double push)
        {
            var info = Marker();
            info.Attributes.ObjectParameters["iWindLoadPull"] = new TObjectParameter { RealValue = pull };
            info.Attributes.ObjectParameters["iWindLoadPush"] = new TObjectParameter { RealValue = push };
            return info;
        }

        private static TObjectInfo Marker()
        {
            var info = new TObjectInfo();
            info.Attributes.ObjectDocument = "ETICS_anchor";
            info.Attributes.ObjectParameters["polygonsarray"] = new TObjectParameter
            {
                Real2DArray = new double[,] { { 1, 0, 0, 0 }, { 1, 0.3, 0, 0 }, { 1, 0.3, 0.2, 0 }, { 1, 0, 0.2, 0 }, { 0, 0, 0, 0 } }
            };
            info.Placement.Position = new Point3D(1, 2, 3);
            info.Placement.Angle = Math.PI / 2;
            return info;
        }
    }
}
