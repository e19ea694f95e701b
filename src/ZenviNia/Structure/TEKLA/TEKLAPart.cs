/*
 * Turns a structural part into a part of a Tekla Structures model and reads such parts back.
 * GenerateOptions gathers, once for each pass, the beams and control objects already in the model.
 * CreateModelPart builds the part through the subclass's CreatePart, sets the class from the
 * colour, stores the material with Modify and caches the result in mPartR. Reading back fills the
 * name, section, material, class and model GUID, while getBooleans and getBolts convert cuts and
 * bolt groups from millimetres to model metres. processBrep and processBasics apply the same cuts,
 * bolts and welds to Rhino solids and IFC elements.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

using TSM = Tekla.Structures.Model;
using TSG = Tekla.Structures.Geometry3d;

namespace ZenviNia.Structure.TEKLA
{
    /// <summary>
    /// A part of the detailing model: its section, material and axis in model metres, and the
    /// cuts, bolts and welds that belong to it. A part is created in the Tekla model once and
    /// kept in mPartR.
    /// </summary>
    public class TEKLAPart : StructObj
    {
        public enum CastUnitTypeEnum
        {
            PRECAST,
            CAST_IN_PLACE
        }

        /// <summary>
        /// What a generation pass works with: the Tekla model, the objects already in it (found by
        /// the ids this program gave them), the name mapping and the length tolerance in metres.
        /// </summary>
        public class GenerateOptions
        {
            internal TSM.Model model;
            internal ControlObjects controlObjects = new ControlObjects();
            internal ExistingData existingData = new ExistingData();
            internal Dictionary<string, string> mMapping = null;
            internal double modelTolerance;
            internal TEKLAPhase Phase = null;

            /// <summary>
            /// With readExisting false the lookup tables stay empty, so nothing already in the
            /// model is found again.
            /// </summary>
            public GenerateOptions(TSM.Model model, bool readExisting, double tolerance)
            {
                this.model = model;
                modelTolerance = tolerance;
                if (!readExisting)
                    return;
                TSM.ModelObjectEnumerator beams = model.GetModelObjectSelector().GetAllObjectsWithType(TSM.ModelObject.ModelObjectEnum.BEAM);
                while (beams.MoveNext())
                {
                    TSM.Beam beam = beams.Current as TSM.Beam;
                    string xguid = "";
                    // Only beams carrying a non-empty XGUID are indexed; when two share one, the
                    // last one enumerated wins.
                    if (beam != null && beam.GetUserProperty("XGUID", ref xguid) && !string.IsNullOrEmpty(xguid))
                        existingData.Beams[xguid] = beam;
                }
                collect(TSM.ModelObject.ModelObjectEnum.CONTROL_POINT, controlObjects.Points);
                collect(TSM.ModelObject.ModelObjectEnum.CONTROL_CIRCLE, controlObjects.Circles);
                collect(TSM.ModelObject.ModelObjectEnum.CONTROL_LINE, controlObjects.Lines);
                collect(TSM.ModelObject.ModelObjectEnum.CONTROL_PLANE, controlObjects.Planes);
            }
            internal TSM.Model Model { get { return model; } }

            /// <summary>
            /// Objects of the given type are filed by their identifier GUID; those without an
            /// identifier or with an empty GUID are left out.
            /// </summary>
            private void collect<T>(TSM.ModelObject.ModelObjectEnum type, Dictionary<Guid, T> found) where T : TSM.ModelObject
            {
                TSM.ModelObjectEnumerator objects = model.GetModelObjectSelector().GetAllObjectsWithType(type);
                while (objects.MoveNext())
                {
                    T o = objects.Current as T;
                    if (o != null && o.Identifier != null && o.Identifier.GUID != Guid.Empty)
                        found[o.Identifier.GUID] = o;
                }
            }
        }
        // Control objects already in the model, by the uuid they were inserted with.
        internal class ControlObjects
        {
            internal Dictionary<Guid, TSM.ControlPoint> Points = new Dictionary<Guid, TSM.ControlPoint>();
            internal Dictionary<Guid, TSM.ControlCircle> Circles = new Dictionary<Guid, TSM.ControlCircle>();
            internal Dictionary<Guid, TSM.ControlLine> Lines = new Dictionary<Guid, TSM.ControlLine>();
            internal Dictionary<Guid, TSM.ControlPlane> Planes = new Dictionary<Guid, TSM.ControlPlane>();
        }
        // Beams already in the model, by their XGUID user property.
        internal class ExistingData
        {
            internal Dictionary<string, TSM.Beam> Beams = new Dictionary<string, TSM.Beam>();
        }

        // Tekla classes 1 to 7 and the colours they show in.
        private static readonly Color[] sClassColours = { Color.Gray, Color.Red, Color.Lime, Color.Blue, Color.Cyan, Color.Yellow, Color.Magenta };

        internal List<TEKLAWeld> mWelds = new List<TEKLAWeld>();
        internal string mSectionName = "";
        internal string mMaterialName = "";
        internal string mClass = "";
        internal string mMaterialLink = "";
        internal int mSectionID = 0;
        internal Ifc.IfcCardinalPointReference mReferenceLine = Ifc.IfcCardinalPointReference.MID;
        internal Vector3d mOrientation = Vector3d.Unset;
        internal Curve mAxisCurve = null;
        internal Vector3d[] mAxisOffset = null;
        /// <summary>
        /// Set once CreateModelPart succeeds, and returned on every later call.
        /// </summary>
        internal TSM.Part mPartR = null;
        // Model metres to Tekla millimetres.
        internal Transform mXformToValues = Transform.Scale(Point3d.Origin, 1000);
        internal Guid mGuidModel = Guid.Empty;
        internal Ifc.IfcElement mElement1D = null;
        internal TEKLAPart mParent = null;
        internal Ifc.IfcProduct mIfcProduct = null;
        internal List<Plane> mCutPlanes = new List<Plane>();
        internal List<TEKLAPart> mCutParts = new List<TEKLAPart>();
        internal List<TEKLABoltGroup> mBoltGroups = new List<TEKLABoltGroup>();

        /// <summary>
        /// Aliases onto the base class's name and structureModel.
        /// </summary>
        internal string mName { get { return name; } set { name = value; } }
        internal string shapeName { get { return mSectionName; } set { mSectionName = value; } }
        internal string material { get { return mMaterialName; } set { mMaterialName = value; } }
        internal StructureModel mModel { get { return structureModel; } set { structureModel = value; } }
        internal Ifc.IfcCardinalPointReference mCardinalPoint { get { return mReferenceLine; } }

        public TEKLAPart() : base()
        {
        }
        public TEKLAPart(int id) : base(id)
        {
        }
        internal TEKLAPart(IStructObj p) : base(p)
        {
        }
        /// <summary>
        /// The axis curve and offsets are duplicated, while cut planes, cutting parts and bolt
        /// groups go into new lists that share the same items. Welds, mPartR and the IFC links are
        /// not copied, so the copy makes its own model part.
        /// </summary>
        internal TEKLAPart(TEKLAPart p) : base(p)
        {
            mSectionName = p.mSectionName;
            mMaterialName = p.mMaterialName;
            mClass = p.mClass;
            mMaterialLink = p.mMaterialLink;
            mSectionID = p.mSectionID;
            mReferenceLine = p.mReferenceLine;
            mOrientation = p.mOrientation;
            mAxisCurve = p.mAxisCurve == null ? null : p.mAxisCurve.DuplicateCurve();
            mAxisOffset = p.mAxisOffset == null ? null : (Vector3d[])p.mAxisOffset.Clone();
            mXformToValues = p.mXformToValues;
            mGuidModel = p.mGuidModel;
            mParent = p.mParent;
            mModel = p.mModel;
            mCutPlanes.AddRange(p.mCutPlanes);
            mCutParts.AddRange(p.mCutParts);
            mBoltGroups.AddRange(p.mBoltGroups);
        }
        // Names and ids of a part read from the model; the model GUID is the XGUID user property
        // this program wrote, else the part's own identifier.
        internal TEKLAPart(TSM.Part part, TSM.Model model) : base()
        {
            mName = part.Name;
            mSectionName = part.Profile.ProfileString;
            mMaterialName = part.Material.MaterialString;
            mClass = part.Class;
            string xguid = "";
            Guid guid;
            // The XGUID is used only when it parses as a GUID; otherwise the part's identifier
            // GUID is used.
            if (part.GetUserProperty("XGUID", ref xguid) && Guid.TryParse(xguid, out guid))
                mGuidModel = guid;
            else if (part.Identifier != null)
                mGuidModel = part.Identifier.GUID;
            // At this point uuid always equals the model GUID.
            uuid = mGuidModel;
        }
        /// <summary>
        /// ps must not be null; a null list leaves the matching list of this part empty.
        /// </summary>
        protected TEKLAPart(Guid guid, string name, Props.StructPropSec ps, List<Plane> cutPlanes, List<TEKLAPart> cutParts, List<TEKLABoltGroup> boltGroups) : base()
        {
            uuid = mGuidModel = guid;
            this.name = name ?? "";
            mSectionName = ps.mName;
            mMaterialName = ps.mMaterialName;
            mClass = ps.mClass;
            mMaterialLink = ps.mMaterialLink;
            mSectionID = ps.mGuid;
            mReferenceLine = ps.mReferenceLine;
            if (cutPlanes != null)
                mCutPlanes.AddRange(cutPlanes);
            if (cutParts != null)
                mCutParts.AddRange(cutParts);
            if (boltGroups != null)
                mBoltGroups.AddRange(boltGroups);
        }

        // The model part of this part, made on first use; welds and connections attach to it.
        internal TSM.Part GetModelPart(GenerateOptions options)
        {
            return CreateModelPart(options);
        }
        internal virtual TSM.Part CreatePart(GenerateOptions options)
        {
            // A part without its own CreatePart reports itself and yields no model part, which
            // CreateModelPart counts as filtered.
            ggBasic.printMessage(GetKeyword() + " has no model part: " + mName);
            return null;
        }
        internal virtual TSM.Part CreateModelPart(GenerateOptions options)
        {
            if (mPartR != null)
                return mPartR;
            // A failed creation is not cached, so each later call tries again and counts another
            // filtered component.
            TSM.Part part = CreatePart(options);
            if (part == null)
            {
                StructureModel.sCountFilteredComponents++;
                return null;
            }
            // The colour is applied before setMaterial because setMaterial ends with Modify, which
            // stores everything set on the part so far.
            setColour(part, options);
            setMaterial(part, options);
            mPartR = part;
            StructureModel.sCountModelEntities++;
            return part;
        }
        protected virtual string GetKeyword()
        {
            return "myPart";
        }

        protected void setPartAttributes(TSM.Part part)
        {
            part.Name = mName;
            part.Profile.ProfileString = mSectionName;
            part.Material.MaterialString = mMaterialName;
            // With no class set, the part keeps the class it already has; setColour may still
            // overwrite it.
            if (!string.IsNullOrEmpty(mClass))
                part.Class = mClass;
        }
        protected void setUserProperties(TSM.Part part, GenerateOptions options)
        {
            // The model GUID is used first, then uuid; this XGUID is what GenerateOptions reads
            // back to find the beam in a later pass.
            Guid guid = mGuidModel != Guid.Empty ? mGuidModel : uuid;
            if (guid != Guid.Empty)
                part.SetUserProperty("XGUID", guid.ToString());
        }
        protected void setPhase(TSM.Part part, GenerateOptions options)
        {
            // With no phase in the options, the part's phase is left untouched; a refused phase is
            // reported, not thrown.
            if (options.Phase != null && !part.SetPhase(new TSM.Phase(options.Phase.ID)))
                ggBasic.printMessage("Unable to set phase " + options.Phase.ToString() + " of " + mName);
        }
        // A colour given to the part picks the Tekla class of the nearest class colour.
        protected void setColour(TSM.Part part, GenerateOptions options)
        {
            if (color.IsEmpty)
                return;
            // Picks the nearest colour by squared RGB distance, with ties going to the lower
            // index. Example: colour (200, 30, 30) is 4825 from Red and 24392 from Gray, so Red
            // wins at index 1 and the class becomes 2.
            int best = 0;
            double distance = double.MaxValue;
            for (int i = 0; i < sClassColours.Length; i++)
            {
                Color c = sClassColours[i];
                double d = Math.Pow(c.R - color.R, 2) + Math.Pow(c.G - color.G, 2) + Math.Pow(c.B - color.B, 2);
                if (d < distance)
                {
                    distance = d;
                    best = i;
                }
            }
            part.Class = (best + 1).ToString();
        }
        // The material goes through the name mapping; the part is stored here, so attributes set
        // before (also on an existing part) reach the model.
        protected void setMaterial(TSM.Part part, GenerateOptions options)
        {
            string mapped;
            // A material missing from the mapping, or the absence of any mapping, keeps the part's
            // own material name.
            part.Material.MaterialString = options.mMapping != null && options.mMapping.TryGetValue(mMaterialName, out mapped) ? mapped : mMaterialName;
            // A failed Modify is only reported; the part is still returned and cached by
            // CreateModelPart.
            if (!part.Modify())
                ggBasic.printMessage("Unable to store part " + mName);
        }

        internal static Ifc.IfcCardinalPointReference getReferenceLine(TSM.Position position)
        {
            // Depth picks the row (FRONT bottom, BEHIND top, anything else middle) and Plane picks
            // the column (LEFT, RIGHT, else middle), so FRONT with LEFT gives BOTLEFT.
            bool left = position.Plane == TSM.Position.PlaneEnum.LEFT, right = position.Plane == TSM.Position.PlaneEnum.RIGHT;
            if (position.Depth == TSM.Position.DepthEnum.FRONT)
                return left ? Ifc.IfcCardinalPointReference.BOTLEFT : (right ? Ifc.IfcCardinalPointReference.BOTRIGHT : Ifc.IfcCardinalPointReference.BOTMID);
            if (position.Depth == TSM.Position.DepthEnum.BEHIND)
                return left ? Ifc.IfcCardinalPointReference.TOPLEFT : (right ? Ifc.IfcCardinalPointReference.TOPRIGHT : Ifc.IfcCardinalPointReference.TOPMID);
            return left ? Ifc.IfcCardinalPointReference.MIDLEFT : (right ? Ifc.IfcCardinalPointReference.MIDRIGHT : Ifc.IfcCardinalPointReference.MID);
        }

        // Cut planes and cutting parts of a part read from the model, in model metres. They are
        // read in the global work plane, and the caller's work plane is restored afterwards.
        protected void getBooleans(TSM.Part part, StructureModel model, TSM.Model m)
        {
            // Switching to the global work plane makes the cut plane coordinates global before
            // they are read.
            TSM.TransformationPlane current = m.GetWorkPlaneHandler().GetCurrentTransformationPlane();
            m.GetWorkPlaneHandler().SetCurrentTransformationPlane(new TSM.TransformationPlane());
            TSM.ModelObjectEnumerator booleans = part.GetBooleans();
            while (booleans.MoveNext())
            {
                TSM.CutPlane cut = booleans.Current as TSM.CutPlane;
                if (cut != null)
                {
                    TSM.Plane p = cut.Plane;
                    // Only the origin is scaled from millimetres to metres; the axis directions
                    // are kept as they are.
                    mCutPlanes.Add(new Plane(new Point3d(p.Origin.X, p.Origin.Y, p.Origin.Z) * 0.001, new Vector3d(p.AxisX.X, p.AxisX.Y, p.AxisX.Z), new Vector3d(p.AxisY.X, p.AxisY.Y, p.AxisY.Z)));
                    continue;
                }
                TSM.BooleanPart bp = booleans.Current as TSM.BooleanPart;
                // Only boolean parts whose operative part is a beam become cutting parts; other
                // boolean objects are ignored.
                TSM.Beam operative = bp == null ? null : bp.OperativePart as TSM.Beam;
                if (operative != null)
                    mCutParts.Add(new TEKLABeam(operative, model, m));
            }
            m.GetWorkPlaneHandler().SetCurrentTransformationPlane(current);
        }
        // Bolt groups of a part read from the model; positions come in the current work plane in
        // millimetres and mmToModel takes them to model metres.
        protected void getBolts(TSM.Part part, StructureModel model, TSM.Model m, Transform mmToModel)
        {
            TSM.ModelObjectEnumerator bolts = part.GetBolts();
            while (bolts.MoveNext())
            {
                TSM.BoltGroup bg = bolts.Current as TSM.BoltGroup;
                // Groups that fail to load with Select, or that have no positions, are skipped.
                if (bg == null || !bg.Select())
                    continue;
                List<Point3d> pts = new List<Point3d>();
                foreach (TSG.Point p in bg.BoltPositions)
                {
                    Point3d q = new Point3d(p.X, p.Y, p.Z);
                    q.Transform(mmToModel);
                    pts.Add(q);
                }
                if (pts.Count == 0)
                    continue;
                Plane pl;
                // When the fit does not succeed, the part's orientation plane moved to the first
                // bolt is used, which needs mAxisCurve.
                if (Plane.FitPlaneToPoints(pts, out pl) != PlaneFitResult.Success)
                {
                    Plane op = OrientationPlane();
                    pl = new Plane(pts[0], op.XAxis, op.YAxis);
                }
                // Each bolt is kept as its X and Y in that plane, and its distance from the plane
                // is dropped.
                List<Point2d> offsets = pts.ConvertAll(delegate (Point3d q) { Point3d local; pl.RemapToPlaneSpace(q, out local); return new Point2d(local.X, local.Y); });
                // Bolt size and tolerance are converted from millimetres to metres.
                TEKLABoltProperties prop = new TEKLABoltProperties(bg.BoltStandard, bg.BoltSize * 0.001, bg.Tolerance * 0.001, 0, false);
                TEKLABoltActive active = new TEKLABoltActive(bg.Bolt, bg.Washer1, bg.Washer2, bg.Washer3, bg.Nut1, bg.Nut2);
                mBoltGroups.Add(new PlanarBoltGroup(pl, offsets, prop, active, new List<TEKLAPart>() { this }));
            }
        }

        internal ObjectAttributes getRhinoAttributes(string name, string material, string cls)
        {
            // Needs an active Rhino document and mModel. The layer comes from the model's draw
            // attributes, and the object colour is used only when a colour is set.
            ObjectAttributes att = RhinoDoc.ActiveDoc.CreateDefaultAttributes();
            att.Name = name;
            att.LayerIndex = mModel.mDrawModel.LayerIndex;
            if (!color.IsEmpty)
            {
                att.ColorSource = ObjectColorSource.ColorFromObject;
                att.ObjectColor = color;
            }
            att.SetUserString("Material", material);
            att.SetUserString("Class", cls);
            return att;
        }
        // Origin at the axis start, X along the axis, Z the section's up direction (mOrientation,
        // else global Z, or global X for a vertical axis).
        internal Plane OrientationPlane()
        {
            // Z points along the part of up that is perpendicular to the axis, because the Y axis
            // is up × x. Example: an axis along global X with no orientation gives Y along global
            // Y and Z along global Z.
            Vector3d x = mAxisCurve.TangentAtStart;
            Vector3d up = mOrientation;
            // An unset, zero or axis-parallel orientation falls back to global Z, or to global X
            // for an axis along Z.
            if (!up.IsValid || up.IsZero || up.IsParallelTo(x) != 0)
                up = x.IsParallelTo(Vector3d.ZAxis) == 0 ? Vector3d.ZAxis : Vector3d.XAxis;
            return new Plane(mAxisCurve.PointAtStart, x, Vector3d.CrossProduct(up, x));
        }
        internal bool hasBooleans()
        {
            return mCutPlanes.Count > 0 || mCutParts.Count > 0;
        }
        // The part's cut planes trim the solid (capped again when cap is set) and its cutting parts
        // are taken away from it; a cut that fails leaves the solid as it was.
        internal Brep processBrep(Brep brep, double tolerance, bool cap)
        {
            Brep result = brep;
            foreach (Plane p in mCutPlanes)
            {
                // A trim that returns nothing leaves the solid unchanged; several pieces are
                // merged into one Brep.
                Brep[] pieces = result.Trim(p, tolerance);
                if (pieces == null || pieces.Length == 0)
                    continue;
                result = pieces.Length == 1 ? pieces[0] : Brep.MergeBreps(pieces, tolerance);
                // When capping fails, the uncapped result is kept.
                Brep capped = cap ? result.CapPlanarHoles(tolerance) : null;
                if (capped != null)
                    result = capped;
            }
            foreach (TEKLAPart cut in mCutParts)
            {
                // The cutting solid is swept along the cutting part's axis from the section its
                // own model finds by mSectionID; without an axis or a section, that cut is
                // skipped.
                Props.StructPropSec ps = cut.mAxisCurve == null ? null : cut.mModel.mStructProps[cut.mSectionID];
                Brep tool = ps == null ? null : ps.getSweep(cut.mAxisCurve, cut.mAxisCurve.PointAtStart + cut.OrientationPlane().ZAxis, 0, tolerance, cut.mCardinalPoint, true);
                Brep[] rest = tool == null ? null : Brep.CreateBooleanDifference(result, tool, tolerance);
                if (rest != null && rest.Length > 0)
                    result = rest.Length == 1 ? rest[0] : Brep.MergeBreps(rest, tolerance);
            }
            return result;
        }
        // Name and id of the IFC element made for this part, and its bolts and welds as fasteners;
        // done once for each element.
        internal void processBasics(Ifc.IfcProduct building, Ifc.IfcElement element, Dictionary<string, Ifc.IfcMaterial> materials)
        {
            // Repeating the call for the same element does nothing; a different element is renamed
            // and gets the bolts and welds again.
            if (element == null || mIfcProduct == element)
                return;
            mIfcProduct = element;
            element.Name = mName;
            // Without a model GUID the element keeps its own GUID.
            if (mGuidModel != Guid.Empty)
                element.Guid = mGuidModel;
            foreach (TEKLABoltGroup bg in mBoltGroups)
                bg.ExportFastenerToIfc(building, element);
            foreach (TEKLAWeld weld in mWelds)
                weld.AddIfcClassification(building, element);
        }
    }
}
