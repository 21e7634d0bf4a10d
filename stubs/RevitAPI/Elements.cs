// Stand-in for the Revit host's document and element API (Autodesk.Revit.DB): not Revit, only the
// members that the add-in, its example and its tests call, written from those callers. A document
// holds its elements in memory under integer ids; lengths are in feet, as Revit's internal units.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Autodesk.Revit.DB
{
    public enum BuiltInCategory
    {
        OST_GenericModel,
    }

    public enum BuiltInParameter
    {
        GENERIC_MATERIAL_PARAM,
        MATERIAL_ID_PARAM,
        HOST_AREA_COMPUTED,
    }

    public class ElementId
    {
        public static readonly ElementId InvalidElementId = new ElementId(-1);

        public ElementId(int id)
        {
            IntegerValue = id;
        }

        public int IntegerValue { get; }

        public override string ToString() => IntegerValue.ToString();

        public override bool Equals(object obj) => obj is ElementId other && other.IntegerValue == IntegerValue;

        public override int GetHashCode() => IntegerValue;

        public static bool operator ==(ElementId a, ElementId b) => a?.IntegerValue == b?.IntegerValue;
        public static bool operator !=(ElementId a, ElementId b) => !(a == b);
    }

    public class Document
    {
        private readonly SortedDictionary<int, Element> elements = new SortedDictionary<int, Element>();
        private int lastId;

        public Document()
        {
            FamilyCreate = new Creation.FamilyItemFactory(this);
            Create = new Creation.Document(this);
        }

        public Settings Settings { get; } = new Settings();
        public FamilyManager FamilyManager { get; } = new FamilyManager();
        public Creation.FamilyItemFactory FamilyCreate { get; }
        public Creation.Document Create { get; }

        internal IEnumerable<Element> Elements => elements.Values;

        internal ElementId Add(Element element)
        {
            elements.Add(++lastId, element);
            return new ElementId(lastId);
        }

        public Element GetElement(ElementId id) => elements.TryGetValue(id.IntegerValue, out var element) ? element : null;

        /// <summary>
        /// Throws, as Revit does, when an id is not an element of this document.
        /// </summary>
        public void Delete(ICollection<ElementId> elementIds)
        {
            foreach (var id in elementIds)
                if (!elements.Remove(id.IntegerValue))
                    throw new ArgumentException($"Element {id} does not exist in the document.");
        }

        internal SortedDictionary<int, Element> CopyElements() => new SortedDictionary<int, Element>(elements);

        internal void RestoreElements(SortedDictionary<int, Element> copy)
        {
            elements.Clear();
            foreach (var element in copy)
                elements.Add(element.Key, element.Value);
        }

        /// <summary>
        /// Loads this family document into a project as a new family with one inactive symbol. The
        /// symbol carries the family parameter values, the text of the model texts, the material of
        /// the extrusions and the area of their profiles.
        /// </summary>
        public Family LoadFamily(Document targetDocument)
        {
            var extrusions = Elements.OfType<Extrusion>().ToList();
            var symbol = new FamilySymbol(targetDocument)
            {
                Text = string.Join("\n", Elements.OfType<ModelText>().Select(t => t.Text)),
                MaterialName = string.Join(", ", extrusions.Select(e => GetElement(e.get_Parameter(BuiltInParameter.MATERIAL_ID_PARAM).AsElementId())?.Name)),
                ProfileArea = extrusions.Sum(e => e.ProfileArea),
            };
            foreach (var parameter in FamilyManager.Parameters.Values)
                symbol.NamedParameters[parameter.Name] = new Parameter(parameter.Value);
            return new Family(targetDocument, symbol.Id);
        }

        /// <summary>
        /// Nothing is written: documents live in memory only.
        /// </summary>
        public void Close(bool saveModified) { }
    }

    /// <summary>
    /// Changes apply at once; a transaction disposed without Commit rolls back, as in Revit: the
    /// document gets back the elements it held at Start (values set on them stay).
    /// </summary>
    public class Transaction : IDisposable
    {
        private readonly Document document;
        private SortedDictionary<int, Element> elementsAtStart;

        public Transaction(Document document)
        {
            this.document = document;
        }

        public void Start(string name) => elementsAtStart = document.CopyElements();

        public void Commit() => elementsAtStart = null;

        public void Dispose()
        {
            if (elementsAtStart != null)
                document.RestoreElements(elementsAtStart);
        }
    }

    public class FilteredElementCollector : IEnumerable<Element>, IDisposable
    {
        private IEnumerable<Element> elements;

        public FilteredElementCollector(Document document)
        {
            elements = document.Elements;
        }

        public FilteredElementCollector WhereElementIsNotElementType()
        {
            elements = elements.Where(e => !(e is ElementType));
            return this;
        }

        /// <summary>
        /// Keeps the elements of the class and of the classes derived from it.
        /// </summary>
        public FilteredElementCollector OfClass(Type type)
        {
            elements = elements.Where(type.IsInstanceOfType);
            return this;
        }

        public ICollection<ElementId> ToElementIds() => elements.Select(e => e.Id).ToList();

        public IEnumerator<Element> GetEnumerator() => elements.ToList().GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public void Dispose() { }
    }

    public class Settings
    {
        public Categories Categories { get; } = new Categories();
    }

    /// <summary>
    /// Reachable both as <c>get_Item(x)</c> and as <c>[x]</c>, as callers of Revit write either.
    /// </summary>
    public class Categories
    {
        private readonly Category genericModels = new Category();

        public Category get_Item(BuiltInCategory categoryId) =>
            categoryId == BuiltInCategory.OST_GenericModel ? genericModels : throw new ArgumentException(categoryId.ToString());

        [IndexerName("Category")]
        public Category this[BuiltInCategory categoryId] => get_Item(categoryId);
    }

    public class Category
    {
        public CategoryNameMap SubCategories { get; } = new CategoryNameMap();
    }

    public class CategoryNameMap
    {
        private readonly Dictionary<string, Category> categories = new Dictionary<string, Category>();

        internal void Add(string name) => categories[name] = new Category();

        public Category get_Item(string key) => categories[key];

        [IndexerName("Category")]
        public Category this[string key] => get_Item(key);
    }

    public class Parameter
    {
        private object value;

        internal Parameter(object value = null)
        {
            this.value = value;
        }

        public bool Set(double value) => SetValue(value);

        public bool Set(ElementId value) => SetValue(value);

        private bool SetValue(object value)
        {
            this.value = value;
            return true;
        }

        public double AsDouble() => value is double number ? number : 0;

        public ElementId AsElementId() => value as ElementId ?? ElementId.InvalidElementId;

        public string AsValueString() => Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
    }

    public class Element : IDisposable
    {
        private readonly ElementId typeId;
        internal readonly Dictionary<BuiltInParameter, Parameter> BuiltInParameters = new Dictionary<BuiltInParameter, Parameter>();
        internal readonly Dictionary<string, Parameter> NamedParameters = new Dictionary<string, Parameter>();

        internal Element(Document document, string name = null, ElementId typeId = null)
        {
            Document = document;
            Name = name;
            this.typeId = typeId ?? ElementId.InvalidElementId;
            Id = document.Add(this);
        }

        public Document Document { get; }
        public ElementId Id { get; }
        public string Name { get; set; }
        public ElementId LevelId { get; internal set; } = ElementId.InvalidElementId;
        /// <summary>Set by the host's part here, where Revit sets it when it groups elements.</summary>
        public ElementId GroupId { get; set; } = ElementId.InvalidElementId;
        public ElementId DemolishedPhaseId { get; set; } = ElementId.InvalidElementId;

        /// <summary>The parameters looked up by name (a reader of this stand-in).</summary>
        public IReadOnlyDictionary<string, Parameter> ParametersByName => NamedParameters;

        public ElementId GetTypeId() => typeId;

        public Parameter get_Parameter(BuiltInParameter parameterId) =>
            BuiltInParameters.TryGetValue(parameterId, out var parameter) ? parameter : null;

        public Parameter LookupParameter(string name) => NamedParameters.TryGetValue(name, out var parameter) ? parameter : null;

        public virtual IEnumerable<GeometryObject> get_Geometry(Options options) => Enumerable.Empty<GeometryObject>();

        public GeometryObject GetGeometryObjectFromReference(Reference reference) => reference.GeometryObject;

        /// <summary>
        /// No element is joined to another here, so each face is generated by its own element.
        /// </summary>
        public ICollection<ElementId> GetGeneratingElementIds(GeometryObject geometryObject) => new List<ElementId> { Id };

        public void Dispose() { }
    }

    public class ElementType : Element
    {
        internal ElementType(Document document, string name = null) : base(document, name) { }
    }

    public class Material : Element
    {
        private Material(Document document, string name) : base(document, name) { }

        public static ElementId Create(Document document, string name) => new Material(document, name).Id;
    }

    public class Level : Element
    {
        private Level(Document document, double elevation) : base(document)
        {
            Elevation = elevation;
        }

        public double Elevation { get; }

        public static Level Create(Document document, double elevation) => new Level(document, elevation);
    }
}
