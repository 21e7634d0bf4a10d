using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.IFC;

namespace Solveria.Common
{
    /// <summary>
    /// Quantities of a floor or roof in metres, square metres and cubic metres, computed from what
    /// Revit reports for the element: its exterior face, its solid and its type.
    /// </summary>
    public static class Quantities
    {
        /// <summary>
        /// Area of the exterior face with the openings subtracted.
        /// </summary>
        public static double BT_NetArea(this HostObject host) => ExteriorFace(host).Area.ConvertToM2();

        /// <summary>
        /// [0] the area inside the outer boundary, openings not subtracted; [1] that area times the
        /// thickness.
        /// </summary>
        public static double[] BT_GrossAreaVolume(this HostObject host)
        {
            var area = ExporterIFCUtils.ComputeAreaOfCurveLoops(new List<CurveLoop> { OuterBoundary(host) }).ConvertToM2();
            return new[] { area, area * host.BT_Thickness() };
        }

        public static double BT_NetVolume(this HostObject host) =>
            host.get_Geometry(new Options()).OfType<Solid>().Sum(s => s.Volume).ConvertToM3();

        /// <summary>
        /// Length of the outer boundary of the exterior face; openings do not count.
        /// </summary>
        public static double BT_Perimeter(this HostObject host) => OuterBoundary(host).GetExactLength().ConvertToM();

        /// <summary>
        /// The width of all layers of the element's type.
        /// </summary>
        public static double BT_Thickness(this HostObject host)
        {
            var type = (HostObjAttributes)host.Document.GetElement(host.GetTypeId());
            using (var structure = type.GetCompoundStructure())
            {
                return structure.GetWidth().ConvertToM();
            }
        }

        private static Face ExteriorFace(HostObject host) =>
            (Face)host.GetGeometryObjectFromReference(HostObjectUtils.GetSideFaces(host, ShellLayerType.Exterior)[0]);

        private static CurveLoop OuterBoundary(HostObject host) =>
            ExporterIFCUtils.SortCurveLoops(ExteriorFace(host).GetEdgesAsCurveLoops())[0][0];
    }
}
