using System;
using System.Collections.Generic;
using System.Globalization;
using SolveRia_Common_CS.SolveriaGeometry;

namespace SolveRia_Common_CS.Handlers.Element.Definitions
{
    /// <summary>
    /// An element id of the exchange. The default value, like an empty string, holds no id; as a
    /// condition the id is true when it is set.
    /// </summary>
    public struct TStringId
    {
        private readonly string value;

        private TStringId(string value)
        {
            this.value = value;
        }

        public bool IsNull() => string.IsNullOrEmpty(value);

        public override string ToString() => value ?? "";

        public static implicit operator TStringId(string value) => new TStringId(value);
        public static explicit operator TStringId(int value) => new TStringId(value.ToString(CultureInfo.InvariantCulture));
        public static bool operator true(TStringId id) => !id.IsNull();
        public static bool operator false(TStringId id) => id.IsNull();
    }

    /// <summary>
    /// What a request asks for. A placing batch also travels in the value: its first and last item
    /// and, from bit 16 on, the count of its items.
    /// </summary>
    [Flags]
    public enum DetailsType
    {
        HasGeometry = 1,
        GEOMETRY = HasGeometry,
        HasPlacement = 2,
        HasUserData = 4,
        HasQuantity = 8,
        FirstInBatch = 0x100,
        LastInBatch = 0x200,
    }

    public static class DetailsTypeExtensions
    {
        private const int BATCH_COUNT_SHIFT = 16;

        public static bool IsFirstInBatch(this DetailsType details) => details.HasFlag(DetailsType.FirstInBatch);

        public static bool IsLastInBatch(this DetailsType details) => details.HasFlag(DetailsType.LastInBatch);

        public static int GetBatchCount(this DetailsType details) => (int)details >> BATCH_COUNT_SHIFT;

        /// <summary>
        /// Marks the item at <paramref name="index"/> of a batch of <paramref name="count"/> items.
        /// </summary>
        public static DetailsType InBatch(this DetailsType details, int index, int count)
        {
            if (index == 0)
                details |= DetailsType.FirstInBatch;
            if (index == count - 1)
                details |= DetailsType.LastInBatch;
            return details | (DetailsType)(count << BATCH_COUNT_SHIFT);
        }
    }

    [Flags]
    public enum TElementOperation
    {
        List = 1,
        GetInfo = 2,
        Place = 4,
        CREATE_ANALYTICAL_OBJECTS = List,
        EXPORT_DATA = GetInfo,
        CREATE_SPECIFIED_OBJECTS = Place,
    }

    public enum TElementType
    {
        Object,
        Slab,
        Roof,
    }

    public enum TRenovationStatus
    {
        Existing,
        DemolishedQuestioned,
    }

    public enum TRelationType
    {
        ResideWith,
    }

    public class TRelation
    {
        public TStringId SiblingId { get; set; }
        public TRelationType Type { get; set; }
    }

    public class THeader
    {
        public TStringId Id { get; set; }
        public int FloorIndex { get; set; }
        public TStringId GroupId { get; set; }
        public TRenovationStatus RenovationStatus { get; set; }
        public TStringId RenovationFilterId { get; set; }
    }

    public class TGeometry
    {
        private readonly List<Shape3D> shapes = new List<Shape3D>();

        public Point3D OutlineNormal { get; set; }
        public IReadOnlyList<Shape3D> Shapes => shapes;

        public void AddShape(Shape3D shape) => shapes.Add(shape);
    }

    public class TElementPlacement
    {
        private readonly List<TRelation> relations = new List<TRelation>();

        public IReadOnlyList<TRelation> Relations => relations;

        public void AppendRelation(TRelation relation) => relations.Add(relation);
    }

    public class TUserData
    {
        private readonly Dictionary<string, string> properties = new Dictionary<string, string>();

        public IReadOnlyDictionary<string, string> Properties => properties;

        public TPropertySet GetProperties() => new TPropertySet(properties);
    }

    /// <summary>
    /// A writer of user data properties; disposing it keeps what was written.
    /// </summary>
    public sealed class TPropertySet : IDisposable
    {
        private readonly IDictionary<string, string> properties;

        internal TPropertySet(IDictionary<string, string> properties)
        {
            this.properties = properties;
        }

        public void SetUniquePropertyValue(string name, string value) => properties[name] = value;

        public void Dispose() { }
    }

    public class TElementInfo
    {
        public THeader Header { get; } = new THeader();
        public TGeometry Geometry { get; } = new TGeometry();
        public TElementPlacement ElementPlacement { get; } = new TElementPlacement();
        public TUserData UserData { get; } = new TUserData();
    }

    public class TSlabInfo : TElementInfo
    {
        public TQuantities Quantities { get; } = new TQuantities();
    }

    public class TRoofInfo : TElementInfo
    {
        public TQuantities Quantities { get; } = new TQuantities();
    }

    /// <summary>
    /// Quantities of a slab or roof, in metres, square metres and cubic metres.
    /// </summary>
    public class TQuantities
    {
        public TQuantity TopSurface { get; } = new TQuantity();
        public TQuantity BottomSurface { get; } = new TQuantity();
        public TQuantity Volume { get; } = new TQuantity();
        public TQuantity EdgeSurface { get; } = new TQuantity();
        public double Perimeter { get; set; }
        public TCompositeQuantities CompositeQuantities { get; } = new TCompositeQuantities();
    }

    /// <summary>
    /// Net is with openings subtracted, gross without.
    /// </summary>
    public class TQuantity
    {
        public double Net { get; set; }
        public double Gross { get; set; }
    }

    public class TCompositeQuantities
    {
        private readonly List<TLayerQuantity> layers = new List<TLayerQuantity>();

        public IReadOnlyList<TLayerQuantity> Layers => layers;

        public void AddLayer(TLayerQuantity layer) => layers.Add(layer);
    }

    public class TLayerQuantity
    {
        public TStringId BuildingMaterialId { get; set; }
        public double Volume { get; set; }
        public double Surface { get; set; }
    }

    public class TObjectInfo
    {
        public THeader Header { get; } = new THeader();
        public TObjectAttributes Attributes { get; } = new TObjectAttributes();
        public TObjectPlacement Placement { get; } = new TObjectPlacement();
    }

    public class TObjectAttributes
    {
        public string ObjectDocument { get; set; }
        public TObjectParameters ObjectParameters { get; } = new TObjectParameters();
    }

    /// <summary>
    /// Position in metres, angle about the vertical axis in radians.
    /// </summary>
    public class TObjectPlacement
    {
        public Point3D Position { get; set; }
        public double Angle { get; set; }
    }

    public class TObjectParameters : Dictionary<string, TObjectParameter>
    {
        /// <summary>
        /// Returns null when the object has no parameter of that name.
        /// </summary>
        public TObjectParameter GetParameter(string name) => TryGetValue(name, out var parameter) ? parameter : null;
    }

    public class TObjectParameter
    {
        public string StringValue { get; set; }
        public double RealValue { get; set; }
        public double[,] Real2DArray { get; set; }

        /// <summary>
        /// The value as text: the string value where there is one, else the real value, culture
        /// invariant, so that a whole number prints without decimals.
        /// </summary>
        public override string ToString() => StringValue ?? RealValue.ToString(CultureInfo.InvariantCulture);
    }
}
