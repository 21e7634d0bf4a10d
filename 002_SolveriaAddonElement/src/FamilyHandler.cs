/*
 * Turns each item of an ETICS anchor batch into a small Revit family and places one instance of it
 * in the active project. For each item, SetObjectInfo picks an anchor or wind-load template and
 * opens or reuses a family document made from it. It then replaces the text and 0.8 mm plate drawn
 * for the previous item with new ones built from this item's polygons, normal and anchor or load
 * values. Finally it loads the family into the project under a unique name and places it at the
 * item's position and angle. The first item of a batch resets the cached documents, the load list
 * and the progress window; the last closes them.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.Creation;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.IFC;
using Autodesk.Revit.DB.Structure;
using SolveRia_Common_CS;
using SolveRia_Common_CS.SolveriaGeometry;
using SolveRia_Common_CS.Handlers;
using SolveRia_Common_CS.Handlers.Element;
using SolveRia_Common_CS.Handlers.Element.Definitions;
using Document = Autodesk.Revit.DB.Document;

namespace Solveria.Addon.Element
{
    class FamilyHandler : BaseTypeHandler, IObjectHandler
    {
        /// <summary>
        /// Revit lengths are in feet, so this is 0.8 mm divided by 304.8 mm per foot, about
        /// 0.002625 ft. It is the plate thickness, and the model text is twice as deep.
        /// </summary>
        private const double EXTRUSION = 1 / 304.8 * 0.8;
        /// <summary>
        /// Highest LOAD_nn material index; every distinct load after the eleventh shares it.
        /// </summary>
        private const int MAX_LOAD_COLOURS = 11;
        private const string RFT_EXT = ".rft";
        private const int WIND_LOAD_DIGITS = 3;
        private const string ETICS_CATEGORY = "ETICS_kotveni";
        private const string ETICS_CATEGORY_TAG = "ETICS_kotveni_popiska";
        
        /// <summary>
        /// Holds the distinct pull loads met in the current batch, rounded to WIND_LOAD_DIGITS and
        /// kept in first-seen order. A load's position in this list picks its colour material.
        /// </summary>
        private List<double> listOfLoads;
        /// <summary>
        /// Family documents keyed by template path. They stay open for the whole batch, so items
        /// using the same template reuse one document instead of creating a new one each time.
        /// </summary>
        private readonly Dictionary<string, OpenedDocument> workingFamilies = new Dictionary<string, OpenedDocument>();
        private Solveria.Common.ProgressForm progress;

        /// <summary>
        /// Pairs a cached family document with the ids of the elements the last item drew in it, so
        /// those elements can be removed before the next item is drawn.
        /// </summary>
        private class OpenedDocument
        {
            public Document Document;
            public List<ElementId> CreatedElementsIds = new List<ElementId>();

            /// <summary>
            /// Must run inside an open transaction on Document. Afterwards the list is empty, so
            /// the next item starts recording from scratch.
            /// </summary>
            public void DeleteCreatedElements()
            {
                Document.Delete(CreatedElementsIds);
                CreatedElementsIds.Clear();
            }
        }

        public FamilyHandler(ElementHandler baseHandler, AttributeHandler attributeHandler)
            : base(baseHandler, attributeHandler)
        { 
        }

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
        /// Returns the cached document for this template path, or creates a family document from
        /// the template and caches it. A path maps to the same document until the batch ends or a
        /// failure removes it.
        /// </summary>
        private OpenedDocument GetFamilyDocument(string family)
        {
            OpenedDocument document;
            if (workingFamilies.TryGetValue(family, out document))
                return document;

            var app = baseHandler.App.Application;
            document = new OpenedDocument { Document = app.NewFamilyDocument(family) };
            workingFamilies.Add(family, document);
            return document;
        }

        /// <summary>
        /// Returns the placed instance's id as a string. It returns an empty string when the header
        /// already has an id, when placing fails, or when the loaded family has no type. Failures
        /// are shown in a message box and not rethrown, so the batch goes on. The template path is
        /// resolved before any batch set-up, so an unsupported ObjectDocument throws out of this
        /// method.
        /// </summary>
        public string SetObjectInfo(DetailsType details, TObjectInfo info)
        {
            string ret = "";

            var parameters = info.Attributes.ObjectParameters;
            var lang = GetLang(parameters);
            var family = GetFamilyPath(info.Attributes.ObjectDocument, parameters, lang);

            // Batch state lives across calls and is reset here, so items are expected in batch
            // order from first to last.
            if (details.IsFirstInBatch())
            {
                listOfLoads = new List<double>();
                workingFamilies.Clear();
                progress = new Solveria.Common.ProgressForm(" {0}%", details.GetBatchCount(), "SolveRia Tools", true);
                progress.Show();
            }

            if (info.Header.Id)
            {
                // existing elements are not updated
            }
            else
            {
                try
                {
                    var openedDocument = GetFamilyDocument(family);
                    var famDoc = openedDocument.Document;
                    var famFac = famDoc.FamilyCreate;

                    // create element
                    using (var t = new Transaction(famDoc))
                    {
                        t.Start("Create element");

                        // Removes what the previous item with this template drew, so the family
                        // holds only this item's text and plate.
                        openedDocument.DeleteCreatedElements();
                        // outline polygons
                        var curveArray = GetObjectCurves(parameters);
                        // normal vector
                        var normal = GetNormal(parameters);
                        // The normal is turned by -angle about Z because the instance is later
                        // rotated by +angle. It is then turned -90° about X, which maps (x, y, z)
                        // to (x, z, -y). With no aVector and angle 0, (0,0,1) becomes (0,1,0), so
                        // the plane spanned by X and that vector is the family's XY plane.
                        var rotation = Transform.CreateRotation(XYZ.BasisZ, -info.Placement.Angle);
                        normal = rotation.OfVector(normal);
                        rotation = Transform.CreateRotation(XYZ.BasisX, -Math.PI / 2);
                        normal = rotation.OfVector(normal);
                        var plane = Plane.CreateByOriginAndBasis(new XYZ(), new XYZ(1, 0, 0), normal);
                        var sketchPlane = SketchPlane.Create(famDoc, plane);

                        var anchorText = GetAnchorText(lang);
                        ElementId famMaterial = null;
                        var stAnchor = parameters.GetParameter("stAnchor");
                        if (stAnchor != null)
                        {
                            // anchor given: append anchor text and material of anchors
                            var numOfAnchors = parameters.GetParameter("nAnchorAmount").ToString();

                            openedDocument.CreatedElementsIds.Add(
                                CreateModelText(
                                    string.Format(
                                        anchorText,
                                        numOfAnchors,
                                        stAnchor.StringValue),
                                    famFac, sketchPlane, famDoc)
                                );

                            // The anchor material is found by the count text; for example, 6
                            // anchors looks up "ETICS_6". A missing material is only acted on
                            // after the extrusion is made.
                            famMaterial = Solveria.Common.Utils.FindElementIdByName<Material>(famDoc, string.Format("ETICS_{0}", numOfAnchors));


                            // fill family parameter for amount of anchors
                            FamilyParameter famParam = famDoc.FamilyManager.get_Parameter(GetAnchorPcsParamName(lang));
                            // These family parameters are found by their language-specific names,
                            // so the template for lang has to define them under those names.
                            // int.Parse throws on a count that is not an integer, and like every
                            // failure here that ends in the catch block.
                            famDoc.FamilyManager.Set(famParam, int.Parse(numOfAnchors));
                            famParam = famDoc.FamilyManager.get_Parameter(GetAnchorParamName(lang));
                            famDoc.FamilyManager.Set(famParam, stAnchor.ToString());
                        }
                        else
                        {
                            // no anchor: append wind load text and material of loads
                            var pushLoad = parameters.GetParameter("iWindLoadPush").RealValue;
                            var pullLoad = parameters.GetParameter("iWindLoadPull").RealValue;

                            // Example: a pull load of 0.45678 is kept as 0.457, both in the load
                            // list and in the text. The text shows the pull value, then the push
                            // value with a minus sign on a second line.
                            var pullLoadRounded = Math.Round(pullLoad, WIND_LOAD_DIGITS);

                            if (!listOfLoads.Contains(pullLoadRounded))
                                listOfLoads.Add(pullLoadRounded);

                            openedDocument.CreatedElementsIds.Add(
                                CreateModelText(
                                    string.Format(" {0} kN/m²\n-{1} kN/m²", Math.Round(pullLoad, WIND_LOAD_DIGITS), Math.Round(pushLoad, WIND_LOAD_DIGITS)),
                                    famFac, sketchPlane, famDoc)
                                );

                            // The colour index is the load's place among the distinct loads,
                            // capped: the 3rd new load gives "LOAD_03", the 15th still "LOAD_11",
                            // and a repeated load its first colour.
                            var loadNumber = Math.Min(MAX_LOAD_COLOURS, listOfLoads.IndexOf(pullLoadRounded) + 1);

                            famMaterial = Solveria.Common.Utils.FindElementIdByName<Material>(famDoc, string.Format("LOAD_{0:00}", loadNumber));

                        }

                        // The closed loops from GetObjectCurves form the profile on the sketch
                        // plane. The solid is extruded by EXTRUSION and then re-centred by the
                        // offsets below.
                        Extrusion ex = famFac.NewExtrusion(
                            true,//solid
                            curveArray,
                            sketchPlane,
                            EXTRUSION
                            );

                        // position in coordination system -> first in negative axis and then in positive axis (0.8 mm in total)
                        ex.StartOffset = -EXTRUSION / 2;
                        ex.EndOffset = EXTRUSION / 2;

                        // The plate goes to the ETICS_CATEGORY subcategory of Generic Models,
                        // separate from the ETICS_CATEGORY_TAG subcategory that CreateModelText
                        // gives the text.
                        ex.Subcategory = famDoc.Settings.Categories[BuiltInCategory.OST_GenericModel].SubCategories[ETICS_CATEGORY];
                        
                        openedDocument.CreatedElementsIds.Add(ex.Id);

                        // A missing material throws here, before Commit. The transaction is
                        // therefore rolled back when disposed, and the catch block drops the
                        // family document.
                        if (famMaterial != null)
                            ex.get_Parameter(BuiltInParameter.MATERIAL_ID_PARAM).Set(famMaterial);
                        else
                            throw new Exception("Material not found");

                        t.Commit();
                    }

                    var parentDoc = baseHandler.App.ActiveUIDocument.Document;
                    // LoadFamily brings the family document's current content into the project as
                    // a family and returns it. The family document stays open for the next item.
                    var loadedFamily = famDoc.LoadFamily(parentDoc);
                    using (var t = new Transaction(parentDoc))
                    {
                        t.Start("Place family instance");

                        // Each item gets its own family, named from the template's file name with
                        // .rft replaced by an underscore and a new guid. For example,
                        // ...\BT_LOAD.rft becomes BT_LOAD_<guid>, so repeated loads from one
                        // template never clash by name.
                        string name = family.Replace(RFT_EXT, "_" + Guid.NewGuid().ToString());
                        name = name.Substring(name.LastIndexOf('\\') + 1);
                        loadedFamily.Name = name;

                        // Only the first type of the loaded family is placed. If the family has no
                        // type, nothing is placed and ret stays empty.
                        ElementId symId = loadedFamily.GetFamilySymbolIds().FirstOrDefault();

                        if (symId != null && symId != ElementId.InvalidElementId)
                        {
                            var fs = parentDoc.GetElement(symId) as FamilySymbol;

                            // A type has to be active before instances of it can be created.
                            if (!fs.IsActive)
                                fs.Activate();

                            fs.Name = name;

                            // The vertical axis through the position makes RotateAngle a turn in
                            // plan. This is the turn the normal was pre-compensated for above.
                            FamilyInstanceCreationData data = new FamilyInstanceCreationData(
                                info.Placement.Position.ToInternalXYZ(),
                                fs,
                                StructuralType.NonStructural)
                            {
                                Axis =
                                    Autodesk.Revit.DB.Line.CreateBound(
                                        info.Placement.Position.ToInternalXYZ(),
                                        info.Placement.Position.ToInternalXYZ() + new XYZ(0, 0, 1)),
                                RotateAngle = info.Placement.Angle
                            };

                            var dataArray = new List<FamilyInstanceCreationData>();
                            dataArray.Add(data);

                            var instanceIds = parentDoc.Create.NewFamilyInstances2(dataArray);

                            var familyInstance = parentDoc.GetElement(instanceIds.First()) as FamilyInstance;

                            // HOST_AREA_COMPUTED and the type's area parameter are both in Revit's
                            // internal square feet, so the value is copied unconverted. A zero
                            // area, or a template without the parameter, leaves the parameter
                            // unset.
                            double area = familyInstance.get_Parameter(BuiltInParameter.HOST_AREA_COMPUTED).AsDouble();
                            if (area > 0)
                            {
                                var areaParam = familyInstance.Symbol.LookupParameter(GetAreaParamName(lang));
                                if (areaParam != null)
                                    areaParam.Set(area);
                            }

                            ret = familyInstance.Id.ToString();
                        }
                        t.Commit();
                    }
                }
                catch (Exception e)
                {
                    // A rolled-back transaction leaves the cached family document out of step with
                    // its list of created ids, so the next item with this template opens it anew.
                    OpenedDocument failedDocument;
                    if (workingFamilies.TryGetValue(family, out failedDocument))
                    {
                        failedDocument.Document.Close(false);
                        workingFamilies.Remove(family);
                    }
                    MessageBox.Show(e.Message);
                }
                // Progress is updated after a failure too, and shows BatchCounter before this
                // item's increment.
                progress.SetValue(baseHandler.BatchCounter, details.GetBatchCount());
            }

            baseHandler.BatchCounter++;

            // Family documents are only working copies and close unsaved. The families already
            // loaded into the project stay.
            if (details.IsLastInBatch())
            {
                foreach (var doc in workingFamilies.Values)
                {
                    doc.Document.Close(false);
                }
                workingFamilies.Clear();
                progress.Close();
            }

            return ret;
        }

        /// <summary>
        /// Takes the first row of aVector's 2D array as X, Y, Z. Without that parameter the normal
        /// is +Z.
        /// </summary>
        private XYZ GetNormal(TObjectParameters parameters)
        {
            var param = parameters.GetParameter("aVector");
            if (param == null)
            { return new XYZ(0, 0, 1); }
            else
            {
                return new XYZ(param.Real2DArray[0, 0], param.Real2DArray[0, 1], param.Real2DArray[0, 2]);
            }
        }

        /// <summary>
        /// The item's stLang wins, otherwise the add-in's language is used. Codes other than cs, de
        /// and es fall through to the English texts and names below, and for anchors to the English
        /// template file.
        /// </summary>
        private string GetLang(TObjectParameters parameters)
        {
            var param = parameters.GetParameter("stLang");
            if (param == null)
            {
                return RevitAddon.Instance.Lang;
            }
            return param.StringValue;
        }


        /// <summary>
        /// Places centred text at the sketch plane's origin with a depth of 2 × EXTRUSION (1.6 mm).
        /// The id is returned so the text can be deleted before the next item.
        /// </summary>
        private ElementId CreateModelText(string text, FamilyItemFactory factory, SketchPlane sketchPlane, Document familyDoc)
        {
            ModelText mt = factory.NewModelText(text, null, sketchPlane, new XYZ(0, 0, 0), HorizontalAlign.Center, 2 * EXTRUSION);
            mt.Subcategory = familyDoc.Settings.Categories[BuiltInCategory.OST_GenericModel].SubCategories[ETICS_CATEGORY_TAG];
            return mt.Id;
        }

        /// <summary>
        /// Reads polygonsarray rows as (polygon index, x, y, z). Consecutive rows with the same
        /// index form one loop. A change of index closes the current loop with an edge back to its
        /// first point, and a row with index 0 ends the data. For example, rows 1:A, 1:B, 1:C, 2:D,
        /// 2:E, 2:F, 0 give loops A-B-C-A and D-E-F-D. An index that comes back after another one
        /// starts a new loop.
        /// </summary>
        private CurveArrArray GetObjectCurves(TObjectParameters parameters)
        {
            var param = parameters.GetParameter("polygonsarray");
            if (param == null)
            { return null; }
            else
            {
                var firstPoint = new Point3D();
                var lastPoint = new Point3D();
                var lastPolygonIdx = -1;
                var ret = new CurveArrArray();
                CurveArray cur = null;
                for(var i = 0; i < param.Real2DArray.GetLength(0); i++)
                {
                    var polygonIdx = (int) param.Real2DArray[i, 0];
                    if (polygonIdx == 0)
                        break;
                    var point = new Point3D(param.Real2DArray[i, 1], param.Real2DArray[i, 2], param.Real2DArray[i, 3]);
                    if (lastPolygonIdx != polygonIdx)
                    {
                        if (cur != null)
                        {
                            // close polygon
                            cur.Append(Autodesk.Revit.DB.Line.CreateBound(lastPoint.ToInternalXYZ(), firstPoint.ToInternalXYZ()));
                            ret.Append(cur);
                        }
                        firstPoint = point;
                        lastPolygonIdx = polygonIdx;
                        cur = null;
                        
                    }
                    // A loop's first point only starts a new CurveArray; every later point adds an
                    // edge from the previous point.
                    if (cur != null)
                    {
                        cur.Append(Autodesk.Revit.DB.Line.CreateBound(lastPoint.ToInternalXYZ(), point.ToInternalXYZ()));
                    }
                    else
                    {
                        cur = new CurveArray();
                    }
                    lastPoint = point;
                }
                // close polygon
                var c = Autodesk.Revit.DB.Line.CreateBound(lastPoint.ToInternalXYZ(), firstPoint.ToInternalXYZ());
                cur.Append(c);
                ret.Append(cur);
                return ret;
            }
        }

        /// <summary>
        /// Only the ETICS_anchor document is handled. Items with stAnchor use the anchor template
        /// for their language, others the wind-load template, matching the branch SetObjectInfo
        /// takes on the same test.
        /// </summary>
        private string GetFamilyPath(string objectDocument, TObjectParameters parameters, string lang)
        {
            if (objectDocument == "ETICS_anchor")
            {
                var stAnchor = parameters.GetParameter("stAnchor");

                if (stAnchor == null)
                {
                    return GetWindloadTemplateFamily();
                }
                return GetAnchorTemplateFamily(lang);
            }

            throw new NotSupportedException("Document: " + objectDocument + " is not supported");
        }

        /// <summary>
        /// Looks for BT_ETICS_&lt;lang&gt;.rft in the resources folder for the current version and
        /// falls back to BT_ETICS_en.rft. If neither exists it throws FileNotFoundException with
        /// the English path. Folder and version are joined with no separator, so
        /// AssemblyResourcesDir has to end with one.
        /// </summary>
        protected static string GetAnchorTemplateFamily(string lang)
        {
            var path = string.Format("{0}{1}\\BT_ETICS_{2}.rft",
                    Common.Settings.AssemblyResourcesDir,
                    Common.Settings.Version,
                    lang);

            if (!File.Exists(path))
                path = string.Format("{0}{1}\\BT_ETICS_en.rft",
                    Common.Settings.AssemblyResourcesDir,
                    Common.Settings.Version);

            if (!File.Exists(path))
                throw new FileNotFoundException(path);

            return path;
        }

        /// <summary>
        /// There is one wind-load template for all languages, and a missing file throws
        /// FileNotFoundException.
        /// </summary>
        protected static string GetWindloadTemplateFamily()
        {
            var path = string.Format("{0}{1}\\BT_LOAD.rft",
                    Common.Settings.AssemblyResourcesDir,
                    Common.Settings.Version);

            if (!File.Exists(path))
                throw new FileNotFoundException(path);

            return path;
        }
        
        /// <summary>
        /// Format string for the anchor label: {0} is the anchor count per m² and {1} the anchor
        /// name on a second line.
        /// </summary>
        protected string GetAnchorText(string lang)
        {

            // in different language anchor text differ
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
        /// This name is looked up on the placed type; a type without a parameter of that name gets
        /// no area.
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
        /// This name and the one from GetAnchorParamName must match the parameter names in the
        /// template of the same language, since FamilyManager finds them by name.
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
        /// The answer is the same for every element type.
        /// </summary>
        public TElementOperation GetFeatures(TElementType aType)
        {
            return TElementOperation.Place;
        }
    }
}
