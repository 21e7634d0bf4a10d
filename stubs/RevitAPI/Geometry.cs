// Stand-in for the Revit host's geometry API (Autodesk.Revit.DB): not Revit, only the members that
// the add-in, its example and its tests call, written from those callers. Lengths are in feet, as
// Revit's internal units.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class XYZ
    {
        public static readonly XYZ BasisX = new XYZ(1, 0, 0);
        public static readonly XYZ BasisZ = new XYZ(0, 0, 1);

        public XYZ(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public XYZ() : this(0, 0, 0) { }

        public double X { get; }
        public double Y { get; }
        public double Z { get; }

        public double DotProduct(XYZ other) => X * other.X + Y * other.Y + Z * other.Z;

        public XYZ CrossProduct(XYZ other) =>
            new XYZ(Y * other.Z - Z * other.Y, Z * other.X - X * other.Z, X * other.Y - Y * other.X);

        public double GetLength() => Math.Sqrt(DotProduct(this));

        public XYZ Normalize() => this * (1 / GetLength());

        public static XYZ operator +(XYZ a, XYZ b) => new XYZ(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static XYZ operator -(XYZ a, XYZ b) => new XYZ(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static XYZ operator *(XYZ a, double factor) => new XYZ(a.X * factor, a.Y * factor, a.Z * factor);
    }

    public class UV
    {
        public UV(double u, double v) { }
    }

    public class Transform
    {
        private readonly XYZ axis;
        private readonly double angle;

        private Transform(XYZ axis, double angle)
        {
            this.axis = axis.Normalize();
            this.angle = angle;
        }

        /// <summary>
        /// A rotation about an axis through the origin, counter-clockwise seen from the axis' tip.
        /// </summary>
        public static Transform CreateRotation(XYZ axis, double angle) => new Transform(axis, angle);

        public XYZ OfVector(XYZ vector) =>
            vector * Math.Cos(angle) + axis.CrossProduct(vector) * Math.Sin(angle)
            + axis * (axis.DotProduct(vector) * (1 - Math.Cos(angle)));
    }

    public class Plane
    {
        private Plane() { }

        public static Plane CreateByOriginAndBasis(XYZ origin, XYZ basisX, XYZ basisY) => new Plane();
    }

    public abstract class GeometryObject { }

    public abstract class Curve : GeometryObject
    {
        private readonly XYZ[] ends;

        protected Curve(XYZ start, XYZ end)
        {
            ends = new[] { start, end };
        }

        public double Length => (ends[1] - ends[0]).GetLength();

        public XYZ GetEndPoint(int index) => ends[index];
    }

    public class Line : Curve
    {
        private Line(XYZ start, XYZ end) : base(start, end) { }

        public static Line CreateBound(XYZ endpoint1, XYZ endpoint2) => new Line(endpoint1, endpoint2);
    }

    public class CurveArray : List<Curve>
    {
        public void Append(Curve curve) => Add(curve);
    }

    public class CurveArrArray : List<CurveArray>
    {
        public void Append(CurveArray curves) => Add(curves);
    }

    public class CurveLoop : IEnumerable<Curve>
    {
        private readonly List<Curve> curves;

        private CurveLoop(IEnumerable<Curve> curves)
        {
            this.curves = curves.ToList();
        }

        public static CurveLoop Create(IList<Curve> curves) => new CurveLoop(curves);

        internal IList<XYZ> Points => curves.Select(c => c.GetEndPoint(0)).ToList();

        internal static CurveLoop Through(IList<XYZ> points) =>
            new CurveLoop(points.Select((p, i) => Line.CreateBound(p, points[(i + 1) % points.Count])));

        public bool IsCounterclockwise(XYZ normal) => Polygon.Normal(Points).DotProduct(normal) > 0;

        public double GetExactLength() => curves.Sum(c => c.Length);

        public IEnumerator<Curve> GetEnumerator() => curves.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>
    /// A planar face bounded by loops of vertices: the outer one and its holes.
    /// </summary>
    public class Face : GeometryObject
    {
        private readonly XYZ normal;
        private readonly IList<IList<XYZ>> loops;

        internal Face(XYZ normal, IEnumerable<IList<XYZ>> loops)
        {
            this.normal = normal;
            this.loops = loops.ToList();
        }

        /// <summary>
        /// Area with the holes subtracted, in square feet.
        /// </summary>
        public double Area => Polygon.NetArea(loops);

        public XYZ ComputeNormal(UV point) => normal;

        public IList<CurveLoop> GetEdgesAsCurveLoops() => loops.Select(CurveLoop.Through).ToList();
    }

    public class Solid : GeometryObject
    {
        internal Solid(IList<Face> faces, double volume)
        {
            Faces = faces;
            Volume = volume;
        }

        public IList<Face> Faces { get; }
        public double Volume { get; }
    }

    public class Options { }

    public class Reference
    {
        internal Reference(GeometryObject geometryObject)
        {
            GeometryObject = geometryObject;
        }

        internal GeometryObject GeometryObject { get; }
    }

    public enum ShellLayerType
    {
        Exterior,
    }

    public static class HostObjectUtils
    {
        /// <summary>
        /// The exterior side of a floor or roof is its top face.
        /// </summary>
        public static IList<Reference> GetSideFaces(HostObject hostObject, ShellLayerType sideType) =>
            new List<Reference> { new Reference(hostObject.TopFace) };
    }

    internal static class Polygon
    {
        /// <summary>
        /// Newell's normal of a planar loop: its length is twice the enclosed area and it points to
        /// the side from which the loop runs counter-clockwise.
        /// </summary>
        internal static XYZ Normal(IList<XYZ> points) =>
            points.Select((p, i) => p.CrossProduct(points[(i + 1) % points.Count])).Aggregate(new XYZ(), (a, b) => a + b);

        internal static double Area(IList<XYZ> points) => Normal(points).GetLength() / 2;

        /// <summary>
        /// The largest loop is the outer one; every other loop is a hole in it.
        /// </summary>
        internal static double NetArea(IEnumerable<IList<XYZ>> loops)
        {
            var areas = loops.Select(Area).ToList();
            return 2 * areas.Max() - areas.Sum();
        }
    }
}
