/*
 * Runs the element module's object, slab and roof handlers against the example project and checks
 * what they place in the Revit document and what they export. The abstract class holds every test,
 * and Part001Tests and Part002Tests only pass a part name, so xUnit runs each fact once per part.
 * xUnit builds a new test-class instance per fact, so each fact gets its own Session. The helpers
 * Placed, Floor and Roof turn handler results back into Revit elements or filled info records.
 * Parallelization is off for the assembly because facts swap Console.Out and inspect the
 * process-wide list of open forms.
 */
using System;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Example;
using Solveria.Common;
using SolveRia_Common_CS.Handlers.Element.Definitions;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Each job of the element module, through a part as Revit starts it and SolveRia calls it, on
    /// the example's project (see Session). Runs once for each part.
    /// </summary>
    public abstract class ElementModuleTests
    {
        /// <summary>
        /// Revit reports lengths in feet, so areas are multiplied by this squared and metre
        /// positions are divided by it before comparing.
        /// </summary>
        private const double METRES_PER_FOOT = 0.3048;
        /// <summary>
        /// Requests geometry, placement, user data and quantities together, so the handler fills
        /// every part of the info record.
        /// </summary>
        private const DetailsType ALL = DetailsType.HasGeometry | DetailsType.HasPlacement | DetailsType.HasUserData | DetailsType.HasQuantity;

        private readonly Session session;

        protected ElementModuleTests(string part)
        {
            session = Session.Start(part);
        }

        /// <summary>
        /// Parses the string id returned by PlaceObjects into an ElementId and returns the placed
        /// instance's type, which carries the text, material and parameters under test; an empty id
        /// makes int.Parse throw.
        /// </summary>
        private FamilySymbol Placed(string id) => ((FamilyInstance)session.Document.GetElement(new ElementId(int.Parse(id)))).Symbol;

        /// <summary>
        /// The header id must be set before GetSlabInfo, which fills the record passed by ref;
        /// index picks from ListSlabs in its order.
        /// </summary>
        private TSlabInfo Floor(DetailsType details, int index = 0)
        {
            var info = new TSlabInfo();
            info.Header.Id = session.Slabs.ListSlabs().ElementAt(index);
            session.Slabs.GetSlabInfo(details, ref info);
            return info;
        }

        private TRoofInfo Roof()
        {
            var info = new TRoofInfo();
            // Single also asserts the project holds exactly one roof.
            info.Header.Id = session.Roofs.ListRoofs().Single();
            session.Roofs.GetRoofInfo(ALL, ref info);
            return info;
        }

        /// <summary>
        /// Gives the type one more layer, of its first layer's width and material.
        /// </summary>
        private static void RepeatFirstLayer(HostObjAttributes type)
        {
            var layers = type.GetCompoundStructure().GetLayers();
            // The first layer is appended after the existing ones, so a 0.2 concrete plus 0.05
            // screed floor becomes concrete, screed, concrete.
            type.SetCompoundStructure(CompoundStructure.CreateSimpleCompoundStructure(layers.Concat(new[] { layers[0] }).ToList()));
        }

        [Fact]
        public void ReportsTheOperationsOfEachHandler()
        {
            // Objects can only be placed, while slabs and roofs can only be listed and read.
            Assert.Equal(TElementOperation.Place, session.Objects.GetFeatures(TElementType.Object));
            Assert.Equal(TElementOperation.List | TElementOperation.GetInfo, session.Slabs.GetFeatures(TElementType.Slab));
            Assert.Equal(TElementOperation.List | TElementOperation.GetInfo, session.Roofs.GetFeatures(TElementType.Roof));
        }

        [Fact]
        public void PlacesAnAnchorMarker()
        {
            var id = session.PlaceObjects(DetailsType.HasGeometry, new[] { Session.Anchor(6, "ANCHOR", "en") }).Single();

            var instance = (FamilyInstance)session.Document.GetElement(new ElementId(int.Parse(id)));
            // The type text is the count with its unit, a line break, then the anchor name.
            Assert.Equal("6 pcs./m²\nANCHOR", instance.Symbol.Text);
            Assert.Equal("ETICS_6", instance.Symbol.MaterialName);
            Assert.Equal("6", instance.Symbol.LookupParameter("Number of anchors per m2").AsValueString());
            Assert.Equal("ANCHOR", instance.Symbol.LookupParameter("Anchor").AsValueString());
            // 0.3 m by 0.2 m gives 0.06 m², compared to nine decimals after converting the
            // square-foot value.
            Assert.Equal(0.3 * 0.2, instance.Symbol.LookupParameter("Area").AsDouble() * METRES_PER_FOOT * METRES_PER_FOOT, 9);
            // The marker sits 3 m up, about 9.8425 feet in Revit units.
            Assert.Equal(3 / METRES_PER_FOOT, instance.Location.Point.Z, 9);
            Assert.Equal(Math.PI / 2, instance.Location.Rotation);
            Assert.Empty(System.Windows.Forms.Application.OpenForms); // the progress window closed with the batch
        }

        [Fact]
        public void PlacesWindLoadMarkers()
        {
            var id = session.PlaceObjects(DetailsType.HasGeometry, new[] { Session.WindLoad(0.5, 0.3) }).Single();

            // The first value gets a leading space where the second carries its minus sign.
            Assert.Equal(" 0.5 kN/m²\n-0.3 kN/m²", Placed(id).Text);
            Assert.Equal("LOAD_01", Placed(id).MaterialName);
        }

        [Fact]
        public void ColoursEachDistinctRoundedPullWithItsOwnMaterial()
        {
            // 0.75 and then 0.5 again: a repeated pull keeps its first colour; 0.5004 rounds to 0.5;
            // twelve distinct pulls stop at LOAD_11.
            var pulls = new[] { 0.5, 0.75, 0.5, 0.5004 }.Concat(Enumerable.Range(1, 10).Select(i => 1 + i / 10.0));
            // Fourteen items: 0.5, 0.75, 0.5, 0.5004, then 1.1 to 2.0 in steps of 0.1.
            var ids = session.PlaceObjects(DetailsType.HasGeometry, pulls.Select(p => Session.WindLoad(p, 0.2)).ToList());

            var colours = ids.Select(id => Placed(id).MaterialName).ToList();
            // Tracing the colours: 0.5 gets 01, 0.75 gets 02, both later 0.5 values reuse 01, then
            // 1.1 to 1.4 take 03 to 06.
            Assert.Equal(new[] { "LOAD_01", "LOAD_02", "LOAD_01", "LOAD_01", "LOAD_03", "LOAD_04", "LOAD_05", "LOAD_06" }, colours.Take(8));
            // Items 12 and 13 are 1.9 and 2.0; 1.9 takes LOAD_11 and 2.0 stays there instead of a
            // twelfth material.
            Assert.Equal(new[] { "LOAD_11", "LOAD_11" }, colours.Skip(12));
            // Item 3 is the 0.5004 pull, printed rounded to one decimal.
            Assert.Equal(" 0.5 kN/m²\n-0.2 kN/m²", Placed(ids[3]).Text);
        }

        [Fact]
        public void PicksTheAnchorTemplateOfTheLanguageOrEnglish()
        {
            // Czech has its own template; French has none and falls back to English.
            var ids = session.PlaceObjects(DetailsType.HasGeometry, new[] { Session.Anchor(8, "HMOŽDINKA", "cs"), Session.Anchor(8, "CHEVILLE", "fr") });

            Assert.Equal("8 ks/m²\nHMOŽDINKA", Placed(ids[0]).Text);
            Assert.Equal("8", Placed(ids[0]).LookupParameter("Počet hmoždinek na m2").AsValueString());
            Assert.True(Placed(ids[0]).LookupParameter("Plocha").AsDouble() > 0);
            // The fallback keeps the English unit and parameter name but uses the supplied anchor
            // name.
            Assert.Equal("8 pcs./m²\nCHEVILLE", Placed(ids[1]).Text);
            Assert.Equal("CHEVILLE", Placed(ids[1]).LookupParameter("Anchor").AsValueString());
        }

        [Fact]
        public void PlacesNothingForAnItemWithAnIdOrThatFails()
        {
            var existing = Session.Anchor(6, "ANCHOR");
            existing.Header.Id = "77";
            var output = new StringWriter();
            var console = Console.Out;
            // Console output is captured so the failure message can be checked; the finally block
            // restores it even if an assertion throws.
            Console.SetOut(output);
            try
            {
                var ids = session.PlaceObjects(DetailsType.HasGeometry, new[] { existing, Session.Anchor(3, "ANCHOR"), Session.Anchor(6.5, "ANCHOR"), Session.Anchor(6, "ANCHOR") });

                // The item that already has an id and the two anchors whose placement fails each
                // yield an empty id, but placing continues with the last item.
                Assert.Equal(new[] { "", "", "" }, ids.Take(3));
                Assert.Equal("ETICS_6", Placed(ids[3]).MaterialName);
                // Only the last anchor became an instance, so skipped and failed items leave
                // nothing behind.
                Assert.Single(new FilteredElementCollector(session.Document).OfClass(typeof(FamilyInstance)));
            }
            finally
            {
                Console.SetOut(console);
            }
            // Checked after the console is restored, so a failure here prints normally.
            Assert.StartsWith("Material not found", output.ToString());
        }

        [Fact]
        public void RefusesAnUnsupportedObjectDocument()
        {
            var item = Session.Anchor(6, "ANCHOR");
            item.Attributes.ObjectDocument = "Window";

            // Unlike a failed item, an unsupported object document aborts the whole call with an
            // exception.
            Assert.Throws<NotSupportedException>(() => session.PlaceObjects(DetailsType.HasGeometry, new[] { item }));
        }

        [Fact]
        public void ListsAndExportsFloorsWithTheirQuantities()
        {
            Assert.Equal(2, session.Slabs.ListSlabs().Count());
            var info = Floor(ALL);

            // 10 x 8 m with a 2 x 2 m opening, 0.25 m thick: 0.2 m concrete and 0.05 m screed.
            var quantities = info.Quantities;
            // Top net is 80 m² minus the 4 m² opening; bottom gross keeps the full 80.
            Assert.Equal(76, quantities.TopSurface.Net, 6);
            Assert.Equal(80, quantities.BottomSurface.Gross, 6);
            // Volumes are 76 × 0.25 = 19 net and 80 × 0.25 = 20 gross.
            Assert.Equal(19, quantities.Volume.Net, 6);
            Assert.Equal(20, quantities.Volume.Gross, 6);
            // 2 × (10 + 8) = 36, the outer edge only; the edge surface is 36 × 0.25 = 9.
            Assert.Equal(36, quantities.Perimeter, 6);
            Assert.Equal(9, quantities.EdgeSurface.Gross, 6);
            // Layer volumes are 76 × 0.2 = 15.2 and 76 × 0.05 = 3.8.
            Assert.Equal(new[] { 15.2, 3.8 }, quantities.CompositeQuantities.Layers.Select(l => Math.Round(l.Volume, 6)));
            Assert.All(quantities.CompositeQuantities.Layers, l => Assert.Equal(76, l.Surface, 6));
            Assert.Equal("Concrete", session.Document.GetElement(quantities.CompositeQuantities.Layers[0].BuildingMaterialId.ElementId()).Name);

            var faces = info.Geometry.Shapes.Single().Faces;
            // Top, bottom, four outer sides and four opening sides make ten faces; only top and
            // bottom carry the hole.
            Assert.Equal(10, faces.Count);
            Assert.Equal(new[] { 1, 1 }, faces.Where(f => f.Holes.Count > 0).Select(f => f.Holes.Count));
            Assert.Equal(1, info.Geometry.OutlineNormal.Z);
            // The 10 m maximum shows outline points are exported in metres, not feet.
            Assert.Equal(10, faces[0].Outline.Points.Max(p => p.X), 6);
            Assert.True(Guid.TryParse(info.UserData.Properties["guid"], out _));

            RepeatFirstLayer(((Autodesk.Revit.DB.Floor)session.Document.GetElement(info.Header.Id.ElementId())).FloorType);
            // The repeated concrete layer doubles the first entry from 15.2 to 30.4 instead of
            // adding a third entry.
            Assert.Equal(new[] { 30.4, 3.8 }, Floor(ALL).Quantities.CompositeQuantities.Layers.Select(l => Math.Round(l.Volume, 6)));
        }

        [Fact]
        public void FillsOnlyWhatIsAskedFor()
        {
            // Only placement and user data are requested, so geometry and quantities must stay
            // empty.
            var info = Floor(DetailsType.HasPlacement | DetailsType.HasUserData);

            Assert.Empty(info.Geometry.Shapes);
            Assert.Equal(0, info.Quantities.TopSurface.Net);
            Assert.Empty(info.Quantities.CompositeQuantities.Layers);
            Assert.Empty(info.ElementPlacement.Relations);
            Assert.Contains("guid", info.UserData.Properties.Keys);
        }

        [Fact]
        public void WritesLevelGroupAndDemolitionIntoTheHeader()
        {
            var floors = new FilteredElementCollector(session.Document).OfClass(typeof(Autodesk.Revit.DB.Floor)).ToList();
            // The second floor is given a group and a demolition phase, while the first keeps
            // neither.
            floors[1].GroupId = new ElementId(40);
            floors[1].DemolishedPhaseId = new ElementId(41);

            var plain = Floor(DetailsType.HasPlacement).Header;
            var grouped = Floor(DetailsType.HasPlacement, 1).Header;

            // The header's floor index is the integer value of the floor's level id.
            Assert.Equal(floors[0].LevelId.IntegerValue, plain.FloorIndex);
            Assert.NotEqual(plain.FloorIndex, grouped.FloorIndex);
            Assert.True(plain.GroupId.IsNull());
            Assert.Equal(TRenovationStatus.Existing, plain.RenovationStatus);
            Assert.Equal("40", grouped.GroupId.ToString());
            // A demolition phase makes the status DemolishedQuestioned and is copied into the
            // renovation filter id.
            Assert.Equal(TRenovationStatus.DemolishedQuestioned, grouped.RenovationStatus);
            Assert.Equal("41", grouped.RenovationFilterId.ToString());
        }

        [Fact]
        public void ListsAndExportsRoofs()
        {
            var info = Roof();

            // 10 x 8 m, 0.31 m thick; the 0.01 m layer without material is not reported.
            Assert.Equal(80, info.Quantities.TopSurface.Gross, 6);
            // 80 × 0.31 = 24.8; the layers are 80 × 0.2 = 16 and 80 × 0.1 = 8.
            Assert.Equal(24.8, info.Quantities.Volume.Net, 6);
            Assert.Equal(new[] { 16.0, 8.0 }, info.Quantities.CompositeQuantities.Layers.Select(l => Math.Round(l.Volume, 6)));
            // A flat 10 × 8 m slab of roof gives a box of six faces.
            Assert.Equal(6, info.Geometry.Shapes.Single().Faces.Count);

            RepeatFirstLayer(((RoofBase)session.Document.GetElement(info.Header.Id.ElementId())).RoofType);
            // Repeating the first layer doubles its entry from 16 to 32.
            Assert.Equal(new[] { 32.0, 8.0 }, Roof().Quantities.CompositeQuantities.Layers.Select(l => Math.Round(l.Volume, 6)));
        }
    }

    public class Part001Tests : ElementModuleTests
    {
        /// <summary>
        /// Runs every inherited fact with the session started for part 001.
        /// </summary>
        public Part001Tests() : base("001") { }
    }

    public class Part002Tests : ElementModuleTests
    {
        /// <summary>
        /// Runs every inherited fact with the session started for part 002.
        /// </summary>
        public Part002Tests() : base("002") { }
    }
}
