using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.UI;
using SolveRia_Common_CS.Handlers.Element;
using SolveRia_Common_CS.Handlers.Element.Definitions;

namespace Solveria.Addon.Element
{
    /// <summary>
    /// The element module's entry for SolveRia: it holds the Revit application, creates the
    /// handlers of this part and runs placing batches through them.
    /// </summary>
    public class ElementHandler
    {
        public ElementHandler(UIApplication app)
        {
            App = app;
            var attributeHandler = new AttributeHandler();
            Objects = new FamilyHandler(this, attributeHandler);
            Slabs = new FloorHandler(this, attributeHandler);
            Roofs = new RoofHandler(this, attributeHandler);
        }

        public UIApplication App { get; }

        /// <summary>
        /// Position of the current item in the running placing batch.
        /// </summary>
        public int BatchCounter { get; set; }

        public IObjectHandler Objects { get; }
        public ISlabHandler Slabs { get; }
        public IRoofHandler Roofs { get; }

        /// <summary>
        /// Places the items as one batch and returns their new ids, "" where nothing was placed.
        /// </summary>
        public IList<string> PlaceObjects(DetailsType details, IList<TObjectInfo> items)
        {
            BatchCounter = 0;
            return items.Select((item, index) => Objects.SetObjectInfo(details.InBatch(index, items.Count), item)).ToList();
        }
    }
}
