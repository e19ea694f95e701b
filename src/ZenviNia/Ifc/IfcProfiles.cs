/*
 * Defines 2D cross-section profiles and a mechanical property set that are written to and read
 * from STEP records for IFC files. Profiles come from a planar curve, a Rhino polyline, the loops
 * of a planar Brep face, or explicit dimensions. Each class adds its own attributes after those of
 * its base class, in the same order in BuildStringSTEP and ReadStepAttributes, so one chain of
 * base calls produces or consumes a whole record. Several attributes are written or read only for
 * some releases, so the release passed in decides the field layout.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;
using ZenviNia.Geometry;
using ZenviNia.STEP;

namespace ZenviNia.Ifc
{
    [Serializable]
    public class IfcProfileDef : BaseClassIfc
    {
        /// <summary>
        /// Defaults to AREA so a profile built in code has a type before any STEP data is read.
        /// </summary>
        internal IfcProfileTypeEnum mProfileType = IfcProfileTypeEnum.AREA;
        internal string mProfileName;
        public string Name { get { return mProfileName; } set { mProfileName = value; } }
        internal IfcProfileDef() : base() { }
        public IfcProfileDef(DatabaseIfc db, string name) : base(db) { mProfileName = name; }
        /// <summary>
        /// Copy constructor used when duplicating into another database; profile type and name are
        /// copied as plain values.
        /// </summary>
        internal IfcProfileDef(DatabaseIfc db, IfcProfileDef p, DuplicateOptions options) : base(db, p) { mProfileType = p.mProfileType; mProfileName = p.mProfileName; }

        // A closed planar curve lying in the XY plane becomes an arbitrary closed profile.
        internal static IfcProfileDef FromCurve(DatabaseIfc db, string name, Curve curve, double tol, double deviationTol, List<int> genData)
        {
            // The curve is converted in its own coordinates, so it must already lie in the XY
            // plane of the profile; the context carries both tolerances plus the database angle
            // tolerance.
            IfcCurve outer = IfcCurve.getCurve(db, curve, new IfcRepresentationItem.CurveContext(tol, deviationTol, db.ToleranceAngleRadians), genData);
            IfcArbitraryClosedProfileDef profile = new IfcArbitraryClosedProfileDef(db, name, outer);
            // The profile's StepId is added only after the curve conversion, which receives
            // genData first.
            genData.Add(profile.StepId);
            return profile;
        }
        protected override string BuildStringSTEP(ReleaseVersion release)
        {
            // Writes the enumeration as a dotted token followed by the quoted name, for example
            // .AREA.,'HEB200' for an area profile named HEB200.
            return "." + mProfileType.ToString() + ".," + ParserSTEP.StringToString(mProfileName);
        }
        internal override void ReadStepAttributes(string str, ref int pos, ReleaseVersion release, int len, ConcurrentDictionary<int, BaseClassIfc> dictionary)
        {
            // The base class consumes its fields first, so each override must read in exactly the
            // order its BuildStringSTEP writes, or every later field shifts.
            base.ReadStepAttributes(str, ref pos, release, len, dictionary);
            // AREA is passed to StripEnum as the default value for the profile type.
            mProfileType = StepFields.StripEnum(str, ref pos, len, IfcProfileTypeEnum.AREA);
            mProfileName = ParserSTEP.StripString(str, ref pos, len);
        }
    }

    [Serializable]
    public class IfcArbitraryClosedProfileDef : IfcProfileDef
    {
        internal IfcCurve mOuterCurve;
        public IfcCurve OuterCurve { get { return mOuterCurve; } }
        internal IfcArbitraryClosedProfileDef() : base() { }
        internal IfcArbitraryClosedProfileDef(DatabaseIfc db, string name, IfcCurve outer) : base(db, name) { mOuterCurve = outer; }
        /// <summary>
        /// The outer curve is duplicated through the target database's factory rather than shared
        /// with the source profile.
        /// </summary>
        internal IfcArbitraryClosedProfileDef(DatabaseIfc db, IfcArbitraryClosedProfileDef p, DuplicateOptions options) : base(db, p, options) { mOuterCurve = db.Factory.Duplicate(p.mOuterCurve, options); }
        public IfcArbitraryClosedProfileDef(DatabaseIfc db, string name, Polyline outline, List<int> genData) : base(db, name)
        {
            // The polyline entity is created before this profile's StepId is added to genData.
            mOuterCurve = new IfcPolyline(db, outline, genData);
            genData.Add(StepId);
        }
        // The profile of a single planar face, in the face's plane; the plane is flipped when its
        // normal points away from a valid guidance vector.
        internal static IfcProfileDef FromPlanarFace(DatabaseIfc db, string name, Brep face, double tol, double angTol, Vector3d guidance, List<int> genData, out Plane plane)
        {
            // Only the first face of the Brep is read; any other faces are ignored.
            BrepFace bf = face.Faces[0];
            // An invalid plane means no plane fits the face within tol, which raises the exception
            // below.
            plane = BrepBuilder.GetSurfacePlane(bf, tol);
            if (!plane.IsValid)
                throw new Exception(name + " face is not planar");
            // An angle above a right angle means the face normal points away from the guidance
            // vector; an invalid guidance vector skips the check and keeps the surface plane as
            // found.
            if (guidance.IsValid && BasicOpenNurbs.calcAngleBetweenVectors(plane.ZAxis, guidance) > Math.PI / 2)
                plane = new Plane(plane.Origin, plane.XAxis, -plane.YAxis);
            // Maps world coordinates into the plane's own frame, so after transforming, each loop
            // lies in world XY as a profile curve must.
            Transform t = Transform.ChangeBasis(Plane.WorldXY, plane);
            IfcRepresentationItem.CurveContext context = new IfcRepresentationItem.CurveContext(tol, tol, angTol);
            IfcCurve outer = null;
            List<IfcCurve> inner = new List<IfcCurve>();
            foreach (BrepLoop loop in bf.Loops)
            {
                List<Curve> edges = new List<Curve>();
                foreach (BrepTrim trim in loop.Trims)
                {
                    // Trims without an edge add no geometry to the loop and are skipped.
                    if (trim.Edge == null)
                        continue;
                    Curve c = trim.Edge.DuplicateCurve();
                    // Reversed trims are flipped so each edge follows the loop's direction before
                    // joining.
                    if (trim.IsReversed())
                        c.Reverse();
                    edges.Add(c);
                }
                // Joining with the model tolerance turns the edge pieces of one loop into a closed
                // curve.
                Curve[] joined = Curve.JoinCurves(edges, tol);
                // A loop that yields no joined curve is dropped without adding an outer or inner
                // curve.
                if (joined == null || joined.Length == 0)
                    continue;
                // Only the first joined curve is kept for each loop.
                Curve local = joined[0];
                local.Transform(t);
                IfcCurve curve = IfcCurve.getCurve(db, local, context, genData);
                if (loop.LoopType == BrepLoopType.Outer)
                    outer = curve;
                else
                    inner.Add(curve);
            }
            // A face with holes produces the voids subclass and a face without holes produces a
            // plain closed profile; both are returned through the base profile type.
            IfcArbitraryClosedProfileDef profile = inner.Count == 0 ? new IfcArbitraryClosedProfileDef(db, name, outer) : new IfcArbitraryProfileDefWithVoids(db, name, outer, inner);
            genData.Add(profile.StepId);
            return profile;
        }
        protected override string BuildStringSTEP(ReleaseVersion release)
        {
            // Appends the outer curve reference after the type and name.
            return base.BuildStringSTEP(release) + "," + ParserSTEP.LinkToString(mOuterCurve);
        }
        internal override void ReadStepAttributes(string str, ref int pos, ReleaseVersion release, int len, ConcurrentDictionary<int, BaseClassIfc> dictionary)
        {
            base.ReadStepAttributes(str, ref pos, release, len, dictionary);
            // The outer curve is resolved as a link through the dictionary of entities already
            // read.
            mOuterCurve = StepFields.StripLink<IfcCurve>(str, ref pos, len, dictionary);
        }
    }

    [Serializable]
    public class IfcArbitraryProfileDefWithVoids : IfcArbitraryClosedProfileDef
    {
        /// <summary>
        /// Starts empty so a profile built without voids still writes an empty list.
        /// </summary>
        internal List<IfcCurve> mInnerCurves = new List<IfcCurve>();
        public List<IfcCurve> InnerCurves { get { return mInnerCurves; } }
        internal IfcArbitraryProfileDefWithVoids() : base() { }
        /// <summary>
        /// AddRange copies the caller's curves into this profile's own list, so later changes to
        /// that list do not reach the profile.
        /// </summary>
        internal IfcArbitraryProfileDefWithVoids(DatabaseIfc db, string name, IfcCurve outer, List<IfcCurve> inner) : base(db, name, outer) { mInnerCurves.AddRange(inner); }
        /// <summary>
        /// Each inner curve is duplicated through the target factory so the copy shares no curves
        /// with the source.
        /// </summary>
        internal IfcArbitraryProfileDefWithVoids(DatabaseIfc db, IfcArbitraryProfileDefWithVoids p, DuplicateOptions options) : base(db, p, options) { mInnerCurves.AddRange(p.mInnerCurves.Select(x => db.Factory.Duplicate(x, options))); }
        protected override string BuildStringSTEP(ReleaseVersion release)
        {
            // Inner curves are written as one list after the outer curve.
            return base.BuildStringSTEP(release) + "," + ParserSTEP.ListLinksToString(mInnerCurves);
        }
        internal override void ReadStepAttributes(string str, ref int pos, ReleaseVersion release, int len, ConcurrentDictionary<int, BaseClassIfc> dictionary)
        {
            base.ReadStepAttributes(str, ref pos, release, len, dictionary);
            // Replaces the list with the one parsed from the record.
            mInnerCurves = StepFields.StripLinks<IfcCurve>(str, ref pos, len, dictionary);
        }
    }

    [Serializable]
    public abstract class IfcParameterizedProfileDef : IfcProfileDef
    {
        internal IfcAxis2Placement2D mPosition;
        public IfcAxis2Placement2D Position { get { return mPosition; } set { mPosition = value; } }
        protected IfcParameterizedProfileDef() : base() { }
        protected IfcParameterizedProfileDef(DatabaseIfc db, IfcParameterizedProfileDef p, DuplicateOptions options) : base(db, p, options) { mPosition = db.Factory.Duplicate(p.mPosition, options); }
        // Position is optional from IFC4 and required before.
        protected IfcParameterizedProfileDef(DatabaseIfc db, string name) : base(db, name)
        {
            // Releases before IFC4 get a default placement at the origin with its X direction
            // along (1,0); from IFC4 the position stays null unless set.
            if (db.Release < ReleaseVersion.IFC4)
                mPosition = new IfcAxis2Placement2D(db, new Point2d(0, 0), new Vector2d(1, 0));
        }
        protected override string BuildStringSTEP(ReleaseVersion release)
        {
            // The position link follows the type and name, and every parameterized profile writes
            // its dimensions after it.
            return base.BuildStringSTEP(release) + "," + ParserSTEP.LinkToString(mPosition);
        }
        internal override void ReadStepAttributes(string str, ref int pos, ReleaseVersion release, int len, ConcurrentDictionary<int, BaseClassIfc> dictionary)
        {
            base.ReadStepAttributes(str, ref pos, release, len, dictionary);
            mPosition = StepFields.StripLink<IfcAxis2Placement2D>(str, ref pos, len, dictionary);
        }
        /// <summary>
        /// Writes a number only when it is greater than zero and otherwise the STEP unset marker,
        /// so NaN, zero and negative values all become $; a fillet radius of 12.5 is written as a
        /// number, while the NaN default is written as $.
        /// </summary>
        protected static string Optional(double value)
        {
            return value > 0 ? ParserSTEP.DoubleToString(value) : "$";
        }
    }

    [Serializable]
    public class IfcIShapeProfileDef : IfcParameterizedProfileDef
    {
        /// <summary>
        /// The three radius and slope fields start as NaN, so unless set they are written through
        /// Optional as unset.
        /// </summary>
        internal double mOverallWidth, mOverallDepth, mWebThickness, mFlangeThickness, mFilletRadius = double.NaN, mFlangeEdgeRadius = double.NaN, mFlangeSlope = double.NaN;
        public double FilletRadius { get { return mFilletRadius; } set { mFilletRadius = value; } }
        internal IfcIShapeProfileDef() : base() { }
        internal IfcIShapeProfileDef(DatabaseIfc db, IfcIShapeProfileDef p, DuplicateOptions options) : base(db, p, options)
        {
            mOverallWidth = p.mOverallWidth;
            mOverallDepth = p.mOverallDepth;
            mWebThickness = p.mWebThickness;
            mFlangeThickness = p.mFlangeThickness;
            mFilletRadius = p.mFilletRadius;
            mFlangeEdgeRadius = p.mFlangeEdgeRadius;
            mFlangeSlope = p.mFlangeSlope;
        }
        public IfcIShapeProfileDef(DatabaseIfc db, string name, double overallWidth, double overallDepth, double webThickness, double flangeThickness) : base(db, name)
        {
            mOverallWidth = overallWidth;
            mOverallDepth = overallDepth;
            mWebThickness = webThickness;
            mFlangeThickness = flangeThickness;
        }
        protected override string BuildStringSTEP(ReleaseVersion release)
        {
            // Width, depth and the two thicknesses are always written; the fillet radius is
            // optional, and the flange edge radius and flange slope are added only for IFC4 and
            // later.
            return base.BuildStringSTEP(release) + "," + ParserSTEP.DoubleToString(mOverallWidth) + "," + ParserSTEP.DoubleToString(mOverallDepth) + "," + ParserSTEP.DoubleToString(mWebThickness) + "," +
                ParserSTEP.DoubleToString(mFlangeThickness) + "," + Optional(mFilletRadius) + (release < ReleaseVersion.IFC4 ? "" : "," + Optional(mFlangeEdgeRadius) + "," + Optional(mFlangeSlope));
        }
        internal override void ReadStepAttributes(string str, ref int pos, ReleaseVersion release, int len, ConcurrentDictionary<int, BaseClassIfc> dictionary)
        {
            base.ReadStepAttributes(str, ref pos, release, len, dictionary);
            mOverallWidth = ParserSTEP.StripDouble(str, ref pos, len);
            mOverallDepth = ParserSTEP.StripDouble(str, ref pos, len);
            mWebThickness = ParserSTEP.StripDouble(str, ref pos, len);
            mFlangeThickness = ParserSTEP.StripDouble(str, ref pos, len);
            // The fillet radius is read for every release, matching the write order.
            mFilletRadius = ParserSTEP.StripDouble(str, ref pos, len);
            // Files older than IFC4 have no edge radius or slope fields, so those stay at their
            // NaN defaults.
            if (release >= ReleaseVersion.IFC4)
            {
                mFlangeEdgeRadius = ParserSTEP.StripDouble(str, ref pos, len);
                mFlangeSlope = ParserSTEP.StripDouble(str, ref pos, len);
            }
        }
    }

    [Serializable]
    public class IfcRectangleProfileDef : IfcParameterizedProfileDef
    {
        internal double mXDim, mYDim;
        internal IfcRectangleProfileDef() : base() { }
        internal IfcRectangleProfileDef(DatabaseIfc db, IfcRectangleProfileDef p, DuplicateOptions options) : base(db, p, options) { mXDim = p.mXDim; mYDim = p.mYDim; }
        public IfcRectangleProfileDef(DatabaseIfc db, string name, double xDim, double yDim) : base(db, name)
        {
            mXDim = xDim;
            mYDim = yDim;
        }
        protected override string BuildStringSTEP(ReleaseVersion release)
        {
            // The two dimensions follow the position link, first X and then Y.
            return base.BuildStringSTEP(release) + "," + ParserSTEP.DoubleToString(mXDim) + "," + ParserSTEP.DoubleToString(mYDim);
        }
        internal override void ReadStepAttributes(string str, ref int pos, ReleaseVersion release, int len, ConcurrentDictionary<int, BaseClassIfc> dictionary)
        {
            base.ReadStepAttributes(str, ref pos, release, len, dictionary);
            mXDim = ParserSTEP.StripDouble(str, ref pos, len);
            mYDim = ParserSTEP.StripDouble(str, ref pos, len);
        }
    }

    [Serializable]
    public class IfcRectangleHollowProfileDef : IfcRectangleProfileDef
    {
        /// <summary>
        /// Only the fillet radii start as NaN; the wall thickness defaults to zero unless given.
        /// </summary>
        internal double mWallThickness, mInnerFilletRadius = double.NaN, mOuterFilletRadius = double.NaN;
        internal IfcRectangleHollowProfileDef() : base() { }
        internal IfcRectangleHollowProfileDef(DatabaseIfc db, IfcRectangleHollowProfileDef p, DuplicateOptions options) : base(db, p, options)
        {
            mWallThickness = p.mWallThickness;
            mInnerFilletRadius = p.mInnerFilletRadius;
            mOuterFilletRadius = p.mOuterFilletRadius;
        }
        /// <summary>
        /// Reuses the solid rectangle constructor for the outer dimensions, so only the wall
        /// thickness is set here.
        /// </summary>
        public IfcRectangleHollowProfileDef(DatabaseIfc db, string name, double xDim, double yDim, double wallThickness) : base(db, name, xDim, yDim) { mWallThickness = wallThickness; }
        protected override string BuildStringSTEP(ReleaseVersion release)
        {
            // Writes after the rectangle dimensions: wall thickness, then the inner and outer
            // fillet radii, which become $ unless greater than zero.
            return base.BuildStringSTEP(release) + "," + ParserSTEP.DoubleToString(mWallThickness) + "," + Optional(mInnerFilletRadius) + "," + Optional(mOuterFilletRadius);
        }
        internal override void ReadStepAttributes(string str, ref int pos, ReleaseVersion release, int len, ConcurrentDictionary<int, BaseClassIfc> dictionary)
        {
            base.ReadStepAttributes(str, ref pos, release, len, dictionary);
            // Reading follows the same order: wall thickness, then inner radius, then outer
            // radius.
            mWallThickness = ParserSTEP.StripDouble(str, ref pos, len);
            mInnerFilletRadius = ParserSTEP.StripDouble(str, ref pos, len);
            mOuterFilletRadius = ParserSTEP.StripDouble(str, ref pos, len);
        }
    }

    [Serializable]
    public class IfcTrapeziumProfileDef : IfcParameterizedProfileDef
    {
        internal double mBottomXDim, mTopXDim, mYDim, mTopXOffset;
        internal IfcTrapeziumProfileDef() : base() { }
        internal IfcTrapeziumProfileDef(DatabaseIfc db, IfcTrapeziumProfileDef p, DuplicateOptions options) : base(db, p, options)
        {
            mBottomXDim = p.mBottomXDim;
            mTopXDim = p.mTopXDim;
            mYDim = p.mYDim;
            mTopXOffset = p.mTopXOffset;
        }
        public IfcTrapeziumProfileDef(DatabaseIfc db, string name, double bottomXDim, double topXDim, double yDim, double topXOffset) : base(db, name)
        {
            mBottomXDim = bottomXDim;
            mTopXDim = topXDim;
            mYDim = yDim;
            mTopXOffset = topXOffset;
        }
        protected override string BuildStringSTEP(ReleaseVersion release)
        {
            // The four trapezium values are written in constructor order after the position link:
            // bottom width, top width, height and top offset.
            return base.BuildStringSTEP(release) + "," + ParserSTEP.DoubleToString(mBottomXDim) + "," + ParserSTEP.DoubleToString(mTopXDim) + "," + ParserSTEP.DoubleToString(mYDim) + "," + ParserSTEP.DoubleToString(mTopXOffset);
        }
        internal override void ReadStepAttributes(string str, ref int pos, ReleaseVersion release, int len, ConcurrentDictionary<int, BaseClassIfc> dictionary)
        {
            base.ReadStepAttributes(str, ref pos, release, len, dictionary);
            // Read in the same order they are written; swapping any two would misplace every later
            // value.
            mBottomXDim = ParserSTEP.StripDouble(str, ref pos, len);
            mTopXDim = ParserSTEP.StripDouble(str, ref pos, len);
            mYDim = ParserSTEP.StripDouble(str, ref pos, len);
            mTopXOffset = ParserSTEP.StripDouble(str, ref pos, len);
        }
    }

    [Serializable]
    public class IfcCircleProfileDef : IfcParameterizedProfileDef
    {
        internal double mRadius;
        public double Radius { get { return mRadius; } }
        internal IfcCircleProfileDef() : base() { }
        internal IfcCircleProfileDef(DatabaseIfc db, IfcCircleProfileDef p, DuplicateOptions options) : base(db, p, options) { mRadius = p.mRadius; }
        public IfcCircleProfileDef(DatabaseIfc db, string name, double radius) : base(db, name) { mRadius = radius; }
        protected override string BuildStringSTEP(ReleaseVersion release)
        {
            // The radius is the only field after the position link.
            return base.BuildStringSTEP(release) + "," + ParserSTEP.DoubleToString(mRadius);
        }
        internal override void ReadStepAttributes(string str, ref int pos, ReleaseVersion release, int len, ConcurrentDictionary<int, BaseClassIfc> dictionary)
        {
            base.ReadStepAttributes(str, ref pos, release, len, dictionary);
            mRadius = ParserSTEP.StripDouble(str, ref pos, len);
        }
    }

    [Serializable]
    public class IfcCircleHollowProfileDef : IfcCircleProfileDef
    {
        internal double mWallThickness;
        internal IfcCircleHollowProfileDef() : base() { }
        internal IfcCircleHollowProfileDef(DatabaseIfc db, IfcCircleHollowProfileDef p, DuplicateOptions options) : base(db, p, options) { mWallThickness = p.mWallThickness; }
        public IfcCircleHollowProfileDef(DatabaseIfc db, string name, double radius, double wallThickness) : base(db, name, radius) { mWallThickness = wallThickness; }
        protected override string BuildStringSTEP(ReleaseVersion release)
        {
            // Wall thickness follows the radius written by the base circle profile.
            return base.BuildStringSTEP(release) + "," + ParserSTEP.DoubleToString(mWallThickness);
        }
        internal override void ReadStepAttributes(string str, ref int pos, ReleaseVersion release, int len, ConcurrentDictionary<int, BaseClassIfc> dictionary)
        {
            base.ReadStepAttributes(str, ref pos, release, len, dictionary);
            mWallThickness = ParserSTEP.StripDouble(str, ref pos, len);
        }
    }

    [Serializable]
    public class IfcProfileProperties : IfcExtendedProperties
    {
        internal IfcProfileDef mProfileDefinition;
        internal IfcProfileProperties() : base() { }
        /// <summary>
        /// The properties are created in the profile's own database, so the profile must belong to
        /// a database.
        /// </summary>
        public IfcProfileProperties(string name, IfcProfileDef profile) : base(profile.Database, name) { mProfileDefinition = profile; }
        protected override string BuildStringSTEP(ReleaseVersion release)
        {
            string str = base.BuildStringSTEP(release);
            // When the base part builds to null or empty, the whole record is returned empty
            // instead of a lone profile link.
            return string.IsNullOrEmpty(str) ? "" : str + "," + ParserSTEP.LinkToString(mProfileDefinition);
        }
        internal override void ReadStepAttributes(string str, ref int pos, ReleaseVersion release, int len, ConcurrentDictionary<int, BaseClassIfc> dictionary)
        {
            base.ReadStepAttributes(str, ref pos, release, len, dictionary);
            // The profile definition is the last field, read as a link after the base attributes.
            mProfileDefinition = StepFields.StripLink<IfcProfileDef>(str, ref pos, len, dictionary);
        }
    }

    // From IFC4 a profile property set of single values; IFC2x3 has no such sets and writes the same
    // values as the explicit attributes of IfcStructuralProfileProperties.
    [Serializable]
    public class Pset_ProfileMechanical : IfcProfileProperties
    {
        /// <summary>
        /// Holds the plain numbers for every release; setValue and the pre-IFC4 reader fill it, and
        /// the getters read only from here.
        /// </summary>
        private Dictionary<string, double> mValues = new Dictionary<string, double>();
        /// <summary>
        /// Each setter wraps the value in its measure type so the IFC4 property carries the right
        /// unit kind; a getter returns NaN for a value never set.
        /// </summary>
        public double CrossSectionArea { get { return getValue("CrossSectionArea"); } set { setValue("CrossSectionArea", new IfcAreaMeasure(value)); } }
        public double ShearAreaY { get { return getValue("ShearAreaY"); } set { setValue("ShearAreaY", new IfcAreaMeasure(value)); } }
        public double ShearAreaZ { get { return getValue("ShearAreaZ"); } set { setValue("ShearAreaZ", new IfcAreaMeasure(value)); } }
        public double MomentOfInertiaY { get { return getValue("MomentOfInertiaY"); } set { setValue("MomentOfInertiaY", new IfcMomentOfInertiaMeasure(value)); } }
        public double MomentOfInertiaZ { get { return getValue("MomentOfInertiaZ"); } set { setValue("MomentOfInertiaZ", new IfcMomentOfInertiaMeasure(value)); } }
        public double TorsionalConstantX { get { return getValue("TorsionalConstantX"); } set { setValue("TorsionalConstantX", new IfcMomentOfInertiaMeasure(value)); } }
        internal Pset_ProfileMechanical() : base() { }
        public Pset_ProfileMechanical(IfcProfileDef profile) : base("Pset_ProfileMechanical", profile) { }
        private double getValue(string name)
        {
            double result;
            // A missing name yields NaN rather than throwing, and NaN is then written as unset.
            return mValues.TryGetValue(name, out result) ? result : double.NaN;
        }
        private void setValue(string name, IfcMeasureValue measure)
        {
            // The number is stored before the release check, so pre-IFC4 files still keep the
            // value for writing.
            mValues[name] = measure.mValue;
            if (Database.Release < ReleaseVersion.IFC4)
                return;
            // Looks for an existing property of the same name so that setting a value twice
            // updates it instead of adding a second property.
            IfcPropertySingleValue property = mProperties.OfType<IfcPropertySingleValue>().FirstOrDefault(x => x.Name == name);
            if (property == null)
                mProperties.Add(new IfcPropertySingleValue(Database, name, measure));
            else
                property.NominalValue = measure;
        }
        protected override string StepClassName(ReleaseVersion release)
        {
            // The same object is written under one of two STEP class names depending on the
            // release.
            return release < ReleaseVersion.IFC4 ? "IFCSTRUCTURALPROFILEPROPERTIES" : "IFCPROFILEPROPERTIES";
        }
        protected override string BuildStringSTEP(ReleaseVersion release)
        {
            // From IFC4 the values already live in mProperties, so the base layout is written
            // unchanged.
            if (release >= ReleaseVersion.IFC4)
                return base.BuildStringSTEP(release);
            // Writes a named value from mValues through the optional double formatter, so a value
            // never set goes through it as NaN.
            Func<string, string> v = x => ParserSTEP.DoubleOptionalToString(getValue(x));
            // ProfileName, ProfileDefinition, PhysicalWeight, Perimeter, MinimumPlateThickness,
            // MaximumPlateThickness, CrossSectionArea, TorsionalConstantX, MomentOfInertiaYZ,
            // MomentOfInertiaY, MomentOfInertiaZ, WarpingConstant, ShearCentreZ, ShearCentreY,
            // ShearDeformationAreaZ, ShearDeformationAreaY, then seven section moduli and centres.
            return ParserSTEP.StringToString(mProfileDefinition.Name) + "," + ParserSTEP.LinkToString(mProfileDefinition) + ",$,$,$,$," + v("CrossSectionArea") + "," + v("TorsionalConstantX") + ",$," +
                v("MomentOfInertiaY") + "," + v("MomentOfInertiaZ") + ",$,$,$," + v("ShearAreaZ") + "," + v("ShearAreaY") + ",$,$,$,$,$,$,$";
        }
        internal override void ReadStepAttributes(string str, ref int pos, ReleaseVersion release, int len, ConcurrentDictionary<int, BaseClassIfc> dictionary)
        {
            // From IFC4 the record has the ordinary property-set layout, so the base class reads
            // it.
            if (release >= ReleaseVersion.IFC4)
            {
                base.ReadStepAttributes(str, ref pos, release, len, dictionary);
                return;
            }
            // The old layout has no property set name, so the fixed name is set here to match the
            // IFC4 form.
            mName = "Pset_ProfileMechanical";
            // Skips the profile name field; the name comes from the linked profile when writing.
            ParserSTEP.StripField(str, ref pos, len);
            mProfileDefinition = StepFields.StripLink<IfcProfileDef>(str, ref pos, len, dictionary);
            // One slot per numeric field from PhysicalWeight to ShearDeformationAreaY, fourteen in
            // all, in the order the writer emits them; null slots are read to advance the position
            // and then discarded.
            string[] names = new string[] { null, null, null, null, "CrossSectionArea", "TorsionalConstantX", null, "MomentOfInertiaY", "MomentOfInertiaZ", null, null, null, "ShearAreaZ", "ShearAreaY" };
            foreach (string name in names)
            {
                double value = ParserSTEP.StripDouble(str, ref pos, len);
                // Only named slots with a number are stored, so unset fields leave no entry and
                // their getters return NaN.
                if (name != null && !double.IsNaN(value))
                    mValues[name] = value;
            }
        }
    }
}
