/*
 * Defines the solid, surface, set and mapping items of the geometry model, each holding links to
 * other entities in the same database. Every class follows one pattern: a copy constructor
 * duplicates linked entities into the target database through db.Factory, BuildStringSTEP writes
 * the attributes as a comma-separated list, and ReadStepAttributes reads them back in exactly that
 * order after the base call. Public constructors take the database from a linked entity and, when
 * given a genData list, append the step ids of the entities they create. Rhino geometry is
 * converted in both directions: meshes and planar surfaces become IFC items, while operators and
 * swept solids yield Rhino transforms and curves.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Newtonsoft.Json.Linq;
using Rhino.Geometry;
using ZenviNia.STEP;

namespace ZenviNia.Ifc
{
    /// <summary>
    /// Base of the solids; it adds no attributes of its own, and it can serve as an operand of a
    /// boolean clipping result.
    /// </summary>
    [Serializable]
    public abstract class IfcSolidModel : IfcGeometricRepresentationItem, IfcBooleanOperand
    {
        protected IfcSolidModel() : base() { }
        protected IfcSolidModel(DatabaseIfc db, IfcSolidModel s, DuplicateOptions options) : base(db, s, options) { }
        protected IfcSolidModel(DatabaseIfc db) : base(db) { }
        // A closed mesh becomes a faceted brep of its merged planar faces; an open one gives none.
        internal static IEnumerable<IfcGeometricRepresentationItem> FromMesh(DatabaseIfc db, Mesh mesh, GeometryToIfcOptions options, List<int> genData)
        {
            // Null, not an empty list, signals that nothing was made, so callers must test for
            // null. When genData is not null, it is passed to the faceted brep constructor.
            if (mesh == null || !mesh.IsClosed)
                return null;
            return new List<IfcGeometricRepresentationItem>() { new IfcFacetedBrep(db, mesh, options, genData) };
        }
    }
    /// <summary>
    /// A solid bounded by one closed shell; the shell is the only attribute this class writes to
    /// STEP, JSON and XML.
    /// </summary>
    [Serializable]
    public abstract class IfcManifoldSolidBrep : IfcSolidModel
    {
        /// <summary>
        /// Can be null after construction or parsing, so every member below checks it first; a brep
        /// without a shell generates no Brep.
        /// </summary>
        internal IfcClosedShell mOuter;
        public IfcClosedShell Outer { get { return mOuter; } set { mOuter = value; } }
        protected IfcManifoldSolidBrep() : base() { }
        /// <summary>
        /// The shell is duplicated through the factory of the target database, so the copy links to
        /// an entity of db rather than of the source.
        /// </summary>
        protected IfcManifoldSolidBrep(DatabaseIfc db, IfcManifoldSolidBrep b, DuplicateOptions options) : base(db, b, options) { mOuter = db.Factory.Duplicate(b.mOuter); }
        protected IfcManifoldSolidBrep(IfcClosedShell outer) : base(outer.Database) { mOuter = outer; }
        internal override Brep GenerateBrep(GeometryGenerateOptions options) { return mOuter == null ? null : mOuter.GetBrepWithOptions(options, true); }
        /// <summary>
        /// Adds the shell's extracted items to those the base collected; a missing shell
        /// contributes nothing.
        /// </summary>
        protected override List<T> Extract<T>(Type type)
        {
            List<T> result = base.Extract<T>(type);
            if (mOuter != null)
                result.AddRange(mOuter.Extract<T>());
            return result;
        }
        /// <summary>
        /// Disposes the shell first, and only when children is true; the base then finishes and
        /// supplies the result.
        /// </summary>
        protected override bool DisposeWorker(bool children)
        {
            if (children && mOuter != null)
                mOuter.Dispose(children);
            return base.DisposeWorker(children);
        }
        /// <summary>
        /// Equivalence needs the exact same runtime type, not just a shared base, and two non-null
        /// shells that match within tolerance. Two breps that both lack a shell count as not
        /// equivalent. Only after that are the base attributes compared.
        /// </summary>
        internal override bool IsEquivalentTo(BaseClassIfc item, double tolerance)
        {
            IfcManifoldSolidBrep b = item as IfcManifoldSolidBrep;
            if (b == null || b.GetType() != GetType() || mOuter == null || b.mOuter == null || !mOuter.IsEquivalentTo(b.mOuter, tolerance))
                return false;
            return base.IsEquivalentTo(item, tolerance);
        }
        /// <summary>
        /// The shell link is the only field, which is what ReadStepAttributes expects after the
        /// base fields.
        /// </summary>
        protected override string BuildStringSTEP(ReleaseVersion release) { return ParserSTEP.LinkToString(mOuter); }
        internal override void ReadStepAttributes(string str, ref int pos, ReleaseVersion release, int len, ConcurrentDictionary<int, BaseClassIfc> dictionary)
        {
            // The base call must run first so that pos points at this entity's own field.
            base.ReadStepAttributes(str, ref pos, release, len, dictionary);
            mOuter = Lookup<IfcClosedShell>(dictionary, ParserSTEP.StripLink(str, ref pos, len));
        }
        internal override void ParseJSON(JObject obj)
        {
            base.ParseJSON(obj);
            // The key is matched ignoring case and must hold a nested object; any other value, or
            // a missing key, leaves the current shell unchanged.
            JObject outer = obj.GetValue("Outer", StringComparison.InvariantCultureIgnoreCase) as JObject;
            if (outer != null)
                mOuter = Database.ParseJObject<IfcClosedShell>(outer);
        }
        protected override void setJSON(JObject obj, BaseClassIfc host, SetJsonOptions options)
        {
            base.setJSON(obj, host, options);
            // The Outer key is written only when a shell exists, so ParseJSON keeps its shell when
            // reading such output.
            if (mOuter != null)
                obj["Outer"] = mOuter.getJson(this, options);
        }
        internal override void ParseXml(XmlElement xml)
        {
            base.ParseXml(xml);
            // Only a child named exactly Outer, compared case-sensitively, whose first child is an
            // element is read; if several match, the last one wins.
            foreach (XmlNode child in xml.ChildNodes)
            {
                if (string.Compare(child.Name, "Outer") == 0 && child.FirstChild is XmlElement shell)
                    mOuter = Database.ParseXml<IfcClosedShell>(shell);
            }
        }
        internal override void WriteXml(XmlElement xml, BaseClassIfc host, Dictionary<string, XmlElement> processed)
        {
            base.WriteXml(xml, host, processed);
            if (mOuter != null)
            {
                // The shell is nested inside an Outer wrapper element in the database namespace,
                // which is the shape ParseXml looks for; processed is handed on to getXML with
                // this brep as host.
                XmlElement element = xml.OwnerDocument.CreateElement("Outer", Database.mXmlNamespace);
                xml.AppendChild(element);
                element.AppendChild(mOuter.getXML(xml.OwnerDocument, "", this, processed));
            }
        }
    }
    /// <summary>
    /// A solid made by sweeping a profile. The profile and an optional placement are written as the
    /// first two STEP fields, and subclasses append their own fields after them.
    /// </summary>
    [Serializable]
    public abstract class IfcSweptAreaSolid : IfcSolidModel
    {
        internal IfcProfileDef mSweptArea;
        /// <summary>
        /// Null means no placement; the extrusion's SweepAxis then falls back to the world XY
        /// plane.
        /// </summary>
        internal IfcAxis2Placement3D mPosition;
        public IfcProfileDef SweptArea { get { return mSweptArea; } set { mSweptArea = value; } }
        public IfcAxis2Placement3D Position { get { return mPosition; } set { mPosition = value; } }
        protected IfcSweptAreaSolid() : base() { }
        protected IfcSweptAreaSolid(DatabaseIfc db, IfcSweptAreaSolid s, DuplicateOptions options) : base(db, s, options)
        {
            mSweptArea = db.Factory.Duplicate(s.mSweptArea);
            // The placement is optional, so it is duplicated only when present, while the profile
            // is always handed to the factory.
            if (s.mPosition != null)
                mPosition = db.Factory.Duplicate(s.mPosition);
        }
        protected IfcSweptAreaSolid(IfcProfileDef profile, IfcAxis2Placement3D position) : base(profile.Database) { mSweptArea = profile; mPosition = position; }
        // The sweep's axis through the profile origin, moved by t.
        internal virtual Curve SweepAxis(Transform t, double tol) { return null; }
        /// <summary>
        /// The placement link may be null and is still written, so the field count stays fixed.
        /// </summary>
        protected override string BuildStringSTEP(ReleaseVersion release) { return ParserSTEP.LinkToString(mSweptArea) + "," + ParserSTEP.LinkToString(mPosition); }
        internal override void ReadStepAttributes(string str, ref int pos, ReleaseVersion release, int len, ConcurrentDictionary<int, BaseClassIfc> dictionary)
        {
            base.ReadStepAttributes(str, ref pos, release, len, dictionary);
            mSweptArea = Lookup<IfcProfileDef>(dictionary, ParserSTEP.StripLink(str, ref pos, len));
            // Reading the profile and then the placement mirrors BuildStringSTEP; subclasses read
            // their own fields only after this call returns.
            mPosition = Lookup<IfcAxis2Placement3D>(dictionary, ParserSTEP.StripLink(str, ref pos, len));
        }
    }
    /// <summary>
    /// Extrudes the profile by Depth along a direction that is given in the placement's local axes.
    /// </summary>
    [Serializable]
    public class IfcExtrudedAreaSolid : IfcSweptAreaSolid
    {
        internal IfcDirection mExtrudedDirection;
        internal double mDepth;
        public IfcDirection ExtrudedDirection { get { return mExtrudedDirection; } set { mExtrudedDirection = value; } }
        public double Depth { get { return mDepth; } set { mDepth = value; } }
        internal IfcExtrudedAreaSolid() : base() { }
        internal IfcExtrudedAreaSolid(DatabaseIfc db, IfcExtrudedAreaSolid e, DuplicateOptions options) : base(db, e, options) { mExtrudedDirection = db.Factory.Duplicate(e.mExtrudedDirection); mDepth = e.mDepth; }
        /// <summary>
        /// Builds the placement from a Rhino plane and always extrudes along local +Z. genData is
        /// handed to the placement constructor first, then receives the direction's id and finally
        /// this solid's id.
        /// </summary>
        public IfcExtrudedAreaSolid(IfcProfileDef profile, Plane position, double depth, List<int> genData) : base(profile, new IfcAxis2Placement3D(profile.Database, position, genData))
        {
            mExtrudedDirection = new IfcDirection(profile.Database, Vector3d.ZAxis);
            genData?.Add(mExtrudedDirection.StepId);
            mDepth = depth;
            genData?.Add(StepId);
        }
        /// <summary>
        /// Computes the straight path of the extrusion in model space. It starts at the placement
        /// origin, ends Depth along the unitized direction expressed in the placement's axes, and
        /// is then moved by t.
        /// </summary>
        internal override Curve SweepAxis(Transform t, double tol)
        {
            // A missing placement means world XY and a missing direction means +Z, so a bare solid
            // still yields an axis.
            Plane plane = mPosition == null ? Plane.WorldXY : mPosition.Plane();
            Vector3d d = mExtrudedDirection == null ? Vector3d.ZAxis : mExtrudedDirection.Vector;
            // Unitizing makes the axis length equal Depth whatever the length of the stored
            // vector. Example: direction (3,0,4) becomes (0.6,0,0.8); with Depth 5 on world XY,
            // the end is (3,0,4).
            d.Unitize();
            // Each component scales the matching plane axis, which turns the local direction into
            // model coordinates.
            Point3d end = plane.Origin + plane.XAxis * (d.X * mDepth);
            end = end + plane.YAxis * (d.Y * mDepth);
            end = end + plane.ZAxis * (d.Z * mDepth);
            Curve axis = new LineCurve(plane.Origin, end);
            // t is applied last, so it acts on the axis after it has been placed.
            axis.Transform(t);
            return axis;
        }
        protected override string BuildStringSTEP(ReleaseVersion release)
        {
            // After the profile and placement links come the direction link and then the depth, in
            // the order ReadStepAttributes reads them.
            return base.BuildStringSTEP(release) + "," + ParserSTEP.LinkToString(mExtrudedDirection) + "," + ParserSTEP.DoubleToString(mDepth);
        }
        internal override void ReadStepAttributes(string str, ref int pos, ReleaseVersion release, int len, ConcurrentDictionary<int, BaseClassIfc> dictionary)
        {
            base.ReadStepAttributes(str, ref pos, release, len, dictionary);
            mExtrudedDirection = Lookup<IfcDirection>(dictionary, ParserSTEP.StripLink(str, ref pos, len));
            mDepth = ParserSTEP.StripDouble(str, ref pos, len);
        }
    }
    /// <summary>
    /// The region on one side of a base surface; AgreementFlag chooses the side and is written as a
    /// STEP boolean.
    /// </summary>
    [Serializable]
    public class IfcHalfSpaceSolid : IfcGeometricRepresentationItem, IfcBooleanOperand
    {
        internal IfcSurface mBaseSurface;
        internal bool mAgreementFlag;
        public IfcSurface BaseSurface { get { return mBaseSurface; } set { mBaseSurface = value; } }
        public bool AgreementFlag { get { return mAgreementFlag; } set { mAgreementFlag = value; } }
        internal IfcHalfSpaceSolid() : base() { }
        internal IfcHalfSpaceSolid(DatabaseIfc db, IfcHalfSpaceSolid h, DuplicateOptions options) : base(db, h, options) { mBaseSurface = db.Factory.Duplicate(h.mBaseSurface); mAgreementFlag = h.mAgreementFlag; }
        /// <summary>
        /// Wraps the Rhino plane in an IfcPlane over a new placement. genData receives the
        /// placement's entries through its constructor, then the plane's id, then this solid's id.
        /// </summary>
        public IfcHalfSpaceSolid(DatabaseIfc db, Plane plane, bool agreementFlag, List<int> genData) : base(db)
        {
            mBaseSurface = new IfcPlane(new IfcAxis2Placement3D(db, plane, genData));
            genData?.Add(mBaseSurface.StepId);
            mAgreementFlag = agreementFlag;
            genData?.Add(StepId);
        }
        protected override string BuildStringSTEP(ReleaseVersion release) { return ParserSTEP.LinkToString(mBaseSurface) + "," + ParserSTEP.BoolToString(mAgreementFlag); }
        internal override void ReadStepAttributes(string str, ref int pos, ReleaseVersion release, int len, ConcurrentDictionary<int, BaseClassIfc> dictionary)
        {
            // The base surface link is read before the flag, matching BuildStringSTEP.
            base.ReadStepAttributes(str, ref pos, release, len, dictionary);
            mBaseSurface = Lookup<IfcSurface>(dictionary, ParserSTEP.StripLink(str, ref pos, len));
            mAgreementFlag = ParserSTEP.StripBool(str, ref pos, len);
        }
    }
    // The operator of a clipping result is always DIFFERENCE.
    [Serializable]
    public class IfcBooleanClippingResult : IfcGeometricRepresentationItem, IfcBooleanOperand
    {
        /// <summary>
        /// The operands are held through the interface, so each is cast to BaseClassIfc wherever it
        /// is duplicated or written.
        /// </summary>
        internal IfcBooleanOperand mFirstOperand, mSecondOperand;
        public IfcBooleanOperand FirstOperand { get { return mFirstOperand; } set { mFirstOperand = value; } }
        public IfcBooleanOperand SecondOperand { get { return mSecondOperand; } set { mSecondOperand = value; } }
        internal IfcBooleanClippingResult() : base() { }
        internal IfcBooleanClippingResult(DatabaseIfc db, IfcBooleanClippingResult b, DuplicateOptions options) : base(db, b, options)
        {
            mFirstOperand = db.Factory.Duplicate(b.mFirstOperand as BaseClassIfc) as IfcBooleanOperand;
            mSecondOperand = db.Factory.Duplicate(b.mSecondOperand as BaseClassIfc) as IfcBooleanOperand;
        }
        /// <summary>
        /// The second operand must be a half space, and its database becomes the database of this
        /// result.
        /// </summary>
        public IfcBooleanClippingResult(IfcBooleanOperand first, IfcHalfSpaceSolid second) : base(second.Database) { mFirstOperand = first; mSecondOperand = second; }
        protected override string BuildStringSTEP(ReleaseVersion release)
        {
            // The operator is written as a fixed literal first field, ahead of the two operand
            // links.
            return ".DIFFERENCE.," + ParserSTEP.LinkToString(mFirstOperand as BaseClassIfc) + "," + ParserSTEP.LinkToString(mSecondOperand as BaseClassIfc);
        }
        internal override void ReadStepAttributes(string str, ref int pos, ReleaseVersion release, int len, ConcurrentDictionary<int, BaseClassIfc> dictionary)
        {
            base.ReadStepAttributes(str, ref pos, release, len, dictionary);
            // The stored operator field is read and discarded, which keeps pos aligned for the two
            // operand links.
            ParserSTEP.StripField(str, ref pos, len);
            mFirstOperand = Lookup<IfcBooleanOperand>(dictionary, ParserSTEP.StripLink(str, ref pos, len));
            mSecondOperand = Lookup<IfcBooleanOperand>(dictionary, ParserSTEP.StripLink(str, ref pos, len));
        }
    }
    /// <summary>
    /// A box given by one corner point and three dimensions; the dimensions have no public accessor
    /// and are set only by copying or parsing.
    /// </summary>
    [Serializable]
    public class IfcBoundingBox : IfcGeometricRepresentationItem
    {
        internal IfcCartesianPoint mCorner;
        internal double mXDim, mYDim, mZDim;
        public IfcCartesianPoint Corner { get { return mCorner; } set { mCorner = value; } }
        internal IfcBoundingBox() : base() { }
        internal IfcBoundingBox(DatabaseIfc db, IfcBoundingBox b, DuplicateOptions options) : base(db, b, options)
        {
            mCorner = db.Factory.Duplicate(b.mCorner);
            mXDim = b.mXDim;
            mYDim = b.mYDim;
            mZDim = b.mZDim;
        }
        protected override string BuildStringSTEP(ReleaseVersion release)
        {
            // Written as the corner link followed by the X, Y and Z dimensions, which is the order
            // ReadStepAttributes reads back.
            return ParserSTEP.LinkToString(mCorner) + "," + ParserSTEP.DoubleToString(mXDim) + "," + ParserSTEP.DoubleToString(mYDim) + "," + ParserSTEP.DoubleToString(mZDim);
        }
        internal override void ReadStepAttributes(string str, ref int pos, ReleaseVersion release, int len, ConcurrentDictionary<int, BaseClassIfc> dictionary)
        {
            base.ReadStepAttributes(str, ref pos, release, len, dictionary);
            mCorner = Lookup<IfcCartesianPoint>(dictionary, ParserSTEP.StripLink(str, ref pos, len));
            mXDim = ParserSTEP.StripDouble(str, ref pos, len);
            mYDim = ParserSTEP.StripDouble(str, ref pos, len);
            mZDim = ParserSTEP.StripDouble(str, ref pos, len);
        }
    }
    /// <summary>
    /// A collection of items that implement IfcGeometricSetSelect, such as surfaces.
    /// </summary>
    [Serializable]
    public class IfcGeometricSet : IfcGeometricRepresentationItem
    {
        internal List<IfcGeometricSetSelect> mElements = new List<IfcGeometricSetSelect>();
        public List<IfcGeometricSetSelect> Elements { get { return mElements; } }
        internal IfcGeometricSet() : base() { }
        internal IfcGeometricSet(DatabaseIfc db, IfcGeometricSet s, DuplicateOptions options) : base(db, s, options)
        {
            // Each element is cast to BaseClassIfc for the factory and back to the select type.
            mElements.AddRange(s.mElements.Select(x => db.Factory.Duplicate(x as BaseClassIfc) as IfcGeometricSetSelect));
        }
        /// <summary>
        /// elements must be non-empty, because First throws on an empty sequence. The first element
        /// supplies the database and must be a BaseClassIfc; otherwise the cast gives null and
        /// reading Database throws.
        /// </summary>
        public IfcGeometricSet(IEnumerable<IfcGeometricSetSelect> elements) : base((elements.First() as BaseClassIfc).Database) { mElements.AddRange(elements); }
        /// <summary>
        /// Gathers geometry from every element that is a representation item and skips the others;
        /// failures is a single counter shared by ref with the nested calls.
        /// </summary>
        internal override List<GeometryBase> GenerateGeometryList(GeometryGenerateOptions options, ref int failures)
        {
            List<GeometryBase> result = new List<GeometryBase>();
            foreach (IfcRepresentationItem item in mElements.OfType<IfcRepresentationItem>())
            {
                List<GeometryBase> geometry = item.GenerateGeometryList(options, ref failures);
                if (geometry != null)
                    result.AddRange(geometry);
            }
            // An empty result is returned as null, so callers test for null rather than for Count.
            return result.Count == 0 ? null : result;
        }
        protected override List<T> Extract<T>(Type type)
        {
            List<T> result = base.Extract<T>(type);
            foreach (BaseClassIfc element in mElements.OfType<BaseClassIfc>())
                result.AddRange(element.Extract<T>());
            return result;
        }
        /// <summary>
        /// Elements that are not BaseClassIfc are left out of the written list.
        /// </summary>
        protected override string BuildStringSTEP(ReleaseVersion release) { return ParserSTEP.ListLinksToString(mElements.OfType<BaseClassIfc>()); }
        internal override void ReadStepAttributes(string str, ref int pos, ReleaseVersion release, int len, ConcurrentDictionary<int, BaseClassIfc> dictionary)
        {
            base.ReadStepAttributes(str, ref pos, release, len, dictionary);
            // Parsed links are appended to whatever the list already holds.
            mElements.AddRange(Lookup<IfcGeometricSetSelect>(dictionary, ParserSTEP.StripListLink(str, ref pos, len)));
        }
    }
    /// <summary>
    /// Adds no attributes, so its STEP layout and geometry generation are those of the base set.
    /// </summary>
    [Serializable]
    public class IfcGeometricCurveSet : IfcGeometricSet
    {
        internal IfcGeometricCurveSet() : base() { }
        internal IfcGeometricCurveSet(DatabaseIfc db, IfcGeometricCurveSet s, DuplicateOptions options) : base(db, s, options) { }
        public IfcGeometricCurveSet(IEnumerable<IfcGeometricSetSelect> elements) : base(elements) { }
    }
    /// <summary>
    /// Base of the surfaces; implementing IfcGeometricSetSelect lets a surface be placed in a
    /// geometric set.
    /// </summary>
    [Serializable]
    public abstract class IfcSurface : IfcGeometricRepresentationItem, IfcGeometricSetSelect
    {
        protected IfcSurface() : base() { }
        protected IfcSurface(DatabaseIfc db, IfcSurface s, DuplicateOptions options) : base(db, s, options) { }
        protected IfcSurface(DatabaseIfc db) : base(db) { }
        // Planar surfaces become planes through the corners of their domain; this toolkit has no
        // curved surface entity, so other surfaces give null.
        public static IfcSurface Create(DatabaseIfc db, Surface surface, GeometryToIfcOptions options, List<int> genData)
        {
            // options must not be null, because its Tolerance is read for the planarity test.
            if (surface == null || !surface.IsPlanar(options.Tolerance))
                return null;
            Interval u = surface.Domain(0), v = surface.Domain(1);
            // The plane's origin is the corner at both minimum parameters, and its X axis points
            // toward the corner at maximum u. The minimum-u, maximum-v corner fixes the XY plane.
            // Example: domains u [0,4] and v [0,2] put the origin at PointAt(0,0), with X toward
            // PointAt(4,0).
            Plane plane = new Plane(surface.PointAt(u.Min, v.Min), surface.PointAt(u.Max, v.Min), surface.PointAt(u.Min, v.Max));
            // Corners that coincide or lie on one line, as on a collapsed edge, give an invalid
            // plane and therefore null.
            if (!plane.IsValid)
                return null;
            IfcPlane result = new IfcPlane(new IfcAxis2Placement3D(db, plane, genData));
            // The placement's entries come first through its constructor, then the plane's id.
            genData?.Add(result.StepId);
            return result;
        }
    }
    /// <summary>
    /// An unbounded plane fixed entirely by its placement, which is its only STEP field.
    /// </summary>
    [Serializable]
    public class IfcPlane : IfcSurface
    {
        internal IfcAxis2Placement3D mPosition;
        public IfcAxis2Placement3D Position { get { return mPosition; } set { mPosition = value; } }
        internal IfcPlane() : base() { }
        internal IfcPlane(DatabaseIfc db, IfcPlane p, DuplicateOptions options) : base(db, p, options) { mPosition = db.Factory.Duplicate(p.mPosition); }
        public IfcPlane(IfcAxis2Placement3D position) : base(position.Database) { mPosition = position; }
        protected override string BuildStringSTEP(ReleaseVersion release) { return ParserSTEP.LinkToString(mPosition); }
        internal override void ReadStepAttributes(string str, ref int pos, ReleaseVersion release, int len, ConcurrentDictionary<int, BaseClassIfc> dictionary)
        {
            base.ReadStepAttributes(str, ref pos, release, len, dictionary);
            mPosition = Lookup<IfcAxis2Placement3D>(dictionary, ParserSTEP.StripLink(str, ref pos, len));
        }
    }
    /// <summary>
    /// A surface swept by moving a profile along a direction by Depth; the field order is profile,
    /// placement, direction, depth.
    /// </summary>
    [Serializable]
    public class IfcSurfaceOfLinearExtrusion : IfcSurface
    {
        internal IfcProfileDef mSweptCurve;
        internal IfcAxis2Placement3D mPosition;
        internal IfcDirection mExtrudedDirection;
        internal double mDepth;
        public IfcProfileDef SweptCurve { get { return mSweptCurve; } set { mSweptCurve = value; } }
        public IfcAxis2Placement3D Position { get { return mPosition; } set { mPosition = value; } }
        public double Depth { get { return mDepth; } set { mDepth = value; } }
        internal IfcSurfaceOfLinearExtrusion() : base() { }
        internal IfcSurfaceOfLinearExtrusion(DatabaseIfc db, IfcSurfaceOfLinearExtrusion s, DuplicateOptions options) : base(db, s, options)
        {
            mSweptCurve = db.Factory.Duplicate(s.mSweptCurve);
            // The placement is duplicated only when present; the profile and the direction always
            // go through the factory.
            if (s.mPosition != null)
                mPosition = db.Factory.Duplicate(s.mPosition);
            mExtrudedDirection = db.Factory.Duplicate(s.mExtrudedDirection);
            mDepth = s.mDepth;
        }
        /// <summary>
        /// The direction is always local +Z.
        /// </summary>
        public IfcSurfaceOfLinearExtrusion(IfcProfileDef profile, IfcAxis2Placement3D position, double depth) : base(profile.Database)
        {
            mSweptCurve = profile;
            mPosition = position;
            mExtrudedDirection = new IfcDirection(profile.Database, Vector3d.ZAxis);
            mDepth = depth;
        }
        protected override string BuildStringSTEP(ReleaseVersion release)
        {
            return ParserSTEP.LinkToString(mSweptCurve) + "," + ParserSTEP.LinkToString(mPosition) + "," + ParserSTEP.LinkToString(mExtrudedDirection) + "," + ParserSTEP.DoubleToString(mDepth);
        }
        internal override void ReadStepAttributes(string str, ref int pos, ReleaseVersion release, int len, ConcurrentDictionary<int, BaseClassIfc> dictionary)
        {
            base.ReadStepAttributes(str, ref pos, release, len, dictionary);
            mSweptCurve = Lookup<IfcProfileDef>(dictionary, ParserSTEP.StripLink(str, ref pos, len));
            mPosition = Lookup<IfcAxis2Placement3D>(dictionary, ParserSTEP.StripLink(str, ref pos, len));
            mExtrudedDirection = Lookup<IfcDirection>(dictionary, ParserSTEP.StripLink(str, ref pos, len));
            mDepth = ParserSTEP.StripDouble(str, ref pos, len);
        }
    }
    /// <summary>
    /// A surface model whose boundary is a list of shells, held through the IfcShell interface.
    /// </summary>
    [Serializable]
    public class IfcShellBasedSurfaceModel : IfcGeometricRepresentationItem
    {
        internal List<IfcShell> mSbsmBoundary = new List<IfcShell>();
        public List<IfcShell> SbsmBoundary { get { return mSbsmBoundary; } }
        internal IfcShellBasedSurfaceModel() : base() { }
        internal IfcShellBasedSurfaceModel(DatabaseIfc db, IfcShellBasedSurfaceModel s, DuplicateOptions options) : base(db, s, options)
        {
            // Each shell is cast to BaseClassIfc for the factory and back to IfcShell.
            mSbsmBoundary.AddRange(s.mSbsmBoundary.Select(x => db.Factory.Duplicate(x as BaseClassIfc) as IfcShell));
        }
        /// <summary>
        /// The shell must be a BaseClassIfc, because it supplies the database.
        /// </summary>
        public IfcShellBasedSurfaceModel(IfcShell shell) : base((shell as BaseClassIfc).Database) { mSbsmBoundary.Add(shell); }
        protected override List<T> Extract<T>(Type type)
        {
            List<T> result = base.Extract<T>(type);
            // Shells that are not BaseClassIfc are skipped here and in BuildStringSTEP.
            foreach (BaseClassIfc shell in mSbsmBoundary.OfType<BaseClassIfc>())
                result.AddRange(shell.Extract<T>());
            return result;
        }
        protected override string BuildStringSTEP(ReleaseVersion release) { return ParserSTEP.ListLinksToString(mSbsmBoundary.OfType<BaseClassIfc>()); }
        internal override void ReadStepAttributes(string str, ref int pos, ReleaseVersion release, int len, ConcurrentDictionary<int, BaseClassIfc> dictionary)
        {
            base.ReadStepAttributes(str, ref pos, release, len, dictionary);
            // Parsed shells are appended to the current boundary list.
            mSbsmBoundary.AddRange(Lookup<IfcShell>(dictionary, ParserSTEP.StripListLink(str, ref pos, len)));
        }
    }
    /// <summary>
    /// A surface model made of connected face sets, held in a SET.
    /// </summary>
    [Serializable]
    public class IfcFaceBasedSurfaceModel : IfcGeometricRepresentationItem
    {
        internal SET<IfcConnectedFaceSet> mFbsmFaces = new SET<IfcConnectedFaceSet>();
        public SET<IfcConnectedFaceSet> FbsmFaces { get { return mFbsmFaces; } }
        internal IfcFaceBasedSurfaceModel() : base() { }
        internal IfcFaceBasedSurfaceModel(DatabaseIfc db, IfcFaceBasedSurfaceModel s, DuplicateOptions options) : base(db, s, options) { mFbsmFaces.AddRange(s.mFbsmFaces.ConvertAll(x => db.Factory.Duplicate(x))); }
        public IfcFaceBasedSurfaceModel(IfcConnectedFaceSet faces) : base(faces.Database) { mFbsmFaces.Add(faces); }
        protected override List<T> Extract<T>(Type type)
        {
            List<T> result = base.Extract<T>(type);
            // Each face set adds its own extracted items after those of the base.
            foreach (IfcConnectedFaceSet faces in mFbsmFaces)
                result.AddRange(faces.Extract<T>());
            return result;
        }
        protected override string BuildStringSTEP(ReleaseVersion release) { return ParserSTEP.ListLinksToString(mFbsmFaces); }
        internal override void ReadStepAttributes(string str, ref int pos, ReleaseVersion release, int len, ConcurrentDictionary<int, BaseClassIfc> dictionary)
        {
            base.ReadStepAttributes(str, ref pos, release, len, dictionary);
            // Each id is read from the dictionary by indexer, so an id that is not yet present
            // throws KeyNotFoundException; an entity of another type becomes null through the as
            // cast.
            mFbsmFaces.AddRange(ParserSTEP.StripListLink(str, ref pos, len).ConvertAll(x => dictionary[x] as IfcConnectedFaceSet));
        }
    }
    /// <summary>
    /// Places a shared representation map at a target through a transformation operator; the STEP
    /// fields are the source and then the target.
    /// </summary>
    [Serializable]
    public class IfcMappedItem : IfcRepresentationItem
    {
        internal IfcRepresentationMap mMappingSource;
        internal IfcCartesianTransformationOperator mMappingTarget;
        public IfcRepresentationMap MappingSource { get { return mMappingSource; } set { mMappingSource = value; } }
        public IfcCartesianTransformationOperator MappingTarget { get { return mMappingTarget; } set { mMappingTarget = value; } }
        internal IfcMappedItem() : base() { }
        internal IfcMappedItem(DatabaseIfc db, IfcMappedItem m, DuplicateOptions options) : base(db, m, options) { mMappingSource = db.Factory.Duplicate(m.mMappingSource); mMappingTarget = db.Factory.Duplicate(m.mMappingTarget); }
        public IfcMappedItem(IfcRepresentationMap source, IfcCartesianTransformationOperator target) : base(source.Database) { mMappingSource = source; mMappingTarget = target; }
        protected override string BuildStringSTEP(ReleaseVersion release) { return ParserSTEP.LinkToString(mMappingSource) + "," + ParserSTEP.LinkToString(mMappingTarget); }
        internal override void ReadStepAttributes(string str, ref int pos, ReleaseVersion release, int len, ConcurrentDictionary<int, BaseClassIfc> dictionary)
        {
            base.ReadStepAttributes(str, ref pos, release, len, dictionary);
            mMappingSource = Lookup<IfcRepresentationMap>(dictionary, ParserSTEP.StripLink(str, ref pos, len));
            mMappingTarget = Lookup<IfcCartesianTransformationOperator>(dictionary, ParserSTEP.StripLink(str, ref pos, len));
        }
    }
    /// <summary>
    /// A reusable representation paired with the origin it is defined at, and the source that
    /// mapped items link to.
    /// </summary>
    [Serializable]
    public class IfcRepresentationMap : BaseClassIfc
    {
        internal IfcAxis2Placement mMappingOrigin;
        internal IfcShapeModel mMappedRepresentation;
        public IfcAxis2Placement MappingOrigin { get { return mMappingOrigin; } set { mMappingOrigin = value; } }
        public IfcShapeModel MappedRepresentation { get { return mMappedRepresentation; } set { mMappedRepresentation = value; } }
        internal IfcRepresentationMap() : base() { }
        internal IfcRepresentationMap(DatabaseIfc db, IfcRepresentationMap m, DuplicateOptions options) : base(db, m)
        {
            // The origin is held through the placement interface, so it passes through
            // BaseClassIfc for the factory.
            mMappingOrigin = db.Factory.Duplicate(m.mMappingOrigin as BaseClassIfc) as IfcAxis2Placement;
            mMappedRepresentation = db.Factory.Duplicate(m.mMappedRepresentation);
        }
        /// <summary>
        /// The database is taken from the representation, not from the origin.
        /// </summary>
        public IfcRepresentationMap(IfcAxis2Placement origin, IfcShapeModel representation) : base(representation.Database) { mMappingOrigin = origin; mMappedRepresentation = representation; }
        protected override string BuildStringSTEP(ReleaseVersion release) { return ParserSTEP.LinkToString(mMappingOrigin as BaseClassIfc) + "," + ParserSTEP.LinkToString(mMappedRepresentation); }
        internal override void ReadStepAttributes(string str, ref int pos, ReleaseVersion release, int len, ConcurrentDictionary<int, BaseClassIfc> dictionary)
        {
            base.ReadStepAttributes(str, ref pos, release, len, dictionary);
            // The origin link is read before the representation, matching BuildStringSTEP.
            mMappingOrigin = Lookup<IfcAxis2Placement>(dictionary, ParserSTEP.StripLink(str, ref pos, len));
            mMappedRepresentation = Lookup<IfcShapeModel>(dictionary, ParserSTEP.StripLink(str, ref pos, len));
        }
    }
    /// <summary>
    /// Maps local coordinates to model coordinates using optional axes, an origin and a uniform
    /// scale; the 3D subclass adds a third axis.
    /// </summary>
    [Serializable]
    public abstract class IfcCartesianTransformationOperator : IfcGeometricRepresentationItem
    {
        internal IfcDirection mAxis1, mAxis2;
        internal IfcCartesianPoint mLocalOrigin;
        /// <summary>
        /// NaN marks an absent scale; it is written as an omitted STEP value, and Transform treats
        /// it as 1.
        /// </summary>
        internal double mScale = double.NaN;
        protected IfcCartesianTransformationOperator() : base() { }
        protected IfcCartesianTransformationOperator(DatabaseIfc db, IfcCartesianTransformationOperator o, DuplicateOptions options) : base(db, o, options)
        {
            if (o.mAxis1 != null)
                mAxis1 = db.Factory.Duplicate(o.mAxis1);
            if (o.mAxis2 != null)
                mAxis2 = db.Factory.Duplicate(o.mAxis2);
            mLocalOrigin = db.Factory.Duplicate(o.mLocalOrigin);
            mScale = o.mScale;
        }
        protected IfcCartesianTransformationOperator(DatabaseIfc db) : base(db) { }
        protected virtual Vector3d Axis3() { return Vector3d.ZAxis; }
        // Local coordinates to model coordinates: scaled first, then placed on the operator's axes.
        public Transform Transform()
        {
            // Missing axes fall back to world X and to z cross x; with the default x and z, y
            // comes out as world Y. Axis3 matters only here, when Axis2 is absent, because the
            // plane below is built from x and y alone.
            Vector3d x = mAxis1 == null ? Vector3d.XAxis : mAxis1.Vector, z = Axis3(), y = mAxis2 == null ? Vector3d.CrossProduct(z, x) : mAxis2.Vector;
            x.Unitize();
            y.Unitize();
            // A missing origin means the world origin.
            Plane plane = new Plane(mLocalOrigin == null ? Point3d.Origin : mLocalOrigin.Location, x, y);
            Transform t = Rhino.Geometry.Transform.ChangeBasis(plane, Plane.WorldXY);
            // In Rhino's product order the scale is applied before the change of basis, so points
            // are scaled in local coordinates. Example: scale 2, origin (10,0,0) and default axes
            // take local (1,0,0) to (2,0,0) and then to (12,0,0).
            if (!double.IsNaN(mScale) && mScale != 1)
                t = t * Rhino.Geometry.Transform.Scale(Point3d.Origin, mScale);
            return t;
        }
        protected override string BuildStringSTEP(ReleaseVersion release)
        {
            // The scale is written as an optional value, so NaN becomes an omitted field.
            return ParserSTEP.LinkToString(mAxis1) + "," + ParserSTEP.LinkToString(mAxis2) + "," + ParserSTEP.LinkToString(mLocalOrigin) + "," + ParserSTEP.DoubleOptionalToString(mScale);
        }
        internal override void ReadStepAttributes(string str, ref int pos, ReleaseVersion release, int len, ConcurrentDictionary<int, BaseClassIfc> dictionary)
        {
            base.ReadStepAttributes(str, ref pos, release, len, dictionary);
            mAxis1 = Lookup<IfcDirection>(dictionary, ParserSTEP.StripLink(str, ref pos, len));
            mAxis2 = Lookup<IfcDirection>(dictionary, ParserSTEP.StripLink(str, ref pos, len));
            mLocalOrigin = Lookup<IfcCartesianPoint>(dictionary, ParserSTEP.StripLink(str, ref pos, len));
            // The raw field is read so that $ can be told apart from a number, and $ restores NaN.
            string scale = ParserSTEP.StripField(str, ref pos, len);
            mScale = scale == "$" ? double.NaN : ParserSTEP.ParseDouble(scale);
        }
    }
    /// <summary>
    /// Adds a third axis, which is written after the four base fields.
    /// </summary>
    [Serializable]
    public class IfcCartesianTransformationOperator3D : IfcCartesianTransformationOperator
    {
        internal IfcDirection mAxis3;
        internal IfcCartesianTransformationOperator3D() : base() { }
        internal IfcCartesianTransformationOperator3D(DatabaseIfc db, IfcCartesianTransformationOperator3D o, DuplicateOptions options) : base(db, o, options)
        {
            if (o.mAxis3 != null)
                mAxis3 = db.Factory.Duplicate(o.mAxis3);
        }
        internal IfcCartesianTransformationOperator3D(DatabaseIfc db) : base(db) { }
        /// <summary>
        /// Without a stored axis, the base's world Z is used.
        /// </summary>
        protected override Vector3d Axis3() { return mAxis3 == null ? base.Axis3() : mAxis3.Vector; }
        // The operator that maps the world axes as t does, with t's uniform scale.
        internal static IfcCartesianTransformationOperator3D FromTransform(DatabaseIfc db, Transform t, List<int> genData)
        {
            // The images of the origin and of the three unit points give the mapped axes as
            // differences. Example: a uniform scale of 2 followed by a translation by (5,0,0)
            // gives o = (5,0,0) and px = (7,0,0), so x = (2,0,0) and the scale is 2.
            Point3d o = Point3d.Origin, px = new Point3d(1, 0, 0), py = new Point3d(0, 1, 0), pz = new Point3d(0, 0, 1);
            o.Transform(t);
            px.Transform(t);
            py.Transform(t);
            pz.Transform(t);
            Vector3d x = px - o, y = py - o, z = pz - o;
            IfcCartesianTransformationOperator3D result = new IfcCartesianTransformationOperator3D(db);
            // Only the length of the X axis sets the scale. A scale within database tolerance of 1
            // is left as NaN, so it is omitted when written.
            double scale = x.Length;
            if (Math.Abs(scale - 1) > db.Tolerance)
                result.mScale = scale;
            // The axes are stored unitized, so the scale is held only in mScale.
            x.Unitize();
            y.Unitize();
            z.Unitize();
            // genData is passed to the point's constructor, and the operator's own id is added
            // last.
            result.mLocalOrigin = new IfcCartesianPoint(db, o, genData);
            result.mAxis1 = new IfcDirection(db, x);
            result.mAxis2 = new IfcDirection(db, y);
            result.mAxis3 = new IfcDirection(db, z);
            genData?.Add(result.StepId);
            return result;
        }
        /// <summary>
        /// Axis3 follows the four base fields, which is where ReadStepAttributes reads it from.
        /// </summary>
        protected override string BuildStringSTEP(ReleaseVersion release) { return base.BuildStringSTEP(release) + "," + ParserSTEP.LinkToString(mAxis3); }
        internal override void ReadStepAttributes(string str, ref int pos, ReleaseVersion release, int len, ConcurrentDictionary<int, BaseClassIfc> dictionary)
        {
            base.ReadStepAttributes(str, ref pos, release, len, dictionary);
            mAxis3 = Lookup<IfcDirection>(dictionary, ParserSTEP.StripLink(str, ref pos, len));
        }
    }
}
