/*
 * Starts the part named by the first argument and prints its features for each element kind. It
 * then reads every slab and roof with all details and prints header, geometry and quantities.
 * Last, it places five markers as one batch and prints each placed instance. Exit code 2 means the
 * part was unknown.
 */
using System;
using System.Linq;
using Autodesk.Revit.DB;
using SolveRia_Common_CS.Handlers.Element.Definitions;
using SolveRia_Common_CS.SolveriaGeometry;

namespace Example
{
    /// <summary>
    /// Does what SolveRia does with a part of the element module, printing what comes back.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// It carries no batch bits, so the info calls see no first, last or count.
        /// </summary>
        private const DetailsType ALL = DetailsType.HasGeometry | DetailsType.HasPlacement | DetailsType.HasUserData | DetailsType.HasQuantity;

        public static int Main(string[] args)
        {
            Session session;
            try
            {
                // With no arguments FirstOrDefault gives null, and Start throws ArgumentException
                // for anything but "001" or "002".
                session = Session.Start(args.FirstOrDefault());
            }
            catch (ArgumentException e)
            {
                Console.Error.WriteLine(e.Message);
                return 2;
            }

            // args[0] exists here, since Start returns only for a named part.
            Console.WriteLine($"Part {args[0]} features: objects {session.Objects.GetFeatures(TElementType.Object)}; " +
                $"slabs {session.Slabs.GetFeatures(TElementType.Slab)}; roofs {session.Roofs.GetFeatures(TElementType.Roof)}");

            foreach (var id in session.Slabs.ListSlabs())
            {
                var info = new TSlabInfo();
                // The id string converts implicitly to TStringId and names the slab for
                // GetSlabInfo.
                info.Header.Id = id;
                session.Slabs.GetSlabInfo(ALL, ref info);
                Print("Floor", info, info.Quantities);
            }
            foreach (var id in session.Roofs.ListRoofs())
            {
                var info = new TRoofInfo();
                info.Header.Id = id;
                session.Roofs.GetRoofInfo(ALL, ref info);
                Print("Roof", info, info.Quantities);
            }

            // Two anchors, one with language "de", and three wind loads; 0.5 and 0.5004 differ
            // only past the third decimal.
            var markers = new[]
            {
                Session.Anchor(6, "ANCHOR"), Session.Anchor(8, "DÜBEL", "de"),
                Session.WindLoad(0.5, 0.3), Session.WindLoad(0.75, 0.4), Session.WindLoad(0.5004, 0.35),
            };
            // InBatch marks each item: of five, index 0 gets FirstInBatch, index 4 LastInBatch,
            // and all carry 5 << 16 as the count.
            var ids = session.PlaceObjects(DetailsType.HasGeometry, markers);
            foreach (var id in ids)
            {
                var instance = (FamilyInstance)session.Document.GetElement(new ElementId(int.Parse(id)));
                var symbol = instance.Symbol;
                var at = instance.Location.Point;
                // Coordinates stay in Revit's feet, and newlines in the text become " | " to keep
                // one line.
                Console.WriteLine($"Marker {id} at ({at.X:0.###}, {at.Y:0.###}, {at.Z:0.###}) ft, turned {instance.Location.Rotation:0.###} rad, " +
                    $"material {symbol.MaterialName}, text \"{symbol.Text.Replace("\n", " | ")}\"");
                Console.WriteLine("  " + string.Join("; ", symbol.ParametersByName.Select(p => $"{p.Key} = {p.Value.AsValueString()}")));
            }
            return 0;
        }

        private static void Print(string kind, TElementInfo info, TQuantities quantities)
        {
            var header = info.Header;
            // Faces of all shapes are flattened to count faces and holes.
            var faces = info.Geometry.Shapes.SelectMany(s => s.Faces).ToList();
            // The "guid" indexer throws KeyNotFoundException if the handler set no such property.
            Console.WriteLine($"{kind} {header.Id}: level {header.FloorIndex}, group '{header.GroupId}', {header.RenovationStatus}, " +
                $"normal {Text(info.Geometry.OutlineNormal)}, {info.Geometry.Shapes.Count} shape(s) of {faces.Count} faces " +
                $"({faces.Sum(f => f.Holes.Count)} holes), {info.ElementPlacement.Relations.Count} relation(s), guid {info.UserData.Properties["guid"]}");
            // Each surface and volume prints as net/gross; edge surface prints net only.
            Console.WriteLine($"  top {quantities.TopSurface.Net:0.###}/{quantities.TopSurface.Gross:0.###} m², " +
                $"bottom {quantities.BottomSurface.Net:0.###}/{quantities.BottomSurface.Gross:0.###} m², " +
                $"volume {quantities.Volume.Net:0.###}/{quantities.Volume.Gross:0.###} m³ (net/gross), perimeter {quantities.Perimeter:0.###} m, " +
                $"edge {quantities.EdgeSurface.Net:0.###} m²");
            foreach (var layer in quantities.CompositeQuantities.Layers)
                Console.WriteLine($"  layer of material {layer.BuildingMaterialId}: {layer.Volume:0.###} m³, {layer.Surface:0.###} m²");
        }

        /// <summary>
        /// The 0.### format keeps at most three decimals and drops trailing zeros.
        /// </summary>
        private static string Text(Point3D point) => $"({point.X:0.###}, {point.Y:0.###}, {point.Z:0.###})";
    }
}
