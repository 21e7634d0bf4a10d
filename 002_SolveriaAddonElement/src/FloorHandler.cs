/*
 * Reports Revit floors as slabs. It lists the ids of every floor instance in the active project
 * and fills a slab record for one floor. The record holds the common element data from the base
 * handler plus areas, volumes, perimeter, edge surface and one quantity per layer material.
 * Creating, changing and deleting slabs throw NotSupportedException.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Solveria.Common;
using SolveRia_Common_CS;
using SolveRia_Common_CS.Handlers;
using SolveRia_Common_CS.Handlers.Element;
using SolveRia_Common_CS.Handlers.Element.Definitions;

namespace Solveria.Addon.Element
{
    class FloorHandler : BaseTypeHandler, ISlabHandler
    {
        public FloorHandler(ElementHandler baseHandler, AttributeHandler attributeHandler) : base(baseHandler, attributeHandler)
        {
        }

        public void DeleteSlabs(IEnumerable<string> ids)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// List and GetInfo match the only two slab methods here that do not throw.
        /// </summary>
        public TElementOperation GetFeatures(TElementType aType)
        {
            return TElementOperation.List | TElementOperation.GetInfo;
        }

        /// <summary>
        /// An id that does not name a floor in the active document throws a plain Exception. Top
        /// and bottom surfaces share the same net and gross area. The edge surface is perimeter ×
        /// thickness for both net and gross. Gross values come from one call, where index 0 is area
        /// and index 1 is volume.
        /// </summary>
        public void GetSlabInfo(DetailsType details, ref TSlabInfo info)
        {
            using (var ho = (baseHandler.App.ActiveUIDocument.Document.GetElement(info.Header.Id.ElementId()) as Autodesk.Revit.DB.Floor))
            {
                if (ho == null) throw new Exception();
                DumpElementsCommon(details, ho, info);
                if (details.HasFlag(DetailsType.HasQuantity))
                {
                    info.Quantities.TopSurface.Net = ho.BT_NetArea();
                    info.Quantities.BottomSurface.Net = ho.BT_NetArea();
                    var areaVolume = ho.BT_GrossAreaVolume();
                    info.Quantities.TopSurface.Gross = areaVolume[0];
                    info.Quantities.BottomSurface.Gross = areaVolume[0];
                    info.Quantities.Volume.Net = ho.BT_NetVolume();
                    info.Quantities.Volume.Gross = areaVolume[1];
                    info.Quantities.Perimeter = ho.BT_Perimeter();
                    info.Quantities.EdgeSurface.Net = info.Quantities.Perimeter * ho.BT_Thickness();
                    info.Quantities.EdgeSurface.Gross = info.Quantities.EdgeSurface.Net;

                    // A floor type without a compound structure gives no layer quantities.
                    using (var compoundStructure = ho.FloorType.GetCompoundStructure())
                    {
                        if (compoundStructure != null)
                        {
                            var layers = compoundStructure.GetLayers();
                            var reportedMaterials = new HashSet<ElementId>();
                            foreach (var layer in layers)
                            {
                                var materialId = layer.MaterialId;
                                // Layers without a material give no layer quantity; a material gives
                                // one, with its whole volume and area, however many layers share it.
                                if (materialId == ElementId.InvalidElementId || !reportedMaterials.Add(materialId))
                                    continue;
                                info.Quantities.CompositeQuantities.AddLayer(new TLayerQuantity
                                {
                                    BuildingMaterialId = materialId.ToString(),
                                    Volume = ho.GetMaterialVolume(materialId).ConvertToM3(),
                                    Surface = ho.GetMaterialArea(materialId, false).ConvertToM2()
                                });
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The collector runs lazily, when enumeration starts, and is disposed when enumeration
        /// ends. Only floor instances are returned, never floor types.
        /// </summary>
        public IEnumerable<string> ListSlabs()
        {
            using (FilteredElementCollector col = new FilteredElementCollector(baseHandler.App.ActiveUIDocument.Document))
            {
                ICollection<ElementId> collectorIds = col.WhereElementIsNotElementType().OfClass(typeof(Autodesk.Revit.DB.Floor)).ToElementIds();
                foreach (var id in collectorIds)
                {
                    yield return id.ToString();
                }
            }
        }

        public string SetSlabInfo(DetailsType details, TSlabInfo info)
        {
            throw new NotSupportedException();
        }
    }
}
