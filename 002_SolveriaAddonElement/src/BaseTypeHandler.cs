/*
 * Fills the shared parts of an element record from a Revit host object: its level, group,
 * demolition phase, a fresh user-data guid, its boundary geometry and, for walls, the elements
 * joined to it. DumpElementsCommon is the entry point. It calls DumpGeometry and
 * DumpPlacementCommon only when the matching DetailsType flag is set. DumpPlacementCommon uses
 * JoinedElements to find neighbours through the faces of the wall's solids. Derived handlers reach
 * the Revit application and the shared batch counter through baseHandler.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.IFC;
using Autodesk.Revit.DB.Structure;
using SolveRia_Common_CS;
using SolveRia_Common_CS.SolveriaGeometry;
using SolveRia_Common_CS.Handlers;
using SolveRia_Common_CS.Handlers.Element;
using SolveRia_Common_CS.Handlers.Element.Definitions;

namespace Solveria.Addon.Element
{
    internal class BaseTypeHandler
    {
        protected readonly ElementHandler baseHandler;
        protected readonly AttributeHandler attributeHandler;

        public BaseTypeHandler(ElementHandler baseHandler, AttributeHandler attributeHandler)
        {
            this.baseHandler = baseHandler;
            this.attributeHandler = attributeHandler;
        }

        /// <summary>
        /// Geometry, placement and user data are each written only under their own DetailsType
        /// flag. Level, group and demolition fields are written on every call. The guid is drawn
        /// anew each time, so dumping the same element twice gives two different guids.
        /// </summary>
        public void DumpElementsCommon(DetailsType details, HostObject ho, TElementInfo info)
        {
            if (details.HasFlag(DetailsType.HasGeometry))
            {
                DumpGeometry(ho, info.Geometry);
            }

            // FloorIndex carries the raw integer id of the element's level, not a storey number.
            // An element with no level gets -1, the invalid id's value.
            info.Header.FloorIndex = ho.LevelId.IntegerValue;


            // ElementId.InvalidElementId means the element is in no group; the group id is left
            // unset then.
            if (ho.GroupId != ElementId.InvalidElementId)
            {
                info.Header.GroupId = (TStringId) ho.GroupId.IntegerValue;
            }

            // A demolition phase only marks the element as questioned-demolished, and the phase's
            // id becomes the renovation filter id.
            if (ho.DemolishedPhaseId != ElementId.InvalidElementId)
            {
                info.Header.RenovationStatus = TRenovationStatus.DemolishedQuestioned;
                info.Header.RenovationFilterId = (TStringId) ho.DemolishedPhaseId.IntegerValue;
            }

            if (details.HasFlag(DetailsType.HasPlacement))
            {
                DumpPlacementCommon(ho, info.ElementPlacement);
            }

            if (details.HasFlag(DetailsType.HasUserData))
            {
                using (var userDataProps = info.UserData.GetProperties())
                {
                    userDataProps.SetUniquePropertyValue("guid", Guid.NewGuid().ToString());
                }
            }
        }

        /// <summary>
        /// Only walls report joins; any other host object gives an empty list. Each face of each
        /// solid names the elements that generated it. The wall itself is dropped and the rest are
        /// gathered once each, in the order first met. For example, faces generated by {wall, A}
        /// and {wall, A, B} give [A, B].
        /// </summary>
        private IEnumerable<ElementId> JoinedElements(HostObject ho)
        {
            var joined = new List<ElementId>();
            var wall = ho as Wall;
            if (wall != null)
            {
                IEnumerable<GeometryObject> geometryObjects = wall.get_Geometry(new Options());
                foreach (GeometryObject geoObject in geometryObjects)
                {
                    if (!(geoObject is Solid))
                    {
                        continue;
                    }
                    var solid = geoObject as Solid;
                    foreach (Face face in solid.Faces)
                    {
                        var generatingElementIds = wall.GetGeneratingElementIds(face);
                        generatingElementIds.Remove(wall.Id);
                        foreach (ElementId joinedItem in generatingElementIds)
                        {
                            if (!joined.Contains(joinedItem))
                                joined.Add(joinedItem);
                        }
                    }
                }
            }
            return joined;
        }

        /// <summary>
        /// Adds one ResideWith relation per joined element, so hosts that are not walls get no
        /// relations.
        /// </summary>
        public void DumpPlacementCommon(HostObject ho, TElementPlacement placement)
        {
            foreach (ElementId relationElementId in JoinedElements(ho))
            {
                placement.AppendRelation(new TRelation
                {
                    SiblingId = (TStringId) relationElementId.IntegerValue,
                    Type = TRelationType.ResideWith
                });
            }
        }

        /// <summary>
        /// For walls the outline normal is the wall's orientation. For other hosts it is the normal
        /// of the first exterior side face, sampled at parameter (0,0). Each solid then becomes one
        /// Shape3D, each group of sorted curve loops one Poly3D, and each loop one Path3D. Geometry
        /// that is not a solid is skipped.
        /// </summary>
        public void DumpGeometry(HostObject hostObject, TGeometry target)
        {
            var source = hostObject.get_Geometry(new Options());
            var wall = hostObject as Wall;
            if (wall != null)
            {
                target.OutlineNormal = wall.Orientation.ToPoint3D();
            }
            else
            {
                var idlist = HostObjectUtils.GetSideFaces(hostObject, ShellLayerType.Exterior);
                var face = hostObject.GetGeometryObjectFromReference(idlist[0]) as Face;
                if (face != null)
                {
                    target.OutlineNormal = face.ComputeNormal(new UV(0, 0)).ToPoint3D();
                }
                   
            }
                

            foreach (GeometryObject geometryObject in source)
            {
                var solid = geometryObject as Solid;
                if (solid == null)
                {
                    continue;
                }
               
                // Iterate over each face of the solid and output its geometry.
                using (Shape3D shape3D = new Shape3D())
                {
                    foreach (Face face in solid.Faces)
                    {
                        XYZ normal = face.ComputeNormal(new UV(0, 0));
                        // SortCurveLoops groups each outer loop with the loops lying inside it, so
                        // one group yields one polygon together with its holes.
                        IList<IList<CurveLoop>> curveLoops = ExporterIFCUtils.SortCurveLoops(face.GetEdgesAsCurveLoops());
                        foreach (IList<CurveLoop> loopGroup in curveLoops)
                        {
                            using (Poly3D poly = new Poly3D())
                            {
                                poly.NormalVector = normal.ToPoint3D();
                                foreach (CurveLoop curveLoop in loopGroup)
                                {
                                    using (Path3D path3D = new Path3D())
                                    {
                                        // Only each curve's end point is appended. In a closed
                                        // loop the end of one curve is the start of the next, so
                                        // every vertex appears once. A curved edge contributes
                                        // only its end point.
                                        foreach (Curve curve in curveLoop)
                                        {
                                            XYZ endPoint = curve.GetEndPoint(1);
                                            path3D.Append(endPoint.ToMetricPoint3D());
                                        }
                                        // winding determines which loops are outer/holes
                                        var winding = curveLoop.IsCounterclockwise(normal);
                                        // A loop running counterclockwise about the face normal
                                        // becomes the outline; one running clockwise becomes a
                                        // hole.
                                        if (!winding)
                                        {
                                            poly.AppendHole(path3D);
                                        }
                                        else
                                        {
                                            poly.Outline = path3D;
                                        }
                                    }
                                }
                                shape3D.AddFace(poly);
                            }
                        }
                    }
                    target.AddShape(shape3D);
                }
            }
        }
    }
}
