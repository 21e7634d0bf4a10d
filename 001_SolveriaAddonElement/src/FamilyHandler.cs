/*
 * Builds a small family for each incoming ETICS object and places one instance of it in the active
 * Revit document, returning the new instance id. Calls come in batches. The first item resets the
 * distinct wind loads, the family document cache and the progress window, and the last item closes
 * every cached family document without saving. For each item without an id, the template is picked
 * from the object document and from whether "stAnchor" exists. Its family document is opened once
 * and reused, the previous item's geometry is deleted, and a new outline extrusion and model text
 * are drawn with a material. The family is then loaded into the active model under a unique name
 * and placed at the object's position and angle.
 */
using Autodesk.Revit.DB;
using SolveRia_Common_CS;
using SolveRia_Common_CS.SolveriaGeometry;
using SolveRia_Common_CS.Handlers.Element;
using SolveRia_Common_CS.Handlers.Element.Definitions;
using Solveria.Common;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SolveRia_Common_CS.Handlers;

namespace Solveria.Addon.Element
{
    /// <summary>
    /// Only SetObjectInfo and GetFeatures do work here; listing, reading and deleting objects throw
    /// NotSupportedException.
    /// </summary>
    class FamilyHandler : BaseTypeHandler, IObjectHandler
    {
        /// <summary>
        /// Pairs a cached family document with the ids of the elements drawn for the latest item,
        /// so the next item from the same template can remove them and start again from the
        /// template's own content.
        /// </summary>
        private class OpenedDocument
        {
            public Document Document;
            public List<ElementId> CreatedElementsIds = new List<ElementId>();

            /// <summary>
            /// Must run inside an open transaction on Document; SetObjectInfo calls it right after
            /// starting one. Clearing the list keeps the same ids from being deleted twice.
            /// </summary>
            public void DeleteCreatedElements()
            {
                Document.Delete(CreatedElementsIds);
                CreatedElementsIds.Clear();
            }
        }

        /// <summary>
        /// Depth of the outline extrusion, in Revit internal units; the start and end offsets
        /// centre the solid on the sketch plane, and model text uses twice this depth.
        /// </summary>
        private const double EXTRUSION = 0.0026246719160105;
        /// <summary>
        /// Highest colour index: materials are looked up as LOAD_01 up to LOAD_11, and any further
        /// distinct load reuses LOAD_11.
        /// </summary>
        private const int MAX_LOAD_COLOURS = 11;
        private const string RFT_EXT = ".rft";
        /// <summary>
        /// Decimal places used both to decide whether two pull loads are the same and to print the
        /// loads in the text.
        /// </summary>
        private const int WIND_LOAD_DIGITS = 3;
        /// <summary>
        /// Names of subcategories under Generic Models that must exist in the templates, one for
        /// the extrusion and one for the model text.
        /// </summary>
        private const string ETICS_CATEGORY = "ETICS_kotveni";
        private const string ETICS_CATEGORY_TAG = "ETICS_kotveni_popiska";

        /// <summary>
        /// Distinct rounded pull loads in the order first seen in the current batch; a load's
        /// position here picks its colour. It is recreated on the first item of each batch.
        /// </summary>
        private List<double> listOfLoads;
        private ProgressForm progress;
        /// <summary>
        /// Keyed by the full template path, so all items of a batch that use the same template
        /// share one open family document until the batch ends or an item fails.
        /// </summary>
        private readonly Dictionary<string, OpenedDocument> workingFamilies = new Dictionary<string, OpenedDocument>();

        public FamilyHandler(ElementHandler baseHandler, AttributeHandler attributeHandler) : base(baseHandler, attributeHandler) { }
        public void DeleteObjects(IEnumerable<string> ids)
        {
            throw new NotSupportedException();
        }

        public void GetObjectInfo(DetailsType details, ref TObjectInfo info)
        {
            throw new NotSupportedException();
        }

        public IEnumerable<string> ListObjects()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Returns the cached document for this template path, or creates a new family document
        /// from the template and caches it; the caller is then responsible for it staying open
        /// until it is closed at batch end or after a failure.
        /// </summary>
        private OpenedDocument GetFamilyDocument(string family)
        {
            OpenedDocument doc;
            if (workingFamilies.TryGetValue(family, out doc))
            {
                return doc;
            }

            var app = baseHandler.App.Application;
            doc = new OpenedDocument()
            {
                Document = app.NewFamilyDocument(family)
            };

            workingFamilies.Add(family, doc);

            return doc;
        }

        /// <summary>
        /// Returns the placed instance id, or "" when the item already had an id, when creation
        /// failed, or when the loaded family had no type. The first-in-batch item must come first,
        /// because the load list and progress window are only created there.
        /// </summary>
        public string SetObjectInfo(DetailsType details, TObjectInfo info)
        {
            string id = "";
            TObjectParameters parameters = info.Attributes.ObjectParameters;

            //Select doc template according to document name
            string lang = GetLang(parameters);
            // Template lookup runs outside the try block, so an unsupported object document or a
            // missing template file reaches the caller instead of the message box.
            string familyTemplate = GetFamilyPath(info.Attributes.ObjectDocument, parameters, lang);

            if (details.IsFirstInBatch())
            {
                listOfLoads = new List<double>();
                workingFamilies.Clear();
                progress = new ProgressForm(" {0}%", details.GetBatchCount(), "SolveRia Tools", true);
                progress.Show();
            }

            // Only items without an id are created; items that already have one just advance the
            // batch counter.
            if (info.Header.Id.IsNull())
            {
                try
                {
                    var aDoc = GetFamilyDocument(familyTemplate);
                    var document = aDoc.Document;
                    var familyFactory = document.FamilyCreate;
                    using (Transaction t = new Transaction(document))
                    {
                        t.Start("Create element");

                        // Removes the previous item's extrusion and text from the reused family
                        // document, so each loaded family holds only the current object.
                        aDoc.DeleteCreatedElements();

                        CurveArrArray curveArr = GetObjectCurves(parameters);
                        XYZ normal = GetNormal(parameters);

                        // The instance is later rotated by the placement angle, so the vector is
                        // turned back by that angle first and then tipped a quarter turn about X.
                        // With no "aVector" and angle 0, (0,0,1) becomes (0,1,0), and the plane
                        // below is the horizontal XY plane; the vector is its second basis
                        // direction, not its normal.
                        normal = Transform.CreateRotation(XYZ.BasisZ, -info.Placement.Angle).OfVector(normal);
                        normal = Transform.CreateRotation(XYZ.BasisX, -Math.PI / 2).OfVector(normal);

                        var plane = Plane.CreateByOriginAndBasis(new XYZ(0, 0, 0), new XYZ(1, 0, 0), normal);
                        SketchPlane sketchPlane = SketchPlane.Create(document, plane);

                        ElementId material = null;

                        // Same test as GetFamilyPath, so the anchor branch always works in the
                        // anchor template and the wind-load branch in the wind-load template.
                        var anchorParameter = parameters.GetParameter("stAnchor");
                        if (anchorParameter != null)
                        {
                            // The count is used three ways: in the text, in the material name
                            // (count "6" looks up ETICS_6), and parsed as an integer for the
                            // family parameter. Text that is not an integer makes Int32.Parse
                            // throw, which ends in the message box.
                            string anchorCount = parameters.GetParameter("nAnchorAmount").ToString();
                            aDoc.CreatedElementsIds.Add(
                                CreateModelText(string.Format(GetAnchorText(lang), anchorCount, anchorParameter.StringValue), familyFactory, sketchPlane, document)
                                );
                            material = document.FindElementIdByName<Autodesk.Revit.DB.Material>($"ETICS_{anchorCount}");
                            // Family parameter names depend on the language and must match those
                            // in the chosen template.
                            var pcsParameter = document.FamilyManager.get_Parameter(GetAnchorPcsParamName(lang));
                            document.FamilyManager.Set(pcsParameter, Int32.Parse(anchorCount));
                            pcsParameter = document.FamilyManager.get_Parameter(GetAnchorParamName(lang));
                            document.FamilyManager.Set(pcsParameter, anchorParameter.ToString());
                        }
                        else
                        {
                            double pull, push;
                            // Only the pull load joins the distinct load list and sets the colour;
                            // push appears only in the text.
                            push = parameters.GetParameter("iWindLoadPush").RealValue;
                            pull = parameters.GetParameter("iWindLoadPull").RealValue;
                            var roundedPull = Math.Round(pull, WIND_LOAD_DIGITS);
                            if (!listOfLoads.Contains(roundedPull))
                            {
                                listOfLoads.Add(roundedPull);
                            }

                            // Pull on the first line and push, negated, on the second: pull 0.4567
                            // and push 0.3 print as " 0.457 kN/m²" and "-0.3 kN/m²".
                            aDoc.CreatedElementsIds.Add(
                                CreateModelText($" {Math.Round(pull, WIND_LOAD_DIGITS)} kN/m²\n-{Math.Round(push, WIND_LOAD_DIGITS)} kN/m²", familyFactory, sketchPlane, document)
                                );

                            // Colour index is the place of the rounded pull load among the
                            // distinct loads of this batch, capped at 11. For example, with pulls
                            // 0.5, 0.75 and 0.5, the third item gets LOAD_01, the colour first
                            // given to 0.5, and the fourteenth distinct load still gets LOAD_11.
                            var loadStep = Math.Min(MAX_LOAD_COLOURS, listOfLoads.IndexOf(roundedPull) + 1);
                            // The "00" format pads the index, so the third distinct load looks up
                            // LOAD_03.
                            material = document.FindElementIdByName<Autodesk.Revit.DB.Material>($"LOAD_{loadStep:00}");
                        }

                        // One solid is built from every loop returned by GetObjectCurves on the
                        // rotated sketch plane.
                        var extrusion = familyFactory.NewExtrusion(true, curveArr, sketchPlane, EXTRUSION);
                        extrusion.StartOffset = -EXTRUSION / 2;
                        extrusion.EndOffset = EXTRUSION / 2;
                        extrusion.Subcategory = document.Settings.Categories.get_Item(BuiltInCategory.OST_GenericModel).SubCategories.get_Item(ETICS_CATEGORY);
                        aDoc.CreatedElementsIds.Add(extrusion.Id);

                        // A missing material throws while the transaction is still open; disposing
                        // the uncommitted transaction rolls it back, and the catch block closes
                        // the cached document.
                        if (material != null)
                        {
                            extrusion.get_Parameter(BuiltInParameter.GENERIC_MATERIAL_PARAM).Set(material);
                        }
                        else
                        {
                            throw new Exception("Material not found");
                        }

                        t.Commit();
                    }

                    // Loads the edited family into the model the user is working in; the family
                    // document itself stays open for later items.
                    var targetDoc = baseHandler.App.ActiveUIDocument.Document;
                    Family family;
                    family = document.LoadFamily(targetDoc);

                    using (Transaction tt = new Transaction(targetDoc))
                    {
                        tt.Start("Place family instance");

                        //Put aside temporary family for model
                        string newFamilyName = familyTemplate.Replace(RFT_EXT, "_" + Guid.NewGuid().ToString());
                        newFamilyName = newFamilyName.Substring(newFamilyName.LastIndexOf('\\') + 1);
                        family.Name = newFamilyName;

                        var symbolIds = family.GetFamilySymbolIds();
                        ElementId symbolId = symbolIds.FirstOrDefault();

                        // A family with no type places nothing, and the method returns "".
                        if (symbolId != null && symbolId != ElementId.InvalidElementId)
                        {
                            FamilySymbol symbol = targetDoc.GetElement(symbolId) as FamilySymbol;
                            // A family type must be active before instances of it can be created.
                            if (!symbol.IsActive)
                                symbol.Activate();

                            symbol.Name = newFamilyName;
                            // Places the instance at the object's position and rotates it by the
                            // placement angle about a vertical axis one unit long through that
                            // point.
                            var creationData = new Autodesk.Revit.Creation.FamilyInstanceCreationData(
                                info.Placement.Position.ToInternalXYZ(),
                                symbol,
                                Autodesk.Revit.DB.Structure.StructuralType.NonStructural)
                            {
                                Axis = Autodesk.Revit.DB.Line.CreateBound(info.Placement.Position.ToInternalXYZ(),
                                                                          info.Placement.Position.ToInternalXYZ() + new XYZ(0, 0, 1)),
                                RotateAngle = info.Placement.Angle
                            };

                            var datas = new List<Autodesk.Revit.Creation.FamilyInstanceCreationData>();
                            datas.Add(creationData);

                            // The batch-creation call gets a single item, so the first returned id
                            // is the only instance.
                            var result = targetDoc.Create.NewFamilyInstances2(
                                datas
                            );

                            var instance = targetDoc.GetElement(result.First()) as FamilyInstance;

                            // Copies the computed host area to the type's localized area parameter
                            // only when it is positive; the parameter is on the type, which is
                            // unique to this instance because of the GUID name.
                            var currentArea = instance.get_Parameter(BuiltInParameter.HOST_AREA_COMPUTED).AsDouble();
                            if (currentArea > 0)
                            {
                                Parameter areaParam = instance.Symbol.LookupParameter(GetAreaParamName(lang));
                                if (areaParam != null)
                                {
                                    areaParam.Set(currentArea);
                                }
                            }

                            id = instance.Id.ToString();
                        }
                        tt.Commit();
                    }

                }
                catch (Exception err)
                {
                    // A rolled-back transaction leaves the cached family document out of step with
                    // its list of created ids, so the next item with this template opens it anew.
                    if (workingFamilies.TryGetValue(familyTemplate, out var failedDoc))
                    {
                        failedDoc.Document.Close(false);
                        workingFamilies.Remove(familyTemplate);
                    }

                    System.Windows.MessageBox.Show(err.Message);
                }

                // The progress window moves only for items that were created, but the shared
                // counter below advances for every item.
                progress.SetValue(baseHandler.BatchCounter, details.GetBatchCount());
            }
            baseHandler.BatchCounter++;

            // Closing without saving leaves the template files untouched. The cache is emptied so
            // the next batch opens fresh documents.
            if (details.IsLastInBatch())
            {
                foreach (var doc in workingFamilies.Values)
                {
                    doc.Document.Close(false);
                }

                workingFamilies.Clear();
                progress.Close();
            }

            return id;
        }

        /// <summary>
        /// The direction comes from the first row of "aVector" (columns 0 to 2); without that
        /// parameter it is vertical.
        /// </summary>
        private XYZ GetNormal(TObjectParameters parameters)
        {
            TObjectParameter param = parameters.GetParameter("aVector");
            if (param == null)
            {
                return new XYZ(0, 0, 1);
            }
            else
            {
                return new XYZ(param.Real2DArray[0, 0], param.Real2DArray[0, 1], param.Real2DArray[0, 2]);
            }
        }

        /// <summary>
        /// The object's own "stLang" wins over the add-on's current language.
        /// </summary>
        private string GetLang(TObjectParameters parameters)
        {
            TObjectParameter param = parameters.GetParameter("stLang");
            if (param == null)
            {
                return RevitAddon.Instance.Lang;
            }
            else
            {
                return param.StringValue;
            }
        }

        /// <summary>
        /// Text is centred on the plane origin with a depth twice the extrusion's and is put in the
        /// tag subcategory; the caller records the returned id for later deletion.
        /// </summary>
        private ElementId CreateModelText(string text, Autodesk.Revit.Creation.FamilyItemFactory factory, SketchPlane sketchPlane, Document familyDoc)
        {
            var modelText = factory.NewModelText(text, null, sketchPlane, new XYZ(0, 0, 0), HorizontalAlign.Center, 2 * EXTRUSION);
            modelText.Subcategory = familyDoc.Settings.Categories.get_Item(BuiltInCategory.OST_GenericModel).SubCategories.get_Item(ETICS_CATEGORY_TAG);

            return modelText.Id;
        }

        /// <summary>
        /// Column 0 of each row is a polygon number and columns 1 to 3 are a point. Consecutive
        /// rows with the same number form one loop, which is closed back to its first point. A
        /// number of 0 ends the list. For example, rows 1a, 1b, 1c, 2d, 2e, 2f, 0 give the loops
        /// a-b-c-a and d-e-f-d. The method returns null when "polygonsarray" is absent.
        /// </summary>
        CurveArrArray GetObjectCurves(TObjectParameters parameters)
        {
            TObjectParameter polygonsArray = parameters.GetParameter("polygonsarray");
            if (polygonsArray == null)
            {
                return null;
            }

            /*
             * 0: polygon no
             * 1: X
             * 2: Y
             * 3: Z
             */

            Point3D startingPoint = default(Point3D);
            Point3D lastPoint = default(Point3D);
            double lastPolyNumber = -1;


            CurveArrArray polygons = new CurveArrArray();
            CurveArray polygon = null;
            for (int i = 0; i < polygonsArray.Real2DArray.GetLength(0); i++)
            {
                // The number is truncated to an int, so 1.9 counts as polygon 1.
                int polygonIdx = (int)polygonsArray.Real2DArray[i, 0];

                if (polygonIdx == 0) break;

                var p = new Point3D(polygonsArray.Real2DArray[i, 1],
                                    polygonsArray.Real2DArray[i, 2],
                                    polygonsArray.Real2DArray[i, 3]);

                // A new polygon number closes the previous loop back to its start point and stores
                // it. It also records this row's point as the new start.
                if (lastPolyNumber != polygonIdx)
                {
                    if (polygon != null)
                    {
                        polygon.Append(Line.CreateBound(lastPoint.ToInternalXYZ(), startingPoint.ToInternalXYZ()));
                        polygons.Append(polygon);
                    }

                    startingPoint = p;

                    lastPolyNumber = polygonIdx;

                    polygon = null;
                }

                if (polygon != null)
                {
                    polygon.Append(Line.CreateBound(lastPoint.ToInternalXYZ(), p.ToInternalXYZ()));
                }
                else
                {
                    // A loop's first point only creates the array; edges are added from its second
                    // point on.
                    polygon = new CurveArray();
                }

                lastPoint = p;
            }

            // The loop above never closes the last polygon, so it is closed and stored here.
            var l = Line.CreateBound(lastPoint.ToInternalXYZ(), startingPoint.ToInternalXYZ());
            polygon.Append(l);
            polygons.Append(polygon);

            return polygons;
        }

        /// <summary>
        /// Only "ETICS_anchor" objects are supported; having "stAnchor" selects the anchor
        /// template, and anything else selects the wind-load template.
        /// </summary>
        private string GetFamilyPath(string objectDocument, TObjectParameters parameters, string lang)
        {
            if (objectDocument == "ETICS_anchor")
            {
                if (parameters.GetParameter("stAnchor") != null)
                {
                    return GetAnchorTemplateFamily(lang);
                }
                else
                {
                    return GetWindloadTemplateFamily();
                }
            }
            else
            {
                throw new NotSupportedException($"Document: {objectDocument} is not supported");
            }
        }

        /// <summary>
        /// Looks in the version folder under the resources directory for the language's template,
        /// falls back to the English one, and throws FileNotFoundException if that is missing too.
        /// </summary>
        protected static string GetAnchorTemplateFamily(string lang)
        {
            string result = $@"{Solveria.Common.Settings.AssemblyResourcesDir}{Solveria.Common.Settings.Version}\BT_ETICS_{lang}.rft";

            if (!File.Exists(result))
            {
                result = $@"{Solveria.Common.Settings.AssemblyResourcesDir}{Solveria.Common.Settings.Version}\BT_ETICS_en.rft";
            }

            if (!File.Exists(result))
            {
                throw new FileNotFoundException(result);
            }

            return result;
        }

        /// <summary>
        /// The wind-load template has one file for all languages; if it is absent, this throws
        /// FileNotFoundException.
        /// </summary>
        protected static string GetWindloadTemplateFamily()
        {
            string result = $@"{Solveria.Common.Settings.AssemblyResourcesDir}{Solveria.Common.Settings.Version}\BT_LOAD.rft";

            if (!File.Exists(result))
            {
                throw new FileNotFoundException(result);
            }

            return result;

        }

        /// <summary>
        /// Format string for the anchor text: {0} is the anchor count and {1} the anchor name.
        /// Languages other than cs, de and es get the English text.
        /// </summary>
        protected string GetAnchorText(string lang)
        {
            switch (lang)
            {
                case "cs":
                    return "{0} ks/m²\n{1}";
                case "de":
                    return "{0} stk/m²\n{1}";
                case "es":
                    return "{0} pzas/m²\n{1}";
                default:
                    return "{0} pcs./m²\n{1}";
            }

        }

        /// <summary>
        /// Name of the type parameter that receives the computed area; when the template lacks it,
        /// the lookup returns null and the area is not set.
        /// </summary>
        protected string GetAreaParamName(string lang)
        {
            switch (lang)
            {
                case "cs":
                    return "Plocha";
                case "de":
                    return "Oberfläche";
                case "es":
                    return "Área";
                default:
                    return "Area";
            }
        }

        /// <summary>
        /// Name of the family parameter that receives the anchor count; it must match the template
        /// for that language.
        /// </summary>
        protected string GetAnchorPcsParamName(string lang)
        {
            switch (lang)
            {
                case "cs":
                    return "Počet hmoždinek na m2";
                case "de":
                    return "Dübel pro m2";
                case "es":
                    return "Número anclajes por m2";
                default:
                    return "Number of anchors per m2";
            }
        }

        /// <summary>
        /// Name of the family parameter that receives the anchor description.
        /// </summary>
        protected string GetAnchorParamName(string lang)
        {
            switch (lang)
            {
                case "cs":
                    return "Hmoždinka";
                case "de":
                    return "Dübel";
                case "es":
                    return "Anclaje";
                default:
                    return "Anchor";
            }
        }

        /// <summary>
        /// Same answer for every element type: this handler only creates the objects it is given.
        /// </summary>
        public TElementOperation GetFeatures(TElementType aType)
        {
            return TElementOperation.CREATE_SPECIFIED_OBJECTS;
        }
    }
}
