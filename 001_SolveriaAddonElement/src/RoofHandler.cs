/*
 * Reports Revit roofs of any RoofBase subtype to the shared roof model. ListRoofs yields the ids
 * of every roof instance in the active document. GetRoofInfo fills common data and, when geometry
 * is requested, net and gross areas and volumes plus one quantity record per layer material.
 * Unlike floors, no perimeter or edge surface is filled. Creating, changing and deleting roofs
 * throw NotSupportedException.
 */
using Autodesk.Revit.DB;

using SolveRia_Common_CS;
using SolveRia_Common_CS.Handlers.Element;
using SolveRia_Common_CS.Handlers.Element.Definitions;
using SolveRia_Common_CS.Handlers;

using Solveria.Common;

using System;
using System.Collections.Generic;

namespace Solveria.Addon.Element
{
    internal class RoofHandler : BaseTypeHandler, IRoofHandler
    {
        public RoofHandler(ElementHandler baseHandler, AttributeHandler attributeHandler) : base(baseHandler, attributeHandler)
        {
        }

        public void DeleteRoofs(IEnumerable<string> ids)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Roofs can be exported and analysed but not created, whatever element type is asked for.
        /// </summary>
        public TElementOperation GetFeatures(TElementType aType)
        {
            return TElementOperation.CREATE_ANALYTICAL_OBJECTS | TElementOperation.EXPORT_DATA;
        }

        /// <summary>
        /// An id that is not a RoofBase, or that no longer exists, throws a plain Exception; the
        /// element wrapper is disposed on exit.
        /// </summary>
        public void GetRoofInfo(DetailsType details, ref TRoofInfo info)
        {
            using (var roofBase = baseHandler.App.ActiveUIDocument.Document.GetElement(info.Header.Id.ElementId()) as RoofBase)
            {
                if (roofBase == null)
                {
                    throw new Exception();
                }

                DumpElementsCommon(details, roofBase, info);

                if (details.HasFlag(DetailsType.GEOMETRY))
                {
                    // The net area serves both faces, and the bottom face is read first and copied
                    // to the top.
                    info.Quantities.BottomSurface.Net = roofBase.BT_NetArea();
                    info.Quantities.TopSurface.Net = info.Quantities.BottomSurface.Net;

                    info.Quantities.Volume.Net = roofBase.BT_NetVolume();

                    // Index 0 of the gross pair is area and index 1 is volume; the gross area is
                    // likewise copied to the top face.
                    var g = roofBase.BT_GrossAreaVolume();
                    info.Quantities.BottomSurface.Gross = g[0];
                    info.Quantities.TopSurface.Gross = info.Quantities.BottomSurface.Gross;
                    info.Quantities.Volume.Gross = g[1];

                    // A roof type without a compound structure adds no layer records.
                    using (var cs = roofBase.RoofType.GetCompoundStructure())
                    {
                        if (cs != null)
                        {
                            var reportedMaterials = new HashSet<ElementId>();
                            foreach (var layer in cs.GetLayers())
                            {
                                var materialId = layer.MaterialId;
                                // Layers without a material are skipped. A material repeated
                                // across layers adds one record, with the material's full totals.
                                if (materialId != ElementId.InvalidElementId && reportedMaterials.Add(materialId))
                                {
                                    // Volume and surface come from the roof's own totals for that
                                    // material, not from the layer's thickness.
                                    info.Quantities.CompositeQuantities.AddLayer(new TLayerQuantity
                                    {
                                        BuildingMaterialId = materialId.ToString(),
                                        Volume = roofBase.GetMaterialVolume(materialId).ConvertToM3(),
                                        Surface = roofBase.GetMaterialArea(materialId, false).ConvertToM2()
                                    });
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Enumeration is lazy; the collector lives only while the sequence is being read and is
        /// disposed when it ends or is abandoned.
        /// </summary>
        public IEnumerable<string> ListRoofs()
        {
            using (FilteredElementCollector col = new FilteredElementCollector(baseHandler.App.ActiveUIDocument.Document))
            {
                var elements = col
                    .WhereElementIsNotElementType()
                    .OfClass(typeof(RoofBase)).ToElementIds();

                foreach (ElementId elementId in elements)
                {
                    yield return elementId.ToString();
                }
            }
        }

        /// <summary>
        /// Roof data cannot be written back to the model.
        /// </summary>
        public string SetRoofInfo(DetailsType details, TRoofInfo info)
        {
            throw new NotSupportedException();
        }
    }
}
