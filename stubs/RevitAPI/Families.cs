// Stand-in for the Revit host's family API (Autodesk.Revit.DB and .DB.Structure): not Revit, only
// the members that the add-in, its example and its tests call, written from those callers. A family
// document holds what its template file lists; lengths are in feet, as Revit's internal units.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum HorizontalAlign
    {
        Center,
    }

    public class FamilyParameter
    {
        internal FamilyParameter(string name)
        {
            Name = name;
        }

        internal string Name { get; }
        internal object Value { get; set; }
    }

    public class FamilyManager
    {
        internal Dictionary<string, FamilyParameter> Parameters { get; } = new Dictionary<string, FamilyParameter>();

        /// <summary>
        /// Returns null when the family has no parameter of that name.
        /// </summary>
        public FamilyParameter get_Parameter(string name) => Parameters.TryGetValue(name, out var parameter) ? parameter : null;

        public void Set(FamilyParameter familyParameter, int value) => SetValue(familyParameter, value);

        public void Set(FamilyParameter familyParameter, string value) => SetValue(familyParameter, value);

        private static void SetValue(FamilyParameter familyParameter, object value)
        {
            if (familyParameter == null)
                throw new ArgumentNullException(nameof(familyParameter));
            familyParameter.Value = value;
        }
    }

    public class SketchPlane : Element
    {
        private SketchPlane(Document document) : base(document) { }

        public static SketchPlane Create(Document document, Plane plane) => new SketchPlane(document);
    }

    public class GenericForm : Element
    {
        internal GenericForm(Document document) : base(document) { }

        public Category Subcategory { get; set; }
    }

    public class Extrusion : GenericForm
    {
        internal Extrusion(Document document, CurveArrArray profile) : base(document)
        {
            ProfileArea = Polygon.NetArea(profile.Select(loop => loop.Select(c => c.GetEndPoint(0)).ToList()));
            var material = new Parameter();
            BuiltInParameters[BuiltInParameter.MATERIAL_ID_PARAM] = material;
            BuiltInParameters[BuiltInParameter.GENERIC_MATERIAL_PARAM] = material;
        }

        public double StartOffset { get; set; }
        public double EndOffset { get; set; }
        internal double ProfileArea { get; }
    }

    public class ModelText : GenericForm
    {
        internal ModelText(Document document, string text) : base(document)
        {
            Text = text;
        }

        public string Text { get; }
    }

    /// <summary>
    /// Declared for the callers' signatures; callers pass null for the default type.
    /// </summary>
    public class ModelTextType : ElementType
    {
        private ModelTextType(Document document) : base(document) { }
    }

    public class Family : Element
    {
        private readonly ElementId symbolId;

        internal Family(Document document, ElementId symbolId) : base(document)
        {
            this.symbolId = symbolId;
        }

        public ISet<ElementId> GetFamilySymbolIds() => new HashSet<ElementId> { symbolId };
    }

    public class FamilySymbol : ElementType
    {
        internal FamilySymbol(Document document) : base(document) { }

        public bool IsActive { get; private set; }

        /// <summary>The text of the family's model texts (a reader of this stand-in).</summary>
        public string Text { get; internal set; }

        /// <summary>The name of the family's extrusion material (a reader of this stand-in).</summary>
        public string MaterialName { get; internal set; }

        internal double ProfileArea { get; set; }

        public void Activate() => IsActive = true;
    }

    public class LocationPoint
    {
        internal LocationPoint(XYZ point, double rotation)
        {
            Point = point;
            Rotation = rotation;
        }

        public XYZ Point { get; }
        public double Rotation { get; }
    }

    public class FamilyInstance : Element
    {
        internal FamilyInstance(Document document, FamilySymbol symbol, LocationPoint location) : base(document, null, symbol.Id)
        {
            if (!symbol.IsActive)
                throw new InvalidOperationException("The symbol is not active.");
            Symbol = symbol;
            Location = location;
            BuiltInParameters[BuiltInParameter.HOST_AREA_COMPUTED] = new Parameter(symbol.ProfileArea);
        }

        public FamilySymbol Symbol { get; }
        public LocationPoint Location { get; }
    }
}

namespace Autodesk.Revit.DB.Structure
{
    public enum StructuralType
    {
        NonStructural,
    }
}
