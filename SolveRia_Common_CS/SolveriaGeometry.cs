using System;
using System.Collections.Generic;

namespace SolveRia_Common_CS.SolveriaGeometry
{
    /// <summary>
    /// A point or vector of the exchange, in metres where it is a position.
    /// </summary>
    public struct Point3D
    {
        public Point3D(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public double X { get; }
        public double Y { get; }
        public double Z { get; }
    }

    /// <summary>
    /// A closed path given by its vertices. The geometry classes hold no resources: they are
    /// disposable because callers dispose each piece right after adding it, and what was added
    /// stays where it was added.
    /// </summary>
    public sealed class Path3D : IDisposable
    {
        private readonly List<Point3D> points = new List<Point3D>();

        public IReadOnlyList<Point3D> Points => points;

        public void Append(Point3D point) => points.Add(point);

        public void Dispose() { }
    }

    /// <summary>
    /// A planar face: one outline and its holes.
    /// </summary>
    public sealed class Poly3D : IDisposable
    {
        private readonly List<Path3D> holes = new List<Path3D>();

        public Point3D NormalVector { get; set; }
        public Path3D Outline { get; set; }
        public IReadOnlyList<Path3D> Holes => holes;

        public void AppendHole(Path3D hole) => holes.Add(hole);

        public void Dispose() { }
    }

    /// <summary>
    /// A body given by its faces.
    /// </summary>
    public sealed class Shape3D : IDisposable
    {
        private readonly List<Poly3D> faces = new List<Poly3D>();

        public IReadOnlyList<Poly3D> Faces => faces;

        public void AddFace(Poly3D face) => faces.Add(face);

        public void Dispose() { }
    }
}
