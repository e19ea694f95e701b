/*
 * Points, directions, placements, point lists and curves as IFC entities of a DatabaseIfc, with
 * conversion to and from Rhino geometry. Each class reads its attributes after the base
 * ReadStepAttributes, in the same order its BuildStringSTEP writes them, so that order must stay
 * in step on both sides. Links to other entities are resolved from the dictionary of entities
 * already read. Duplicating constructors copy numbers and pass referenced entities through
 * db.Factory.Duplicate. getCurve turns any Rhino curve into an IfcPolyline, subdividing it until
 * it lies within tolerance, and GenerateCurve turns polylines back into PolylineCurve objects.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;
using Newtonsoft.Json.Linq;
using Rhino.Geometry;
using ZenviNia.STEP;

namespace ZenviNia.Ifc
{
    [Serializable]
    public abstract class IfcGeometricRepresentationItem : IfcRepresentationItem
    {
        protected IfcGeometricRepresentationItem() : base() { }
        protected IfcGeometricRepresentationItem(DatabaseIfc db, IfcGeometricRepresentationItem item, DuplicateOptions options) : base(db, item, options) { }
        protected IfcGeometricRepresentationItem(DatabaseIfc db) : base(db) { }
    }
    [Serializable]
    public abstract class IfcPoint : IfcGeometricRepresentationItem, IfcGeometricSetSelect
    {
        protected IfcPoint() : base() { }
        protected IfcPoint(DatabaseIfc db, IfcPoint p, DuplicateOptions options) : base(db, p, options) { }
        protected IfcPoint(DatabaseIfc db) : base(db) { }
    }
    [Serializable]
    public class IfcCartesianPoint : IfcPoint
    {
        // A NaN Z marks a two-dimensional point.
        internal double mX, mY, mZ = double.NaN;
        /// <summary>
        /// The getter reports Z as 0 for a 2D point. The setter keeps a 2D point 2D and drops the Z
        /// of the new value.
        /// </summary>
        public Point3d Location
        {
            get { return new Point3d(mX, mY, double.IsNaN(mZ) ? 0 : mZ); }
            set { mX = value.X; mY = value.Y; if (!double.IsNaN(mZ)) mZ = value.Z; }
        }
        internal bool Is2D { get { return double.IsNaN(mZ); } }

        internal IfcCartesianPoint() : base() { }
        /// <summary>
        /// Copies mZ as it is, so a 2D source stays 2D.
        /// </summary>
        internal IfcCartesianPoint(DatabaseIfc db, IfcCartesianPoint p, DuplicateOptions options) : base(db, p, options) { mX = p.mX; mY = p.mY; mZ = p.mZ; }
        /// <summary>
        /// Always creates a 3D point, even when location.Z is 0. genData, when given, collects the
        /// step id of every entity created.
        /// </summary>
        public IfcCartesianPoint(DatabaseIfc db, Point3d location, List<int> genData) : base(db)
        {
            mX = location.X;
            mY = location.Y;
            mZ = location.Z;
            genData?.Add(StepId);
        }
        /// <summary>
        /// Leaves mZ at NaN, so the point is 2D.
        /// </summary>
        internal IfcCartesianPoint(DatabaseIfc db, double x, double y) : base(db) { mX = x; mY = y; }
        public static IfcCartesianPoint Create(DatabaseIfc db, Point3d location, List<int> genData) { return new IfcCartesianPoint(db, location, genData); }

        internal List<double> Coordinates() { return Is2D ? new List<double>() { mX, mY } : new List<double>() { mX, mY, mZ }; }
        /// <summary>
        /// Missing X or Y become 0, a missing Z makes the point 2D, and values after the third are
        /// ignored. For example, [1, 2] gives X 1, Y 2 and a NaN Z.
        /// </summary>
        private void SetCoordinates(List<double> values)
        {
            mX = values.Count > 0 ? values[0] : 0;
            mY = values.Count > 1 ? values[1] : 0;
            mZ = values.Count > 2 ? values[2] : double.NaN;
        }
        /// <summary>
        /// Writes two numbers for a 2D point and three otherwise, following Coordinates.
        /// </summary>
        protected override string BuildStringSTEP(ReleaseVersion release) { return StepDoubles(Coordinates()); }
        internal override void ReadStepAttributes(string str, ref int pos, ReleaseVersion release, int len, ConcurrentDictionary<int, BaseClassIfc> dictionary)
        {
            base.ReadStepAttributes(str, ref pos, release, len, dictionary);
            SetCoordinates(ParseStepDoubles(ParserSTEP.StripField(str, ref pos, len)));
        }
        internal override bool IsEquivalentTo(BaseClassIfc item, double tolerance)
        {
            IfcCartesianPoint p = item as IfcCartesianPoint;
            // A 2D point never matches a 3D one, even one at Z 0. For two points of the same kind,
            // equivalence means their Locations lie within tolerance.
            if (p == null || Is2D != p.Is2D || Location.DistanceTo(p.Location) > tolerance)
                return false;
            return base.IsEquivalentTo(item, tolerance);
        }
        internal override void ParseJSON(JObject obj)
        {
            base.ParseJSON(obj);
            // The key is matched case-insensitively; when the array is absent the coordinates are
            // left unchanged.
            JArray array = obj.GetValue("Coordinates", StringComparison.InvariantCultureIgnoreCase) as JArray;
            if (array != null)
                SetCoordinates(array.Select(x => (double)x).ToList());
        }
        protected override void setJSON(JObject obj, BaseClassIfc host, SetJsonOptions options)
        {
            base.setJSON(obj, host, options);
            obj["Coordinates"] = new JArray(Coordinates());
        }
        internal override void ParseXml(XmlElement xml)
        {
            base.ParseXml(xml);
            if (xml.HasAttribute("Coordinates"))
                SetCoordinates(xml.GetAttribute("Coordinates").Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(x => ParserSTEP.ParseDouble(x)).ToList());
        }
        internal override void WriteXml(XmlElement xml, BaseClassIfc host, Dictionary<string, XmlElement> processed)
        {
            base.WriteXml(xml, host, processed);
            // The "R" format with the invariant culture writes text that parses back to the same
            // double under any locale.
            xml.SetAttribute("Coordinates", string.Join(" ", Coordinates().Select(x => x.ToString("R", CultureInfo.InvariantCulture))));
        }
    }
    [Serializable]
    public class IfcDirection : IfcGeometricRepresentationItem
    {
        /// <summary>
        /// Same NaN-Z convention as IfcCartesianPoint: a NaN Z means a 2D direction.
        /// </summary>
        internal double mX, mY, mZ = double.NaN;
        /// <summary>
        /// Returns the components as stored, without normalising; Z reads as 0 for a 2D direction.
        /// </summary>
        internal Vector3d Vector { get { return new Vector3d(mX, mY, double.IsNaN(mZ) ? 0 : mZ); } }
        internal IfcDirection() : base() { }
        internal IfcDirection(DatabaseIfc db, IfcDirection d, DuplicateOptions options) : base(db, d, options) { mX = d.mX; mY = d.mY; mZ = d.mZ; }
        public IfcDirection(DatabaseIfc db, Vector3d direction) : base(db) { mX = direction.X; mY = direction.Y; mZ = direction.Z; }
        internal IfcDirection(DatabaseIfc db, double x, double y) : base(db) { mX = x; mY = y; }
        protected override string BuildStringSTEP(ReleaseVersion release)
        {
            return double.IsNaN(mZ) ? StepDoubles(new double[] { mX, mY }) : StepDoubles(new double[] { mX, mY, mZ });
        }
        internal override void ReadStepAttributes(string str, ref int pos, ReleaseVersion release, int len, ConcurrentDictionary<int, BaseClassIfc> dictionary)
        {
            base.ReadStepAttributes(str, ref pos, release, len, dictionary);
            List<double> values = ParseStepDoubles(ParserSTEP.StripField(str, ref pos, len));
            // Same rules as IfcCartesianPoint.SetCoordinates: a missing X or Y is 0 and a missing
            // Z leaves the direction 2D.
            mX = values.Count > 0 ? values[0] : 0;
            mY = values.Count > 1 ? values[1] : 0;
            mZ = values.Count > 2 ? values[2] : double.NaN;
        }
    }
    [Serializable]
    public abstract class IfcPlacement : IfcGeometricRepresentationItem
    {
        internal IfcCartesianPoint mLocation;
        public IfcCartesianPoint Location { get { return mLocation; } set { mLocation = value; } }
        protected IfcPlacement() : base() { }
        protected IfcPlacement(DatabaseIfc db, IfcPlacement p, DuplicateOptions options) : base(db, p, options) { mLocation = db.Factory.Duplicate(p.mLocation); }
        protected IfcPlacement(DatabaseIfc db) : base(db) { }
        /// <summary>
        /// The location link is the first attribute; subclasses append their own links after it.
        /// </summary>
        protected override string BuildStringSTEP(ReleaseVersion release) { return ParserSTEP.LinkToString(mLocation); }
        internal override void ReadStepAttributes(string str, ref int pos, ReleaseVersion release, int len, ConcurrentDictionary<int, BaseClassIfc> dictionary)
        {
            base.ReadStepAttributes(str, ref pos, release, len, dictionary);
            // Resolves the linked step id to a point through Lookup on the dictionary of entities
            // read so far.
            mLocation = Lookup<IfcCartesianPoint>(dictionary, ParserSTEP.StripLink(str, ref pos, len));
        }
    }
    [Serializable]
    public class IfcAxis2Placement3D : IfcPlacement, IfcAxis2Placement
    {
        internal IfcDirection mAxis, mRefDirection;
        public IfcDirection Axis { get { return mAxis; } set { mAxis = value; } }
        public IfcDirection RefDirection { get { return mRefDirection; } set { mRefDirection = value; } }
        internal IfcAxis2Placement3D() : base() { }
        internal IfcAxis2Placement3D(DatabaseIfc db, IfcAxis2Placement3D p, DuplicateOptions options) : base(db, p, options)
        {
            // Axis and reference direction are duplicated only when present; a null stays null and
            // means the default axis.
            if (p.mAxis != null)
                mAxis = db.Factory.Duplicate(p.mAxis);
            if (p.mRefDirection != null)
                mRefDirection = db.Factory.Duplicate(p.mRefDirection);
        }
        public IfcAxis2Placement3D(DatabaseIfc db, Plane plane) : this(db, plane, null) { }
        public IfcAxis2Placement3D(DatabaseIfc db, Plane plane, List<int> genData) : base(db)
        {
            // genData receives the point's id first, then the axis and reference ids, then this
            // placement's id.
            mLocation = new IfcCartesianPoint(db, plane.Origin, genData);
            Vector3d z = plane.ZAxis, x = plane.XAxis;
            // Both vectors are made unit length so that comparing single components against 1
            // measures their angle from the default axes.
            z.Unitize();
            x.Unitize();
            // The threshold is the square of the angle tolerance. Since 1 - cos(a) is about a²/2,
            // a tilt equal to the tolerance (say 0.01 rad, giving about 0.00005 against 0.0001)
            // still counts as default. When either vector differs, both are written.
            double angTol = db.ToleranceAngleRadians;
            // The default axes (Z up, X east) are left out.
            if (Math.Abs(z.Z - 1) > angTol * angTol || Math.Abs(x.X - 1) > angTol * angTol)
            {
                mAxis = new IfcDirection(db, z);
                mRefDirection = new IfcDirection(db, x);
                genData?.Add(mAxis.StepId);
                genData?.Add(mRefDirection.StepId);
            }
            genData?.Add(StepId);
        }
        public Plane Plane()
        {
            // A missing axis defaults to the Z axis and a missing reference direction to the X
            // axis.
            Vector3d z = mAxis == null ? Vector3d.ZAxis : mAxis.Vector, x = mRefDirection == null ? Vector3d.XAxis : mRefDirection.Vector;
            z.Unitize();
            // The reference direction is projected onto the plane normal to the axis.
            double d = x.X * z.X + x.Y * z.Y + x.Z * z.Z;
            // Subtracting the component along z leaves the part of x perpendicular to the axis.
            // For example, with z (0,0,1) and x (1,0,1), d is 1 and xp is (1,0,0).
            Vector3d xp = new Vector3d(x.X - d * z.X, x.Y - d * z.Y, x.Z - d * z.Z);
            // Unitize fails when the reference direction is parallel to the axis and nothing
            // remains after projection. A substitute is then taken from X × z, or Y × z when z
            // lies close to X; for z (0,0,1) this gives (0,-1,0).
            if (!xp.Unitize())
                xp = Math.Abs(z.X) < 0.9 ? Vector3d.CrossProduct(Vector3d.XAxis, z) : Vector3d.CrossProduct(Vector3d.YAxis, z);
            xp.Unitize();
            // z × xp gives a right-handed frame whose normal is the stored axis.
            Vector3d y = Vector3d.CrossProduct(z, xp);
            // A missing location places the plane at the world origin.
            return new Plane(mLocation == null ? Point3d.Origin : mLocation.Location, xp, y);
        }
        protected override string BuildStringSTEP(ReleaseVersion release)
        {
            // Attribute order is location, axis, reference direction; an absent link is written by
            // LinkToString.
            return base.BuildStringSTEP(release) + "," + ParserSTEP.LinkToString(mAxis) + "," + ParserSTEP.LinkToString(mRefDirection);
        }
        internal override void ReadStepAttributes(string str, ref int pos, ReleaseVersion release, int len, ConcurrentDictionary<int, BaseClassIfc> dictionary)
        {
            base.ReadStepAttributes(str, ref pos, release, len, dictionary);
            mAxis = Lookup<IfcDirection>(dictionary, ParserSTEP.StripLink(str, ref pos, len));
            mRefDirection = Lookup<IfcDirection>(dictionary, ParserSTEP.StripLink(str, ref pos, len));
        }
    }
    [Serializable]
    public class IfcAxis2Placement2D : IfcPlacement, IfcAxis2Placement
    {
        internal IfcDirection mRefDirection;
        public IfcDirection RefDirection { get { return mRefDirection; } set { mRefDirection = value; } }
        internal IfcAxis2Placement2D() : base() { }
        internal IfcAxis2Placement2D(DatabaseIfc db, IfcAxis2Placement2D p, DuplicateOptions options) : base(db, p, options)
        {
            if (p.mRefDirection != null)
                mRefDirection = db.Factory.Duplicate(p.mRefDirection);
        }
        /// <summary>
        /// The location is created as a 2D point. A reference direction is stored only when the
        /// normalised x component differs from 1 by more than the squared angle tolerance, so a
        /// zero vector or one along +X stores none. For example, (3,4) has length 5 and is stored
        /// as (0.6, 0.8).
        /// </summary>
        public IfcAxis2Placement2D(DatabaseIfc db, Point2d origin, Vector2d xAxis) : base(db)
        {
            mLocation = new IfcCartesianPoint(db, origin.X, origin.Y);
            double length = Math.Sqrt(xAxis.X * xAxis.X + xAxis.Y * xAxis.Y);
            if (length > 0 && Math.Abs(xAxis.X / length - 1) > db.ToleranceAngleRadians * db.ToleranceAngleRadians)
                mRefDirection = new IfcDirection(db, xAxis.X / length, xAxis.Y / length);
        }
        public Plane Plane()
        {
            Vector3d x = mRefDirection == null ? Vector3d.XAxis : mRefDirection.Vector;
            // Any Z component is dropped; if nothing remains, X is used.
            x = new Vector3d(x.X, x.Y, 0);
            if (!x.Unitize())
                x = Vector3d.XAxis;
            Point3d origin = mLocation == null ? Point3d.Origin : mLocation.Location;
            // The origin is flattened to Z 0, and Z × x turns x a quarter turn counterclockwise to
            // give the y axis.
            return new Plane(new Point3d(origin.X, origin.Y, 0), x, Vector3d.CrossProduct(Vector3d.ZAxis, x));
        }
        protected override string BuildStringSTEP(ReleaseVersion release) { return base.BuildStringSTEP(release) + "," + ParserSTEP.LinkToString(mRefDirection); }
        internal override void ReadStepAttributes(string str, ref int pos, ReleaseVersion release, int len, ConcurrentDictionary<int, BaseClassIfc> dictionary)
        {
            base.ReadStepAttributes(str, ref pos, release, len, dictionary);
            mRefDirection = Lookup<IfcDirection>(dictionary, ParserSTEP.StripLink(str, ref pos, len));
        }
    }
    [Serializable]
    public abstract class IfcCartesianPointList : IfcGeometricRepresentationItem
    {
        protected IfcCartesianPointList() : base() { }
        protected IfcCartesianPointList(DatabaseIfc db) : base(db) { }
        protected IfcCartesianPointList(DatabaseIfc db, IfcCartesianPointList l, DuplicateOptions options) : base(db, l, options) { }
    }
    [Serializable]
    public class IfcCartesianPointList2D : IfcCartesianPointList
    {
        /// <summary>
        /// Each tuple holds the X and Y of one point, in list order.
        /// </summary>
        internal List<Tuple<double, double>> mCoordList = new List<Tuple<double, double>>();
        public List<Tuple<double, double>> CoordList { get { return mCoordList; } }
        internal IfcCartesianPointList2D() : base() { }
        internal IfcCartesianPointList2D(DatabaseIfc db, IfcCartesianPointList2D l, DuplicateOptions options) : base(db, l, options) { mCoordList.AddRange(l.mCoordList); }
        protected override string BuildStringSTEP(ReleaseVersion release)
        {
            // Returns an empty string for releases earlier than IFC4.
            if (release < ReleaseVersion.IFC4)
                return "";
            return StepList(mCoordList.Select(x => StepDoubles(new double[] { x.Item1, x.Item2 })));
        }
        internal override void ReadStepAttributes(string str, ref int pos, ReleaseVersion release, int len, ConcurrentDictionary<int, BaseClassIfc> dictionary)
        {
            base.ReadStepAttributes(str, ref pos, release, len, dictionary);
            // Each element of the outer list is one point's own list of numbers, and it must hold
            // at least two, since xy[0] and xy[1] are read.
            foreach (string s in ParserSTEP.SplitList(ParserSTEP.StripField(str, ref pos, len)))
            {
                List<double> xy = ParseStepDoubles(s);
                mCoordList.Add(new Tuple<double, double>(xy[0], xy[1]));
            }
        }
    }
    [Serializable]
    public class IfcCartesianPointList3D : IfcCartesianPointList
    {
        internal List<Tuple<double, double, double>> mCoordList = new List<Tuple<double, double, double>>();
        public List<Tuple<double, double, double>> CoordList { get { return mCoordList; } }
        internal IfcCartesianPointList3D() : base() { }
        internal IfcCartesianPointList3D(DatabaseIfc db, IfcCartesianPointList3D l, DuplicateOptions options) : base(db, l, options) { mCoordList.AddRange(l.mCoordList); }
        /// <summary>
        /// Keeps X, Y and Z of every point in the given order.
        /// </summary>
        public IfcCartesianPointList3D(DatabaseIfc db, List<Point3d> points) : base(db)
        {
            mCoordList.AddRange(points.Select(p => new Tuple<double, double, double>(p.X, p.Y, p.Z)));
        }
        public List<Point3d> Points() { return mCoordList.ConvertAll(x => new Point3d(x.Item1, x.Item2, x.Item3)); }
        protected override string BuildStringSTEP(ReleaseVersion release)
        {
            if (release < ReleaseVersion.IFC4)
                return "";
            return StepList(mCoordList.Select(x => StepDoubles(new double[] { x.Item1, x.Item2, x.Item3 })));
        }
        internal override void ReadStepAttributes(string str, ref int pos, ReleaseVersion release, int len, ConcurrentDictionary<int, BaseClassIfc> dictionary)
        {
            base.ReadStepAttributes(str, ref pos, release, len, dictionary);
            foreach (string s in ParserSTEP.SplitList(ParserSTEP.StripField(str, ref pos, len)))
            {
                List<double> xyz = ParseStepDoubles(s);
                // A point given with only two numbers gets Z 0.
                mCoordList.Add(new Tuple<double, double, double>(xyz[0], xyz[1], xyz.Count > 2 ? xyz[2] : 0));
            }
        }
    }
    [Serializable]
    public abstract class IfcCurve : IfcGeometricRepresentationItem, IfcGeometricSetSelect
    {
        protected IfcCurve() : base() { }
        protected IfcCurve(DatabaseIfc db, IfcCurve c, DuplicateOptions options) : base(db, c, options) { }
        protected IfcCurve(DatabaseIfc db) : base(db) { }
        // Every curve becomes a polyline: exact for lines and polylines, and within the deviation
        // tolerance for anything else.
        public static IfcCurve getCurve(DatabaseIfc db, Curve curve, CurveContext context, List<int> genData)
        {
            // A null curve yields null rather than an entity.
            if (curve == null)
                return null;
            Polyline pl;
            // A curve that is already a polyline keeps its vertices exactly.
            if (curve.TryGetPolyline(out pl))
                return new IfcPolyline(db, pl, genData);
            // A linear curve becomes a two-point polyline from its start to its end.
            if (curve.IsLinear(context.Tolerance))
                return new IfcPolyline(db, new Line(curve.PointAtStart, curve.PointAtEnd), genData);
            // The larger of the two tolerances is used, so the deviation is never below the model
            // tolerance.
            double deviation = Math.Max(context.DeviationTolerance, context.Tolerance);
            pl = new Polyline();
            pl.Add(curve.PointAtStart);
            // Only the start point is added here; Subdivide appends the end of each span in order,
            // so points run from start to end without repeats.
            Subdivide(curve, curve.Domain.Min, curve.Domain.Max, deviation, 12, pl);
            return new IfcPolyline(db, pl, genData);
        }
        /// <summary>
        /// Spans are always split while depth is above 9, so the top call with depth 12 gives at
        /// least 8 spans. Below that a span is split only when its midpoint lies farther than
        /// deviation from the chord, and splitting stops at depth 0, so there are at most 4096
        /// spans.
        /// </summary>
        private static void Subdivide(Curve curve, double t0, double t1, double deviation, int depth, Polyline pl)
        {
            Point3d p0 = curve.PointAt(t0), p1 = curve.PointAt(t1);
            double tm = (t0 + t1) / 2;
            Point3d pm = curve.PointAt(tm);
            // ClosestPoint with true is limited to the segment, so the test measures distance to
            // the chord itself.
            if (depth > 0 && (depth > 9 || new Line(p0, p1).ClosestPoint(pm, true).DistanceTo(pm) > deviation))
            {
                Subdivide(curve, t0, tm, deviation, depth - 1, pl);
                Subdivide(curve, tm, t1, deviation, depth - 1, pl);
            }
            else
                pl.Add(p1);
        }
    }
    [Serializable]
    public abstract class IfcBoundedCurve : IfcCurve
    {
        protected IfcBoundedCurve() : base() { }
        protected IfcBoundedCurve(DatabaseIfc db, IfcBoundedCurve c, DuplicateOptions options) : base(db, c, options) { }
        protected IfcBoundedCurve(DatabaseIfc db) : base(db) { }
        /// <summary>
        /// The base returns null; subclasses that can build a Rhino curve override it.
        /// </summary>
        internal virtual Curve GenerateCurve(double tol) { return null; }
        /// <summary>
        /// Uses options.Tolerance for the curve.
        /// </summary>
        internal override GeometryBase GenerateGeometry(GeometryGenerateOptions options) { return GenerateCurve(options.Tolerance); }
    }
    [Serializable]
    public class IfcPolyline : IfcBoundedCurve
    {
        internal LIST<IfcCartesianPoint> mPoints = new LIST<IfcCartesianPoint>();
        public LIST<IfcCartesianPoint> Points { get { return mPoints; } }
        internal IfcPolyline() : base() { }
        /// <summary>
        /// Each point is duplicated into db, keeping the original order.
        /// </summary>
        internal IfcPolyline(DatabaseIfc db, IfcPolyline p, DuplicateOptions options) : base(db, p, options) { mPoints.AddRange(p.mPoints.ConvertAll(x => db.Factory.Duplicate(x))); }
        public IfcPolyline(DatabaseIfc db, Line line, List<int> genData) : base(db)
        {
            // Creates two new points, so genData gets the from and to point ids and then the
            // polyline's id.
            mPoints.Add(new IfcCartesianPoint(db, line.From, genData));
            mPoints.Add(new IfcCartesianPoint(db, line.To, genData));
            genData?.Add(StepId);
        }
        internal IfcPolyline(DatabaseIfc db, Polyline pl, List<int> genData) : base(db)
        {
            foreach (Point3d p in pl)
                mPoints.Add(new IfcCartesianPoint(db, p, genData));
            genData?.Add(StepId);
        }
        internal override Curve GenerateCurve(double tol)
        {
            // Fewer than two points yield no curve.
            if (mPoints.Count < 2)
                return null;
            return new PolylineCurve(new Polyline(mPoints.ConvertAll(x => x.Location)));
        }
        protected override List<T> Extract<T>(Type type)
        {
            List<T> result = base.Extract<T>(type);
            // The results gathered from each point are added after the base results.
            foreach (IfcCartesianPoint p in mPoints)
                result.AddRange(p.Extract<T>());
            return result;
        }
        protected override string BuildStringSTEP(ReleaseVersion release) { return ParserSTEP.ListLinksToString(mPoints); }
        internal override void ReadStepAttributes(string str, ref int pos, ReleaseVersion release, int len, ConcurrentDictionary<int, BaseClassIfc> dictionary)
        {
            base.ReadStepAttributes(str, ref pos, release, len, dictionary);
            // Ids are indexed straight from the dictionary, so an id not yet read throws, and an
            // entity that is not a point is stored as null.
            mPoints.AddRange(ParserSTEP.StripListLink(str, ref pos, len).ConvertAll(x => dictionary[x] as IfcCartesianPoint));
        }
    }
    [Serializable]
    public class IfcIndexedPolyCurve : IfcBoundedCurve
    {
        internal IfcCartesianPointList mPoints;
        // The segments are kept as read, so they are written back unchanged.
        internal string mSegments = "$", mSelfIntersect = "$";
        public IfcCartesianPointList Points { get { return mPoints; } set { mPoints = value; } }
        internal IfcIndexedPolyCurve() : base() { }
        internal IfcIndexedPolyCurve(DatabaseIfc db, IfcIndexedPolyCurve c, DuplicateOptions options) : base(db, c, options)
        {
            // The point list is duplicated into db, while the segment and self-intersection text
            // is copied as it is.
            mPoints = db.Factory.Duplicate(c.mPoints);
            mSegments = c.mSegments;
            mSelfIntersect = c.mSelfIntersect;
        }
        // The curve runs through the points in order; arc segments are taken as their chords.
        internal override Curve GenerateCurve(double tol)
        {
            List<Point3d> pts = null;
            // A 3D list is used directly, a 2D list is lifted to Z 0, and any other or missing
            // list gives null.
            if (mPoints is IfcCartesianPointList3D list3d)
                pts = list3d.Points();
            else if (mPoints is IfcCartesianPointList2D list2d)
                pts = list2d.CoordList.ConvertAll(x => new Point3d(x.Item1, x.Item2, 0));
            if (pts == null || pts.Count < 2)
                return null;
            return new PolylineCurve(new Polyline(pts));
        }
        protected override string BuildStringSTEP(ReleaseVersion release)
        {
            if (release < ReleaseVersion.IFC4)
                return "";
            // Segments and the self-intersection flag are written back as their stored text, "$"
            // unless a file supplied them.
            return ParserSTEP.LinkToString(mPoints) + "," + mSegments + "," + mSelfIntersect;
        }
        internal override void ReadStepAttributes(string str, ref int pos, ReleaseVersion release, int len, ConcurrentDictionary<int, BaseClassIfc> dictionary)
        {
            base.ReadStepAttributes(str, ref pos, release, len, dictionary);
            mPoints = Lookup<IfcCartesianPointList>(dictionary, ParserSTEP.StripLink(str, ref pos, len));
            // The raw field text is kept without parsing, so ReadStepAttributes and
            // BuildStringSTEP pass it through unchanged.
            mSegments = ParserSTEP.StripField(str, ref pos, len);
            mSelfIntersect = ParserSTEP.StripField(str, ref pos, len);
        }
    }
}
