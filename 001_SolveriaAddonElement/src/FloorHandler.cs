/*
 * Reports Revit floors to the shared slab model. ListSlabs yields the ids of every floor instance
 * in the active document. GetSlabInfo fills one slab's common data and, when geometry is
 * requested, its areas, volumes, perimeter, edge surface and one quantity record per layer
 * material. Creating, changing and deleting slabs all throw NotSupportedException.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

using SolveRia_Common_CS;
using SolveRia_Common_CS.Handlers.Element;
using SolveRia_Common_CS.Handlers.Element.Definitions;
using SolveRia_Common_CS.Handlers;

using Solveria.Common;

using System;
using System.Collections.Generic;
using Solveria.Addon;

namespace Solveria.Addon.Element
{
    internal class FloorHandler : BaseTypeHandler, ISlabHandler
    {
        public FloorHandler(ElementHandler baseHandler, AttributeHandler attributeHandler) : base(baseHandler, attributeHandler)
        {
        }

        public void DeleteSlabs(IEnumerable<string> ids)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Floors can be exported and analysed but not created, whatever element type is asked for.
        /// </summary>
        public TElementOperation GetFeatures(TElementType aType)
        {
            return TElementOperation.CREATE_ANALYTICAL_OBJECTS | TElementOperation.EXPORT_DATA;
        }

        /// <summary>
        /// The element wrapper is disposed when the method ends. An id that is not a floor, or that
        /// no longer exists, throws a plain Exception.
        /// </summary>
        public void GetSlabInfo(DetailsType details, ref TSlabInfo info)
        {
            using (Autodesk.Revit.DB.Floor floor = baseHandler.App.ActiveUIDocument.Document.GetElement(info.Header.Id.ElementId()) as Autodesk.Revit.DB.Floor)
            {
               

                if (floor == null)
                    throw new Exception();

                DumpElementsCommon(details, floor, info);

                if (details.HasFlag(DetailsType.GEOMETRY))
                {
                    // The same net area serves both faces; in the gross pair, index 0 is area and
                    // index 1 is volume.
                    info.Quantities.TopSurface.Net = floor.BT_NetArea();
                    info.Quantities.BottomSurface.Net = info.Quantities.TopSurface.Net;

                    var g = floor.BT_GrossAreaVolume();
                    info.Quantities.TopSurface.Gross = g[0];
                    info.Quantities.BottomSurface.Gross = g[0];
                    info.Quantities.Volume.Net = floor.BT_NetVolume();
                    info.Quantities.Volume.Gross = g[1];

                    info.Quantities.Perimeter = floor.BT_Perimeter();
                    // Edge surface is perimeter times thickness, e.g. 40 × 0.25 = 10, with net and
                    // gross equal.
                    info.Quantities.EdgeSurface.Net = info.Quantities.Perimeter * floor.BT_Thickness();
                    info.Quantities.EdgeSurface.Gross = info.Quantities.EdgeSurface.Net;

                    // A floor type without a compound structure adds no layer records.
                    using (var cs = floor.FloorType.GetCompoundStructure())
                    {
                        if (cs != null)
                        {
                            var reportedMaterials = new HashSet<ElementId>();
                            foreach (var layer in cs.GetLayers())
                            {
                                var materialId = layer.MaterialId;
                                // Layers without a material add no record.
                                if (materialId != ElementId.InvalidElementId && reportedMaterials.Add(materialId))
                                {
                                    // Layers sharing a material add one record, which carries that
                                    // material's whole volume and area.
                                    info.Quantities.CompositeQuantities.AddLayer(new TLayerQuantity
                                    {
                                        BuildingMaterialId = materialId.ToString(),
                                        Volume = floor.GetMaterialVolume(materialId).ConvertToM3(),
                                        Surface = floor.GetMaterialArea(materialId, false).ConvertToM2()
                                    });
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The iterator runs lazily: the collector is created when enumeration starts and is
        /// disposed when it finishes or the enumerator is disposed early.
        /// </summary>
        public IEnumerable<string> ListSlabs()
        {
            using (FilteredElementCollector col = new FilteredElementCollector(baseHandler.App.ActiveUIDocument.Document))
            {
                var elements = col
                    .WhereElementIsNotElementType()
                    .OfClass(typeof(Autodesk.Revit.DB.Floor)).ToElementIds();

                foreach (ElementId elementId in elements)
                {
                    yield return elementId.ToString();
                }
            }
        }

        public string SetSlabInfo(DetailsType details, TSlabInfo info)
        {
            throw new NotSupportedException();
        }
    }
}
