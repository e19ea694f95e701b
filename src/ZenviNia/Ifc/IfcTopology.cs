/*
 * The IFC topology chain runs vertex, edge, oriented edge, loop, face bound, face and shell, and
 * its geometry comes out as Rhino points, polylines, meshes and breps. Loops supply their corner
 * points through GetPoints. Face bounds add an orientation, and faces put their bounds outer first
 * to build planar breps or mesh faces. Edge curves share vertices through octrees keyed by
 * position, and their sense is worked out by comparing distances. Each class writes its STEP
 * fields after its base's fields and reads them back in the same order. Copies are made through
 * the target database's factory, and faces and bounds also read and write JSON and XML.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Newtonsoft.Json.Linq;
using Rhino.Geometry;
using ZenviNia.Geometry;
using ZenviNia.STEP;

namespace ZenviNia.Ifc
{
    [Serializable]
    public abstract class IfcTopologicalRepresentationItem : IfcRepresentationItem
    {
        protected IfcTopologicalRepresentationItem() : base() { }
        protected IfcTopologicalRepresentationItem(DatabaseIfc db, IfcTopologicalRepresentationItem item, DuplicateOptions options) : base(db, item, options) { }
        protected IfcTopologicalRepresentationItem(DatabaseIfc db) : base(db) { }
    }
    /// <summary>
    /// Provides the generic loop behaviour. Everything here is built on GetPoints, which returns
    /// null in this class, so a plain loop has no polyline, curve, lines or mesh face.
    /// </summary>
    [Serializable]
    public class IfcLoop : IfcTopologicalRepresentationItem
    {
        internal IfcLoop() : base() { }
        internal IfcLoop(DatabaseIfc db, IfcLoop l, DuplicateOptions options) : base(db, l, options) { }
        internal IfcLoop(DatabaseIfc db) : base(db) { }

        internal virtual List<Point3d> GetPoints(double tol) { return null; }
        /// <summary>
        /// Needs at least two points. The result is closed by repeating the first point, so three
        /// corners give a four-point polyline.
        /// </summary>
        internal virtual Polyline Polyline(double tol)
        {
            List<Point3d> pts = GetPoints(tol);
            if (pts == null || pts.Count < 2)
                return null;
            Polyline pl = new Polyline(pts);
            pl.Add(pts[0]);
            return pl;
        }
        /// <summary>
        /// The curve is the closed polyline, so a loop with too few points gives null geometry.
        /// </summary>
        internal virtual Curve ToCurve(double tol)
        {
            Polyline pl = Polyline(tol);
            return pl == null ? null : new PolylineCurve(pl);
        }
        /// <summary>
        /// The lines wrap around through the modulo. Three points a, b and c give ab, bc and ca,
        /// and a single point gives one line of zero length.
        /// </summary>
        internal virtual List<Line> GetLines(double tol)
        {
            List<Line> lines = new List<Line>();
            List<Point3d> pts = GetPoints(tol);
            if (pts != null)
            {
                for (int i = 0; i < pts.Count; i++)
                    lines.Add(new Line(pts[i], pts[(i + 1) % pts.Count]));
            }
            return lines;
        }
        /// <summary>
        /// Each line becomes a straight segment curve, so the result is never null, though it can
        /// be empty.
        /// </summary>
        internal virtual Curve[] GetSegments(double tol) { return GetLines(tol).ConvertAll(x => (Curve)new LineCurve(x.From, x.To)).ToArray(); }
        /// <summary>
        /// Adds the loop as one mesh face when it has three or four distinct corners. Positions
        /// already in the octree reuse their vertex.
        /// </summary>
        internal virtual bool TryAddToMesh(Mesh mesh, NodeOctree octree, double tol)
        {
            List<Point3d> pts = GetPoints(tol);
            if (pts == null)
                return false;
            List<int> ids = new List<int>();
            foreach (Point3d p in pts)
            {
                // A position within tolerance of a known vertex reuses that index. Otherwise a new
                // vertex is added to both the mesh and the octree.
                TreeNode<int, PointLocation> node = octree.FindEqual(p);
                int id;
                if (node != null)
                    id = node.Index;
                else
                {
                    id = mesh.Vertices.Count;
                    mesh.Vertices.Add(p);
                    octree.Add(id, p);
                }
                // A repeated index is dropped. A square whose first corner is listed again at the
                // end still gives four ids.
                if (!ids.Contains(id))
                    ids.Add(id);
            }
            // Only triangles and quads can become a single mesh face. Other counts return false so
            // the caller can take another route, while vertices already added stay in the mesh and
            // the octree.
            if (ids.Count == 3)
                mesh.Faces.AddFace(ids[0], ids[1], ids[2]);
            else if (ids.Count == 4)
                mesh.Faces.AddFace(ids[0], ids[1], ids[2], ids[3]);
            else
                return false;
            return true;
        }
        // A loop holding no points of its own has nothing to merge.
        internal virtual void MergeDuplicatePoints(NodeOctree octree) { }
        /// <summary>
        /// The geometry of a loop is its closed polyline curve.
        /// </summary>
        internal override GeometryBase GenerateGeometry(GeometryGenerateOptions options) { return ToCurve(options.Tolerance); }
        /// <summary>
        /// The box is made from the loop's points. A loop with no points gives BoundingBox.Empty.
        /// </summary>
        public override BoundingBox GetBoundingBox(bool accurate, double tol)
        {
            BoundingBox box = BoundingBox.Empty;
            List<Point3d> pts = GetPoints(tol);
            if (pts != null)
            {
                foreach (Point3d p in pts)
                    box.Union(p);
            }
            return box;
        }
    }
    [Serializable]
    public class IfcEdgeLoop : IfcLoop
    {
        /// <summary>
        /// The edges are listed in the order they are walked around the loop.
        /// </summary>
        internal LIST<IfcOrientedEdge> mEdgeList = new LIST<IfcOrientedEdge>();
        public LIST<IfcOrientedEdge> EdgeList { get { return mEdgeList; } }
        internal IfcEdgeLoop() : base() { }
        internal IfcEdgeLoop(DatabaseIfc db, IfcEdgeLoop l, DuplicateOptions options) : base(db, l, options) { mEdgeList.AddRange(l.mEdgeList.ConvertAll(x => db.Factory.Duplicate(x))); }
        /// <summary>
        /// The database comes from the first edge, so the list must not be empty.
        /// </summary>
        public IfcEdgeLoop(List<IfcOrientedEdge> edges) : base(edges[0].Database) { mEdgeList.AddRange(edges); }

        /// <summary>
        /// Each edge gives its start point. Taken around the loop, these are the corners in order.
        /// </summary>
        internal override List<Point3d> GetPoints(double tol)
        {
            List<Point3d> pts = new List<Point3d>();
            foreach (IfcOrientedEdge edge in mEdgeList)
            {
                // EdgeStart of an oriented edge already follows its orientation. A vertex that is
                // not a Cartesian point is skipped.
                IfcCartesianPoint cp = (edge.EdgeStart as IfcVertexPoint)?.VertexGeometry as IfcCartesianPoint;
                if (cp != null)
                    pts.Add(cp.Location);
            }
            // null, not an empty list, signals that no corners were found, as the base-class
            // callers check.
            return pts.Count == 0 ? null : pts;
        }
        /// <summary>
        /// Gives the real edge curves where there are any and straight lines elsewhere, each
        /// running from its oriented start to its end.
        /// </summary>
        internal override Curve[] GetSegments(double tol)
        {
            List<Curve> segments = new List<Curve>();
            foreach (IfcOrientedEdge edge in mEdgeList)
            {
                IfcCartesianPoint start = (edge.EdgeStart as IfcVertexPoint)?.VertexGeometry as IfcCartesianPoint, end = (edge.EdgeEnd as IfcVertexPoint)?.VertexGeometry as IfcCartesianPoint;
                // An edge missing either Cartesian end point gives no segment at all.
                if (start == null || end == null)
                    continue;
                // The curve comes from the underlying edge only when that edge is an edge curve
                // with a bounded geometry.
                Curve c = ((edge.EdgeElement as IfcEdgeCurve)?.EdgeGeometry as IfcBoundedCurve)?.GenerateCurve(tol);
                if (c == null)
                    c = new LineCurve(start.Location, end.Location);
                else if (c.PointAtStart.DistanceTo(start.Location) > c.PointAtEnd.DistanceTo(start.Location))
                    c.Reverse();
                segments.Add(c);
            }
            return segments.ToArray();
        }
        protected override List<T> Extract<T>(Type type)
        {
            List<T> result = base.Extract<T>(type);
            foreach (IfcOrientedEdge edge in mEdgeList)
                result.AddRange(edge.Extract<T>());
            return result;
        }
        /// <summary>
        /// Written as the list of references to the oriented edges.
        /// </summary>
        protected override string BuildStringSTEP(ReleaseVersion release) { return ParserSTEP.ListLinksToString(mEdgeList); }
        internal override void ReadStepAttributes(string str, ref int pos, ReleaseVersion release, int len, ConcurrentDictionary<int, BaseClassIfc> dictionary)
        {
            base.ReadStepAttributes(str, ref pos, release, len, dictionary);
            // The edges are looked up by id. An entity of another type is added as null.
            mEdgeList.AddRange(ParserSTEP.StripListLink(str, ref pos, len).ConvertAll(x => dictionary[x] as IfcOrientedEdge));
        }
    }
    [Serializable]
    public class IfcVertex : IfcTopologicalRepresentationItem
    {
        internal IfcVertex() : base() { }
        internal IfcVertex(DatabaseIfc db, IfcVertex v, DuplicateOptions options) : base(db, v, options) { }
        protected IfcVertex(DatabaseIfc db) : base(db) { }
    }
    /// <summary>
    /// Ties a topological vertex to a point geometry.
    /// </summary>
    [Serializable]
    public class IfcVertexPoint : IfcVertex
    {
        internal IfcPoint mVertexGeometry;
        public IfcPoint VertexGeometry { get { return mVertexGeometry; } set { mVertexGeometry = value; } }
        internal IfcVertexPoint() : base() { }
        internal IfcVertexPoint(DatabaseIfc db, IfcVertexPoint v, DuplicateOptions options) : base(db, v, options) { mVertexGeometry = db.Factory.Duplicate(v.mVertexGeometry); }
        public IfcVertexPoint(IfcPoint point) : base(point.Database) { mVertexGeometry = point; }
        /// <summary>
        /// Creates the Cartesian point as well. When genData is given, the new vertex's step id is
        /// added to it.
        /// </summary>
        public IfcVertexPoint(DatabaseIfc db, Point3d point, List<int> genData) : this(new IfcCartesianPoint(db, point, genData)) { genData?.Add(StepId); }
        /// <summary>
        /// Only Cartesian points have a location. Anything else gives Point3d.Unset, which callers
        /// check with IsValid.
        /// </summary>
        internal Point3d Location { get { IfcCartesianPoint cp = mVertexGeometry as IfcCartesianPoint; return cp == null ? Point3d.Unset : cp.Location; } }
        protected override List<T> Extract<T>(Type type)
        {
            List<T> result = base.Extract<T>(type);
            if (mVertexGeometry != null)
                result.AddRange(mVertexGeometry.Extract<T>());
            return result;
        }
        protected override string BuildStringSTEP(ReleaseVersion release) { return ParserSTEP.LinkToString(mVertexGeometry); }
        internal override void ReadStepAttributes(string str, ref int pos, ReleaseVersion release, int len, ConcurrentDictionary<int, BaseClassIfc> dictionary)
        {
            base.ReadStepAttributes(str, ref pos, release, len, dictionary);
            mVertexGeometry = Lookup<IfcPoint>(dictionary, ParserSTEP.StripLink(str, ref pos, len));
        }
    }
    /// <summary>
    /// Holds a start vertex and an end vertex. Subclasses add geometry or orientation on top.
    /// </summary>
    [Serializable]
    public class IfcEdge : IfcTopologicalRepresentationItem
    {
        internal IfcVertex mEdgeStart, mEdgeEnd;
        public virtual IfcVertex EdgeStart { get { return mEdgeStart; } set { mEdgeStart = value; } }
        public virtual IfcVertex EdgeEnd { get { return mEdgeEnd; } set { mEdgeEnd = value; } }
        internal IfcEdge() : base() { }
        /// <summary>
        /// Each vertex is copied only when present, so an edge without vertices copies without
        /// them.
        /// </summary>
        internal IfcEdge(DatabaseIfc db, IfcEdge e, DuplicateOptions options) : base(db, e, options)
        {
            if (e.mEdgeStart != null)
                mEdgeStart = db.Factory.Duplicate(e.mEdgeStart);
            if (e.mEdgeEnd != null)
                mEdgeEnd = db.Factory.Duplicate(e.mEdgeEnd);
        }
        protected IfcEdge(DatabaseIfc db) : base(db) { }
        public IfcEdge(IfcVertexPoint start, IfcVertexPoint end) : base(start.Database) { mEdgeStart = start; mEdgeEnd = end; }
        protected override List<T> Extract<T>(Type type)
        {
            List<T> result = base.Extract<T>(type);
            if (mEdgeStart != null)
                result.AddRange(mEdgeStart.Extract<T>());
            if (mEdgeEnd != null)
                result.AddRange(mEdgeEnd.Extract<T>());
            return result;
        }
        /// <summary>
        /// Writes the two vertex references in the order start, end.
        /// </summary>
        protected override string BuildStringSTEP(ReleaseVersion release) { return ParserSTEP.LinkToString(mEdgeStart) + "," + ParserSTEP.LinkToString(mEdgeEnd); }
        internal override void ReadStepAttributes(string str, ref int pos, ReleaseVersion release, int len, ConcurrentDictionary<int, BaseClassIfc> dictionary)
        {
            base.ReadStepAttributes(str, ref pos, release, len, dictionary);
            // Oriented edges write "*" here; those fields stay empty.
            mEdgeStart = Lookup<IfcVertex>(dictionary, ParserSTEP.ParseLink(ParserSTEP.StripField(str, ref pos, len)));
            // The end vertex field is read the same way as the start.
            mEdgeEnd = Lookup<IfcVertex>(dictionary, ParserSTEP.ParseLink(ParserSTEP.StripField(str, ref pos, len)));
        }
    }
    [Serializable]
    public class IfcEdgeCurve : IfcEdge
    {
        /// <summary>
        /// This is the curve that carries the edge. mSameSense tells whether it runs from the
        /// edge's start to its end.
        /// </summary>
        internal IfcCurve mEdgeGeometry;
        internal bool mSameSense = true;
        public IfcCurve EdgeGeometry { get { return mEdgeGeometry; } set { mEdgeGeometry = value; } }
        public bool SameSense { get { return mSameSense; } set { mSameSense = value; } }
        internal IfcEdgeCurve() : base() { }
        internal IfcEdgeCurve(DatabaseIfc db, IfcEdgeCurve e, DuplicateOptions options) : base(db, e, options) { mEdgeGeometry = db.Factory.Duplicate(e.mEdgeGeometry); mSameSense = e.mSameSense; }
        /// <summary>
        /// Converts the Rhino curve into an IFC curve and works out its sense from the start
        /// vertex.
        /// </summary>
        public IfcEdgeCurve(IfcVertexPoint start, IfcVertexPoint end, Curve curve, CurveContext options, List<int> genData) : base(start, end)
        {
            mEdgeGeometry = IfcCurve.getCurve(Database, curve, options, genData);
            Point3d s = start.Location;
            // The sense is true when the curve starts nearer the start vertex than it ends. A
            // curve from (0,0,0) to (5,0,0) with start vertex (5,0,0) gives false. With no valid
            // start location the sense stays true.
            mSameSense = !s.IsValid || curve.PointAtStart.DistanceTo(s) <= curve.PointAtEnd.DistanceTo(s);
            // genData collects the step ids of created entities. This edge is added after its
            // curve.
            genData?.Add(StepId);
        }
        // Vertices are shared through vertexTree (tags are step ids of vertex points); an edge whose
        // midpoint is already in edgeTree is reused.
        internal static IfcEdgeCurve Create(DatabaseIfc db, Curve curve, NodeOctree vertexTree, bool sameSense, double tol, double angTol, NodeOctree edgeTree, List<int> genData)
        {
            // The midpoint of the parameter domain is the key for reuse, so two curves with the
            // same midpoint within tolerance count as one edge.
            Point3d mid = curve.PointAt(curve.Domain.Mid);
            TreeNode<int, PointLocation> node = edgeTree.FindEqual(mid);
            if (node != null)
            {
                // A tag that does not resolve to an edge curve falls through, and a new edge is
                // created.
                IfcEdgeCurve existing = db[node.Index] as IfcEdgeCurve;
                if (existing != null)
                    return existing;
            }
            // When sameSense is false the start and end points are swapped, so the start vertex
            // sits at the curve's end.
            IfcVertexPoint start = vertex(db, sameSense ? curve.PointAtStart : curve.PointAtEnd, vertexTree, genData);
            IfcVertexPoint end = vertex(db, sameSense ? curve.PointAtEnd : curve.PointAtStart, vertexTree, genData);
            // The constructor works out the sense again by distance. With swapped vertices on an
            // open curve that gives false.
            IfcEdgeCurve edge = new IfcEdgeCurve(start, end, curve, new CurveContext(tol, tol, angTol), genData);
            // The midpoint is stored with the new edge's step id, so later calls for the same
            // curve return this edge.
            edgeTree.Add(edge.StepId, mid);
            return edge;
        }
        /// <summary>
        /// Returns the vertex point at this position from the tree, or creates one and records it
        /// there.
        /// </summary>
        private static IfcVertexPoint vertex(DatabaseIfc db, Point3d point, NodeOctree vertexTree, List<int> genData)
        {
            TreeNode<int, PointLocation> node = vertexTree.FindEqual(point);
            // The tag is looked up in the database. A tag that is not a vertex point counts as not
            // found.
            IfcVertexPoint vertex = node == null ? null : db[node.Index] as IfcVertexPoint;
            if (vertex == null)
            {
                // The new vertex is added under its own step id, which becomes the tag later
                // lookups resolve.
                vertex = new IfcVertexPoint(db, point, genData);
                vertexTree.Add(vertex.StepId, point);
            }
            return vertex;
        }
        protected override List<T> Extract<T>(Type type)
        {
            List<T> result = base.Extract<T>(type);
            if (mEdgeGeometry != null)
                result.AddRange(mEdgeGeometry.Extract<T>());
            return result;
        }
        protected override string BuildStringSTEP(ReleaseVersion release)
        {
            // After the two vertex references come the curve reference and the sense flag.
            return base.BuildStringSTEP(release) + "," + ParserSTEP.LinkToString(mEdgeGeometry) + "," + ParserSTEP.BoolToString(mSameSense);
        }
        internal override void ReadStepAttributes(string str, ref int pos, ReleaseVersion release, int len, ConcurrentDictionary<int, BaseClassIfc> dictionary)
        {
            base.ReadStepAttributes(str, ref pos, release, len, dictionary);
            mEdgeGeometry = Lookup<IfcCurve>(dictionary, ParserSTEP.StripLink(str, ref pos, len));
            // The sense is read after the curve reference, in the order the writer puts them out.
            mSameSense = ParserSTEP.StripBool(str, ref pos, len);
        }
    }
    /// <summary>
    /// Refers to an edge element and may traverse it backwards. Its own start and end are derived
    /// from that element and never stored.
    /// </summary>
    [Serializable]
    public class IfcOrientedEdge : IfcEdge
    {
        internal IfcEdge mEdgeElement;
        internal bool mOrientation = true;
        public IfcEdge EdgeElement { get { return mEdgeElement; } set { mEdgeElement = value; } }
        public bool Orientation { get { return mOrientation; } set { mOrientation = value; } }
        /// <summary>
        /// With orientation false the start and end of the element are swapped, so walking a loop
        /// always runs start to end.
        /// </summary>
        public override IfcVertex EdgeStart { get { return mEdgeElement == null ? null : (mOrientation ? mEdgeElement.EdgeStart : mEdgeElement.EdgeEnd); } }
        public override IfcVertex EdgeEnd { get { return mEdgeElement == null ? null : (mOrientation ? mEdgeElement.EdgeEnd : mEdgeElement.EdgeStart); } }
        internal IfcOrientedEdge() : base() { }
        internal IfcOrientedEdge(DatabaseIfc db, IfcOrientedEdge e, DuplicateOptions options) : base(db, e, options) { mEdgeElement = db.Factory.Duplicate(e.mEdgeElement); mOrientation = e.mOrientation; }
        public IfcOrientedEdge(IfcEdge edge, bool orientation) : base(edge.Database) { mEdgeElement = edge; mOrientation = orientation; }
        protected override List<T> Extract<T>(Type type)
        {
            List<T> result = base.Extract<T>(type);
            if (mEdgeElement != null)
                result.AddRange(mEdgeElement.Extract<T>());
            return result;
        }
        /// <summary>
        /// The "*" fields mark the start and end as derived. Only the element and the orientation
        /// are stored.
        /// </summary>
        protected override string BuildStringSTEP(ReleaseVersion release) { return "*,*," + ParserSTEP.LinkToString(mEdgeElement) + "," + ParserSTEP.BoolToString(mOrientation); }
        internal override void ReadStepAttributes(string str, ref int pos, ReleaseVersion release, int len, ConcurrentDictionary<int, BaseClassIfc> dictionary)
        {
            base.ReadStepAttributes(str, ref pos, release, len, dictionary);
            // The two "*" fields have already been read by the base reader, which leaves the
            // stored vertices empty.
            mEdgeElement = Lookup<IfcEdge>(dictionary, ParserSTEP.StripLink(str, ref pos, len));
            mOrientation = ParserSTEP.StripBool(str, ref pos, len);
        }
    }
    /// <summary>
    /// Joins a loop to a face, with an orientation flag telling whether the loop is used as stored
    /// or reversed.
    /// </summary>
    [Serializable]
    public class IfcFaceBound : IfcTopologicalRepresentationItem
    {
        internal IfcLoop mBound;
        internal bool mOrientation = true;
        public IfcLoop Bound { get { return mBound; } set { mBound = value; } }
        public bool Orientation { get { return mOrientation; } set { mOrientation = value; } }
        internal IfcFaceBound() : base() { }
        internal IfcFaceBound(DatabaseIfc db, IfcFaceBound b, DuplicateOptions options) : base(db, b, options) { mBound = db.Factory.Duplicate(b.mBound); mOrientation = b.mOrientation; }
        public IfcFaceBound(IfcLoop loop, bool orientation) : base(loop.Database) { mBound = loop; mOrientation = orientation; }
        /// <summary>
        /// Builds a poly loop from the polyline, with positions shared through the octree.
        /// Orientation is true, and the bound's step id is added to genData after the loop's.
        /// </summary>
        internal IfcFaceBound(DatabaseIfc db, Polyline pl, NodeOctree octree, List<int> genData) : this(new IfcPolyLoop(db, pl, octree, genData), true) { genData?.Add(StepId); }

        public override BoundingBox GetBoundingBox(bool accurate, double tol) { return mBound == null ? BoundingBox.Empty : mBound.GetBoundingBox(accurate, tol); }
        public override BoundingBox GetBoundingBox(Plane plane, bool accurate, double tol) { return mBound == null ? BoundingBox.Empty : mBound.GetBoundingBox(plane, accurate, tol); }
        /// <summary>
        /// A bound passes on its loop's step id, so it is reported by the loop it wraps.
        /// </summary>
        internal override int GetStepId() { return mBound == null ? StepId : mBound.GetStepId(); }
        internal override bool IsEquivalentTo(BaseClassIfc item, double tolerance)
        {
            IfcFaceBound b = item as IfcFaceBound;
            // A bound must have the same type as this one. An outer bound is never equivalent to a
            // plain bound, even with the same loop.
            if (b == null || b.GetType() != GetType() || b.mOrientation != mOrientation)
                return false;
            // Both loops missing counts as a match. One missing, or two loops that are not
            // equivalent, does not.
            if (mBound == null ? b.mBound != null : (b.mBound == null || !mBound.IsEquivalentTo(b.mBound, tolerance)))
                return false;
            return base.IsEquivalentTo(item, tolerance);
        }
        protected override List<T> Extract<T>(Type type)
        {
            List<T> result = base.Extract<T>(type);
            if (mBound != null)
                result.AddRange(mBound.Extract<T>());
            return result;
        }
        protected override bool DisposeWorker(bool children)
        {
            // The loop belongs to the bound, so a disposal that includes children disposes the
            // loop first.
            if (children && mBound != null)
                mBound.Dispose(children);
            return base.DisposeWorker(children);
        }
        protected override string BuildStringSTEP(ReleaseVersion release) { return ParserSTEP.LinkToString(mBound) + "," + ParserSTEP.BoolToString(mOrientation); }
        internal override void ReadStepAttributes(string str, ref int pos, ReleaseVersion release, int len, ConcurrentDictionary<int, BaseClassIfc> dictionary)
        {
            base.ReadStepAttributes(str, ref pos, release, len, dictionary);
            mBound = Lookup<IfcLoop>(dictionary, ParserSTEP.StripLink(str, ref pos, len));
            mOrientation = ParserSTEP.StripBool(str, ref pos, len);
        }
        internal override void ParseJSON(JObject obj)
        {
            base.ParseJSON(obj);
            // The key is matched without regard to case. An absent or non-object Bound leaves the
            // current loop unchanged.
            JObject bound = obj.GetValue("Bound", StringComparison.InvariantCultureIgnoreCase) as JObject;
            if (bound != null)
                mBound = Database.ParseJObject<IfcLoop>(bound);
            JToken orientation = obj.GetValue("Orientation", StringComparison.InvariantCultureIgnoreCase);
            // An absent Orientation keeps the default, true.
            if (orientation != null)
                mOrientation = orientation.Value<bool>();
        }
        protected override void setJSON(JObject obj, BaseClassIfc host, SetJsonOptions options)
        {
            base.setJSON(obj, host, options);
            if (mBound != null)
                obj["Bound"] = mBound.getJson(this, options);
            // Orientation is always written, even when no bound is present.
            obj["Orientation"] = mOrientation;
        }
        internal override void ParseXml(XmlElement xml)
        {
            base.ParseXml(xml);
            // Orientation is read from an attribute. bool.Parse accepts only text such as "true"
            // or "false".
            if (xml.HasAttribute("Orientation"))
                mOrientation = bool.Parse(xml.GetAttribute("Orientation"));
            foreach (XmlNode child in xml.ChildNodes)
            {
                // The loop is the first child element inside a Bound element.
                if (string.Compare(child.Name, "Bound") == 0 && child.FirstChild is XmlElement loop)
                    mBound = Database.ParseXml<IfcLoop>(loop);
            }
        }
        internal override void WriteXml(XmlElement xml, BaseClassIfc host, Dictionary<string, XmlElement> processed)
        {
            base.WriteXml(xml, host, processed);
            // The orientation is written as lower-case text so that ParseXml reads it back.
            xml.SetAttribute("Orientation", mOrientation ? "true" : "false");
            if (mBound != null)
            {
                // The loop sits inside a Bound element, matching what ParseXml looks for.
                XmlElement element = xml.OwnerDocument.CreateElement("Bound", Database.mXmlNamespace);
                xml.AppendChild(element);
                element.AppendChild(mBound.getXML(xml.OwnerDocument, "", this, processed));
            }
        }
    }
    /// <summary>
    /// Marks the outer boundary of a face. GetBounds puts bounds of this type first.
    /// </summary>
    [Serializable]
    public class IfcFaceOuterBound : IfcFaceBound
    {
        internal IfcFaceOuterBound() : base() { }
        internal IfcFaceOuterBound(DatabaseIfc db, IfcFaceOuterBound b, DuplicateOptions options) : base(db, b, options) { }
        public IfcFaceOuterBound(IfcLoop loop, bool orientation) : base(loop, orientation) { }
        internal IfcFaceOuterBound(DatabaseIfc db, Polyline pl, NodeOctree octree, List<int> genData) : base(db, pl, octree, genData) { }
    }
    /// <summary>
    /// A face bounded by one outer bound and any number of inner bounds, kept as a set.
    /// </summary>
    [Serializable]
    public class IfcFace : IfcTopologicalRepresentationItem
    {
        internal SET<IfcFaceBound> mBounds = new SET<IfcFaceBound>();
        public SET<IfcFaceBound> Bounds { get { return mBounds; } }
        internal IfcFace() : base() { }
        internal IfcFace(DatabaseIfc db, IfcFace f, DuplicateOptions options) : base(db, f, options) { mBounds.AddRange(f.mBounds.ConvertAll(x => db.Factory.Duplicate(x))); }
        public IfcFace(IfcFaceBound bound) : base(bound.Database) { mBounds.Add(bound); }
        /// <summary>
        /// The database comes from the first bound, so the list must not be empty.
        /// </summary>
        public IfcFace(List<IfcFaceBound> bounds) : base(bounds[0].Database) { mBounds.AddRange(bounds); }

        // The outer bound comes first.
        public List<IfcFaceBound> GetBounds()
        {
            // The remaining bounds keep the order the set enumerates them in.
            List<IfcFaceBound> bounds = mBounds.Where(x => x is IfcFaceOuterBound).ToList();
            bounds.AddRange(mBounds.Where(x => !(x is IfcFaceOuterBound)));
            return bounds;
        }
        // Closed polylines of the bounds, outer first, each turned by its orientation.
        private List<Polyline> loopPolylines(double tol)
        {
            List<Polyline> loops = new List<Polyline>();
            foreach (IfcFaceBound bound in GetBounds())
            {
                Polyline pl = bound.Bound?.Polyline(tol);
                // A closed triangle has four points, the first one repeated. Anything shorter has
                // no area and is skipped.
                if (pl == null || pl.Count < 4)
                    continue;
                // A bound with orientation false has its loop traversed in reverse, so the winding
                // follows the face.
                if (!bound.Orientation)
                    pl.Reverse();
                loops.Add(pl);
            }
            return loops;
        }
        /// <summary>
        /// Returns the corner points of every bound lazily, in set order, not outer first. Bounds
        /// without points add nothing.
        /// </summary>
        internal IEnumerable<Point3d> GetVertices(double tol)
        {
            foreach (IfcFaceBound bound in mBounds)
            {
                List<Point3d> pts = bound.Bound?.GetPoints(tol);
                if (pts != null)
                {
                    foreach (Point3d p in pts)
                        yield return p;
                }
            }
        }
        /// <summary>
        /// Each loop first merges its points against the shared octree and then optimizes its own
        /// geometry.
        /// </summary>
        internal void Optimize(GeometryOptimizeOptions options, NodeOctree octree)
        {
            foreach (IfcFaceBound bound in mBounds)
            {
                if (bound.Bound == null)
                    continue;
                bound.Bound.MergeDuplicatePoints(octree);
                bound.Bound.OptimizeGeometryWorker(options);
            }
        }
        internal bool AddToMesh(Mesh mesh, double tol, NodeOctree octree)
        {
            // A single bound used as stored can try the direct triangle or quad path. A reversed
            // bound would need its winding flipped, so it skips this path.
            if (mBounds.Count == 1)
            {
                IfcFaceBound bound = mBounds.First();
                if (bound.Orientation && bound.Bound != null && bound.Bound.TryAddToMesh(mesh, octree, tol))
                    return true;
            }
            // Otherwise the face is built from its closed, oriented polylines with the outer one
            // first.
            List<Polyline> loops = loopPolylines(tol);
            if (loops.Count == 0)
                return false;
            Plane plane = CurveApproximator.GetPlane(loops[0], tol);
            // The plane is fitted to the outer loop. With no valid plane the face adds nothing and
            // returns false.
            if (!plane.IsValid)
                return false;
            Brep[] breps = BrepBuilder.CreatePlanarBreps(loops, tol);
            string err = "";
            // Every vertex of the brep is not forced into the mesh, and PlanarTolerance is set to
            // the model tolerance.
            MeshBuilder.AddBrep(breps == null || breps.Length == 0 ? null : breps[0], plane, loops.SelectMany(x => x), loops, octree, new MeshBuilder.PlanarizeOptions(tol) { PlanarTolerance = tol, useEveryBrepVertex = false }, ref mesh, ref err);
            return true;
        }
        // A planar brep of the face: triangles and quads from their corners, other outlines and
        // faces with holes through planar breps of their loops.
        internal Brep Clipped(GeometryGenerateOptions options)
        {
            double tol = options.Tolerance;
            List<Polyline> loops = loopPolylines(tol);
            if (loops.Count == 0)
                return null;
            Polyline outer = loops[0];
            // A closed triangle has four points, so its three corners form the brep.
            if (loops.Count == 1 && outer.Count == 4)
                return Brep.CreateFromCornerPoints(outer[0], outer[1], outer[2], tol);
            // A closed quad has five points, and its four corners form the brep.
            if (loops.Count == 1 && outer.Count == 5)
                return Brep.CreateFromCornerPoints(outer[0], outer[1], outer[2], outer[3], tol);
            // Other outlines, and any face with holes, use the first planar brep built from all
            // the loops. null comes back when none is built.
            Brep[] breps = BrepBuilder.CreatePlanarBreps(loops, tol);
            return breps == null || breps.Length == 0 ? null : breps[0];
        }
        internal override Brep GenerateBrep(GeometryGenerateOptions options) { return Clipped(options); }
        public override BoundingBox GetBoundingBox(bool accurate, double tol)
        {
            BoundingBox box = BoundingBox.Empty;
            // The face's box is the union of its bounds' boxes. A face with no bounds gives
            // BoundingBox.Empty.
            foreach (IfcFaceBound bound in mBounds)
                box.Union(bound.GetBoundingBox(accurate, tol));
            return box;
        }
        public override BoundingBox GetBoundingBox(Plane plane, bool accurate, double tol)
        {
            BoundingBox box = BoundingBox.Empty;
            foreach (IfcFaceBound bound in mBounds)
                box.Union(bound.GetBoundingBox(plane, accurate, tol));
            return box;
        }
        internal override int GetStepId()
        {
            // The face is reported by the step id of its last bound, or by its own id when it has
            // no bounds.
            IfcFaceBound bound = mBounds.LastOrDefault();
            return bound == null ? StepId : bound.GetStepId();
        }
        internal override bool IsEquivalentTo(BaseClassIfc item, double tolerance)
        {
            IfcFace face = item as IfcFace;
            // Faces need the same number of bounds before any bound is compared.
            if (face == null || face.mBounds.Count != mBounds.Count)
                return false;
            List<IfcFaceBound> others = face.mBounds.ToList();
            foreach (IfcFaceBound bound in mBounds)
            {
                // Each matched bound is removed from the candidates, so bounds are paired one to
                // one. {A,A} does not match {A,B}.
                int index = others.FindIndex(x => bound.IsEquivalentTo(x, tolerance));
                if (index < 0)
                    return false;
                others.RemoveAt(index);
            }
            return base.IsEquivalentTo(item, tolerance);
        }
        protected override List<T> Extract<T>(Type type)
        {
            List<T> result = base.Extract<T>(type);
            foreach (IfcFaceBound bound in mBounds)
                result.AddRange(bound.Extract<T>());
            return result;
        }
        protected override bool DisposeWorker(bool children)
        {
            if (children)
            {
                // A copy of the set is walked, so the loop holds even if disposing a bound changes
                // mBounds.
                foreach (IfcFaceBound bound in mBounds.ToList())
                    bound.Dispose(children);
            }
            return base.DisposeWorker(children);
        }
        protected override string BuildStringSTEP(ReleaseVersion release) { return ParserSTEP.ListLinksToString(mBounds); }
        internal override void ReadStepAttributes(string str, ref int pos, ReleaseVersion release, int len, ConcurrentDictionary<int, BaseClassIfc> dictionary)
        {
            base.ReadStepAttributes(str, ref pos, release, len, dictionary);
            // The bounds are looked up by id. An entity that is not a face bound is added as null.
            mBounds.AddRange(ParserSTEP.StripListLink(str, ref pos, len).ConvertAll(x => dictionary[x] as IfcFaceBound));
        }
        internal override void ParseJSON(JObject obj)
        {
            base.ParseJSON(obj);
            JArray bounds = obj.GetValue("Bounds", StringComparison.InvariantCultureIgnoreCase) as JArray;
            // The key is matched without regard to case. A missing Bounds array leaves the set
            // unchanged.
            if (bounds != null)
                mBounds.AddRange(Database.ExtractJArray<IfcFaceBound>(bounds));
        }
        protected override void setJSON(JObject obj, BaseClassIfc host, SetJsonOptions options)
        {
            base.setJSON(obj, host, options);
            // Each bound is written as a nested object, with this face as its host.
            obj["Bounds"] = new JArray(mBounds.ConvertAll(x => x.getJson(this, options)));
        }
        internal override void ParseXml(XmlElement xml)
        {
            base.ParseXml(xml);
            foreach (XmlNode child in xml.ChildNodes)
            {
                // Only children named Bounds are read. Each child element inside them is parsed as
                // a face bound.
                if (string.Compare(child.Name, "Bounds") != 0)
                    continue;
                foreach (XmlNode node in child.ChildNodes)
                {
                    IfcFaceBound bound = Database.ParseXml<IfcFaceBound>(node as XmlElement);
                    if (bound != null)
                        mBounds.Add(bound);
                }
            }
        }
        internal override void WriteXml(XmlElement xml, BaseClassIfc host, Dictionary<string, XmlElement> processed)
        {
            base.WriteXml(xml, host, processed);
            // A Bounds element is always written, even when there are no bounds, with each bound
            // inside it.
            XmlElement element = xml.OwnerDocument.CreateElement("Bounds", Database.mXmlNamespace);
            xml.AppendChild(element);
            foreach (IfcFaceBound bound in mBounds)
                element.AppendChild(bound.getXML(xml.OwnerDocument, "", this, processed));
        }
    }
    /// <summary>
    /// A face tied to an underlying surface. The sense flag tells whether the face normal follows
    /// the surface.
    /// </summary>
    [Serializable]
    public class IfcFaceSurface : IfcFace
    {
        internal IfcSurface mFaceSurface;
        internal bool mSameSense = true;
        public IfcSurface FaceSurface { get { return mFaceSurface; } set { mFaceSurface = value; } }
        public bool SameSense { get { return mSameSense; } set { mSameSense = value; } }
        internal IfcFaceSurface() : base() { }
        internal IfcFaceSurface(DatabaseIfc db, IfcFaceSurface f, DuplicateOptions options) : base(db, f, options) { mFaceSurface = db.Factory.Duplicate(f.mFaceSurface); mSameSense = f.mSameSense; }
        public IfcFaceSurface(IfcFaceBound bound, IfcSurface surface, bool sameSense) : base(bound) { mFaceSurface = surface; mSameSense = sameSense; }
        public IfcFaceSurface(List<IfcFaceBound> bounds, IfcSurface surface, bool sameSense) : base(bounds) { mFaceSurface = surface; mSameSense = sameSense; }
        protected override string BuildStringSTEP(ReleaseVersion release)
        {
            // After the bound references come the surface reference and the sense flag.
            return base.BuildStringSTEP(release) + "," + ParserSTEP.LinkToString(mFaceSurface) + "," + ParserSTEP.BoolToString(mSameSense);
        }
        internal override void ReadStepAttributes(string str, ref int pos, ReleaseVersion release, int len, ConcurrentDictionary<int, BaseClassIfc> dictionary)
        {
            base.ReadStepAttributes(str, ref pos, release, len, dictionary);
            mFaceSurface = Lookup<IfcSurface>(dictionary, ParserSTEP.StripLink(str, ref pos, len));
            mSameSense = ParserSTEP.StripBool(str, ref pos, len);
        }
    }
    /// <summary>
    /// A face whose surface carries the exact geometry. It adds no STEP fields to the face surface.
    /// </summary>
    [Serializable]
    public class IfcAdvancedFace : IfcFaceSurface
    {
        internal IfcAdvancedFace() : base() { }
        internal IfcAdvancedFace(DatabaseIfc db, IfcAdvancedFace f, DuplicateOptions options) : base(db, f, options) { }
        public IfcAdvancedFace(IfcFaceOuterBound bound, IfcSurface surface, bool sameSense) : base(bound, surface, sameSense) { }
        public IfcAdvancedFace(List<IfcFaceBound> bounds, IfcSurface surface, bool sameSense) : base(bounds, surface, sameSense) { }
        // Before IFC4 the same attributes are written as a face surface.
        protected override string StepClassName(ReleaseVersion release) { return release < ReleaseVersion.IFC4 ? "IFCFACESURFACE" : base.StepClassName(release); }
        // The face is a cylinder when its surface is the linear extrusion of a circle; no other
        // surface of this toolkit is cylindrical, and those give an invalid cylinder.
        internal Cylinder GetCylinder(BoundingBox box, double deviationTolerance)
        {
            // Only a circle profile swept linearly counts. Any other surface, or a missing
            // position, gives the default Cylinder.
            IfcSurfaceOfLinearExtrusion extrusion = mFaceSurface as IfcSurfaceOfLinearExtrusion;
            IfcCircleProfileDef circle = extrusion?.SweptCurve as IfcCircleProfileDef;
            if (circle == null || extrusion.Position == null)
                return new Cylinder();
            Plane plane = extrusion.Position.Plane();
            // The base circle lies in the extrusion's position plane, and the height is the
            // extrusion depth. A radius of 0.2 and depth of 3 give a cylinder of that size.
            return new Cylinder(new Circle(plane, circle.Radius), extrusion.Depth);
        }
    }
    /// <summary>
    /// A shell whose faces enclose a volume. Its brep is built with the closed flag set.
    /// </summary>
    [Serializable]
    public class IfcClosedShell : IfcConnectedFaceSet, IfcShell
    {
        internal IfcClosedShell() : base() { }
        internal IfcClosedShell(DatabaseIfc db, IfcClosedShell s, DuplicateOptions options) : base(db, s, options) { }
        public IfcClosedShell(IEnumerable<IfcFace> faces) : base(faces) { }
        internal IfcClosedShell(DatabaseIfc db, Mesh mesh, GeometryToIfcOptions options, List<int> genData) : base(db, mesh, options, genData) { }
        /// <summary>
        /// true asks GetBrepWithOptions for the closed-shell case.
        /// </summary>
        internal override Brep GenerateBrep(GeometryGenerateOptions options) { return GetBrepWithOptions(options, true); }
        // A part of the named profile and role at the corner of the shell's box, moved by transform.
        internal Structure.TEKLA.TEKLAPart CreateTeklaPart(Structure.StructureModel sm, Guid guid, Transform transform, Tekla.Structures.Model.Model model, string profName, string role, bool flag, double value)
        {
            // The box is taken without accuracy, at the database tolerance.
            BoundingBox box = GetBoundingBox(false, Database.Tolerance);
            Point3d corner = box.Min;
            // Only the minimum corner is moved. The part's plane keeps the world X and Y axes,
            // whatever the transform's rotation.
            corner.Transform(transform);
            return new Structure.TEKLA.TEKLAItem(guid, role, profName, "", new Plane(corner, Vector3d.XAxis, Vector3d.YAxis));
        }
    }
    /// <summary>
    /// A shell whose faces need not enclose a volume.
    /// </summary>
    [Serializable]
    public class IfcOpenShell : IfcConnectedFaceSet, IfcShell
    {
        internal IfcOpenShell() : base() { }
        internal IfcOpenShell(DatabaseIfc db, IfcOpenShell s, DuplicateOptions options) : base(db, s, options) { }
        public IfcOpenShell(IEnumerable<IfcFace> faces) : base(faces) { }
        /// <summary>
        /// false asks GetBrepWithOptions for the open-shell case.
        /// </summary>
        internal override Brep GenerateBrep(GeometryGenerateOptions options) { return GetBrepWithOptions(options, false); }
    }
}
