using System.Linq;
using Autodesk.Revit.DB;
using SolveRia_Common_CS.Handlers.Element.Definitions;
using SolveRia_Common_CS.SolveriaGeometry;

namespace Solveria.Common
{
    /// <summary>
    /// Look-ups and conversions between Revit's internal units (feet) and the exchange's (metres).
    /// </summary>
    public static class Utils
    {
        private const double METRES_PER_FOOT = 0.3048;

        /// <summary>
        /// The id of the first element of class T with that name, or null when there is none.
        /// </summary>
        public static ElementId FindElementIdByName<T>(this Document document, string name) where T : Element
        {
            using (var collector = new FilteredElementCollector(document))
            {
                return collector.OfClass(typeof(T)).FirstOrDefault(e => e.Name == name)?.Id;
            }
        }

        public static XYZ ToInternalXYZ(this Point3D point) =>
            new XYZ(point.X / METRES_PER_FOOT, point.Y / METRES_PER_FOOT, point.Z / METRES_PER_FOOT);

        public static Point3D ToMetricPoint3D(this XYZ point) =>
            new Point3D(point.X * METRES_PER_FOOT, point.Y * METRES_PER_FOOT, point.Z * METRES_PER_FOOT);

        /// <summary>
        /// A direction, unscaled.
        /// </summary>
        public static Point3D ToPoint3D(this XYZ vector) => new Point3D(vector.X, vector.Y, vector.Z);

        public static ElementId ElementId(this TStringId id) => new ElementId(int.Parse(id.ToString()));

        internal static double ConvertToM(this double feet) => feet * METRES_PER_FOOT;

        public static double ConvertToM2(this double squareFeet) => squareFeet * METRES_PER_FOOT * METRES_PER_FOOT;

        public static double ConvertToM3(this double cubicFeet) => cubicFeet * METRES_PER_FOOT * METRES_PER_FOOT * METRES_PER_FOOT;
    }
}
