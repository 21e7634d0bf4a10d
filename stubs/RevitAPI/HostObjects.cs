// Stand-in for the Revit host's floors, roofs and their types (Autodesk.Revit.DB): not Revit, only
// the members that the add-in, its example and its tests call, written from those callers. A floor
// or roof is a prism over its boundary loops, as thick as its type's layers; lengths are in feet.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class CompoundStructureLayer
    {
        public CompoundStructureLayer(double width, ElementId materialId)
        {
            Width = width;
            MaterialId = materialId;
        }

        public double Width { get; }
        public ElementId MaterialId { get; }
    }

    public class CompoundStructure : IDisposable
    {
        private readonly IList<CompoundStructureLayer> layers;

        private CompoundStructure(IList<CompoundStructureLayer> layers)
        {
            this.layers = layers;
        }

        public static CompoundStructure CreateSimpleCompoundStructure(IList<CompoundStructureLayer> layers) => new CompoundStructure(layers);

        public IList<CompoundStructureLayer> GetLayers() => layers;

        public double GetWidth() => layers.Sum(l => l.Width);

        public void Dispose() { }
    }

    public class HostObjAttributes : ElementType
    {
        private CompoundStructure structure;

        internal HostObjAttributes(Document document, string name) : base(document, name) { }

        public CompoundStructure GetCompoundStructure() => structure;

        public void SetCompoundStructure(CompoundStructure structure) => this.structure = structure;
    }

    public class FloorType : HostObjAttributes
    {
        public FloorType(Document document, string name) : base(document, name) { }
    }

    public class RoofType : HostObjAttributes
    {
        public RoofType(Document document, string name) : base(document, name) { }
    }

    public class HostObject : Element
    {
        private readonly Solid solid;

        /// <summary>
        /// Outer loops run counter-clockwise and openings clockwise, seen from above. The prism
        /// hangs down from the level, or stands on it when <paramref name="upwards"/>.
        /// </summary>
        internal HostObject(Document document, IList<CurveLoop> profile, ElementId typeId, ElementId levelId, bool upwards)
            : base(document, null, typeId)
        {
            LevelId = levelId;
            var thickness = HostType.GetCompoundStructure().GetWidth();
            var top = ((Level)document.GetElement(levelId)).Elevation + (upwards ? thickness : 0);
            var bottom = top - thickness;
            IList<XYZ> At(IEnumerable<XYZ> points, double z) => points.Select(p => new XYZ(p.X, p.Y, z)).ToList();

            var loops = profile.Select(l => l.Points).ToList();
            TopFace = new Face(XYZ.BasisZ, loops.Select(l => At(l, top)));
            var faces = new List<Face> { TopFace, new Face(new XYZ(0, 0, -1), loops.Select(l => At(l.Reverse(), bottom))) };
            foreach (var loop in loops)
            {
                for (var i = 0; i < loop.Count; i++)
                {
                    var edge = new[] { loop[i], loop[(i + 1) % loop.Count] };
                    var outwards = (edge[1] - edge[0]).CrossProduct(XYZ.BasisZ).Normalize();
                    faces.Add(new Face(outwards, new[] { At(edge, bottom).Concat(At(edge.Reverse(), top)).ToList() }));
                }
            }
            solid = new Solid(faces, TopFace.Area * thickness);
        }

        internal Face TopFace { get; }

        protected HostObjAttributes HostType => (HostObjAttributes)Document.GetElement(GetTypeId());

        public override IEnumerable<GeometryObject> get_Geometry(Options options) => new[] { solid };

        /// <summary>
        /// The volume of the layers of that material, in cubic feet.
        /// </summary>
        public double GetMaterialVolume(ElementId materialId) =>
            HostType.GetCompoundStructure().GetLayers().Where(l => l.MaterialId == materialId).Sum(l => l.Width) * TopFace.Area;

        /// <summary>
        /// The area that the layers of that material cover, in square feet.
        /// </summary>
        public double GetMaterialArea(ElementId materialId, bool usePaintMaterial) =>
            HostType.GetCompoundStructure().GetLayers().Any(l => l.MaterialId == materialId) ? TopFace.Area : 0;
    }

    /// <summary>
    /// Declared for the callers' type tests; this stand-in makes no walls.
    /// </summary>
    public class Wall : HostObject
    {
        private Wall(Document document) : base(document, null, null, null, false) { }

        public XYZ Orientation { get; }
    }

    public class Floor : HostObject
    {
        private Floor(Document document, IList<CurveLoop> profile, ElementId floorTypeId, ElementId levelId)
            : base(document, profile, floorTypeId, levelId, false) { }

        public FloorType FloorType => (FloorType)HostType;

        public static Floor Create(Document document, IList<CurveLoop> profile, ElementId floorTypeId, ElementId levelId) =>
            new Floor(document, profile, floorTypeId, levelId);
    }

    public class RoofBase : HostObject
    {
        internal RoofBase(Document document, IList<CurveLoop> profile, ElementId roofTypeId, ElementId levelId)
            : base(document, profile, roofTypeId, levelId, true) { }

        public RoofType RoofType => (RoofType)HostType;
    }

    /// <summary>
    /// A flat roof on a footprint; <see cref="Create"/> stands for Revit's NewFootPrintRoof.
    /// </summary>
    public class FootPrintRoof : RoofBase
    {
        private FootPrintRoof(Document document, IList<CurveLoop> profile, ElementId roofTypeId, ElementId levelId)
            : base(document, profile, roofTypeId, levelId) { }

        public static FootPrintRoof Create(Document document, IList<CurveLoop> profile, ElementId roofTypeId, ElementId levelId) =>
            new FootPrintRoof(document, profile, roofTypeId, levelId);
    }
}
