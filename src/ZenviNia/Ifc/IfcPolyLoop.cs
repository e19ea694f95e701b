/*
 * Holds a closed loop as an ordered list of IfcCartesianPoint entities, reads and writes it as
 * STEP, JSON and XML, and turns it into Rhino polylines, curves, segments, lines, boxes and mesh
 * faces. Loops built from Rhino polylines or point lists drop a last point that repeats the first,
 * and the closing edge is added back when geometry is produced. A NodeOctree can be shared across
 * many loops so that equal corners reuse one entity. In the constructors and MergeDuplicatePoints
 * the octree is keyed by StepId, while in TryAddToMesh it is keyed by mesh vertex index, so one
 * octree should not serve both uses.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using System.Xml;
using Rhino.Geometry;
using ZenviNia.STEP;
using ZenviNia.Geometry;
using System.Collections.Concurrent;

namespace ZenviNia.Ifc
{
	/// <summary>
	/// Corners are references to point entities rather than raw coordinates, and the first corner
	/// is not repeated at the end.
	/// </summary>
	[System.Serializable]
	public class IfcPolyLoop : IfcLoop
	{
		public LIST<IfcCartesianPoint> Polygon
		{
			get { return mPolygon; }
            set { mPolygon = value; } }
		/// <summary>
		/// Parsing code fills this list directly, and assigning Polygon replaces the whole list.
		/// </summary>
		internal LIST<IfcCartesianPoint> mPolygon = new LIST<IfcCartesianPoint>();

		internal IfcPolyLoop() : base() { }
		/// <summary>
		/// Each corner is duplicated through the target database's factory, so the copy references
		/// points that belong to m.
		/// </summary>
		internal IfcPolyLoop(DatabaseIfc m, IfcPolyLoop p, DuplicateOptions options) : base(m, p, options)
		{ Polygon.AddRange(p.Polygon.ConvertAll(x => m.Factory.Duplicate(x))); }
		/// <summary>
		/// The database comes from the first point, so an empty sequence makes First() throw.
		/// </summary>
		public IfcPolyLoop(IEnumerable<IfcCartesianPoint> polygon) : base(polygon.First().Database) { Polygon.AddRange(polygon); }
		public IfcPolyLoop(IfcCartesianPoint cp1, IfcCartesianPoint cp2, IfcCartesianPoint cp3) : base(cp1.Database) { Polygon.Add(cp1); Polygon.Add(cp2); Polygon.Add(cp3); }
		public IfcPolyLoop(IfcCartesianPoint cp1, IfcCartesianPoint cp2, IfcCartesianPoint cp3, IfcCartesianPoint cp4) : this(cp1, cp2, cp3)
        { Polygon.Add(cp4); }

		protected override List<T> Extract<T>(System.Type type)
		{
			List<T> items = base.Extract<T>(type);
			foreach (IfcCartesianPoint x in Polygon)
				items.AddRange(x.Extract<T>());
			return items;
		}

		internal override void ParseJSON(JObject obj)
		{
			base.ParseJSON(obj);
			// The key is matched ignoring case, so "polygon" is also accepted.
			mPolygon.AddRange(Database.ExtractJArray<IfcCartesianPoint>((obj.GetValue("Polygon", System.StringComparison.InvariantCultureIgnoreCase) as JArray)));
		}

		protected override void setJSON(JObject obj, BaseClassIfc host, SetJsonOptions options)
		{
			base.setJSON(obj, host, options);
			obj["Polygon"] = new JArray(mPolygon.ConvertAll(x => x.getJson(this, options)));
		}

		protected override string BuildStringSTEP(ReleaseVersion release)
		{
			// Only the point list is written; for example, points with StepIds 10, 11 and 12 give
			// "(#10,#11,#12)".
			return "(" + string.Join(",", mPolygon.ConvertAll(x => ("#" + x.StepId.ToString()))) + ")";
		}

		internal override void ReadStepAttributes(string strIn, ref int pos, ReleaseVersion schema, int localId, ConcurrentDictionary<int, BaseClassIfc> d)
		{
			// The first and last characters (the list's parentheses) are stripped, and each linked
			// id is looked up in d; an entity that is not an IfcCartesianPoint becomes a null
			// entry.
			mPolygon.AddRange(ParserSTEP.SplitListLinks(strIn.Substring(1, strIn.Length - 2)).ConvertAll(x => d[x] as IfcCartesianPoint));
		}
		internal override void ParseXml(XmlElement element)
		{ base.ParseXml(element);
			foreach (XmlNode x in element.ChildNodes)
			{
				// The element name is compared case-sensitively, and a child that does not parse
				// to a point is skipped.
				if (string.Compare(x.Name, "Polygon") == 0)
				{
					foreach (XmlNode node in x.ChildNodes)
					{
						IfcCartesianPoint cp = Database.ParseXml<IfcCartesianPoint>(node as XmlElement);
						if (cp != null)
							mPolygon.Add(cp);
					}
				}
			}
		}
		internal override void WriteXml(XmlElement root, BaseClassIfc host, Dictionary<string, XmlElement> dict)
		{
			base.WriteXml(root, host, dict);
			XmlElement group0 = root.OwnerDocument.CreateElement("Polygon", Database.mXmlNamespace);
			root.AppendChild(group0);
            foreach (IfcCartesianPoint x in Polygon)
                group0.AppendChild(x.getXML(root.OwnerDocument, "", this, dict));
		}

        /// <summary>
        /// The comparison follows order, so the same corners starting at a different corner are not
        /// equivalent.
        /// </summary>
        internal override bool IsEquivalentTo(BaseClassIfc x, double eps)
        {
            IfcPolyLoop p = x as IfcPolyLoop;
            if (p == null)
                return false;

            LIST<IfcCartesianPoint> lst0 = Polygon;
            LIST<IfcCartesianPoint> lst1 = p.Polygon;
            if (lst0.Count != lst1.Count)
                return false;
            for (int i = 0; i < lst0.Count; i++)
                if (lst0[i].IsEquivalentTo(lst1[i], eps) == false)
                    return false;
            return base.IsEquivalentTo(x, eps);
        }
        /// <summary>
        /// When there are corners, the last corner's GetStepId result is returned instead of this
        /// loop's own id.
        /// </summary>
        internal override int GetStepId()
        { IfcCartesianPoint cp = Polygon.LastOrDefault();
            if (cp != null)
                return cp.GetStepId();
            return StepId;
        }
        protected override bool DisposeWorker(bool children)
        { 
            // When children is true, the corner points are disposed before the base class disposes
            // the loop.
            if (children)
            {
                foreach (IfcCartesianPoint x in Polygon)
                    x.Dispose(children);
            }
            return base.DisposeWorker(children);
        }

        internal IfcPolyLoop(DatabaseIfc m, Polyline p, List<int> lcs) : base(m)
        {
            // A closed polyline repeats its first point at the end. Every point but the last is
            // always added, and the last only when it lies farther than Database.Tolerance from the
            // first. A closed square given as 5 points therefore becomes 4 corners.
            int nn = p.Count - 1;
            for (int i = 0; i < nn; i++)
                mPolygon.Add(IfcCartesianPoint.Create(m, p[i], lcs));
            if (p[nn].DistanceTo(p[0]) > Database.Tolerance)
                mPolygon.Add(new IfcCartesianPoint(m, p[nn], lcs));
            // lcs must not be null here; the loop's id is added after all of its corners were
            // created.
            lcs.Add(StepId);
		} 
		/// <summary>
		/// Corners found equal in the octree reuse the existing model point. The octree is keyed by
		/// StepId here, so Database[t.Index] resolves it. Here lcs may be null.
		/// </summary>
		internal IfcPolyLoop (DatabaseIfc m, Polyline p, NodeOctree octree, List<int> lcs) : base(m)
		{
			int nn = p.Count - 1;
			for (int i = 0; i < nn; i++)
			{
				Point3d pt = p[i];
				// A match reuses the existing entity, so loops that share a corner reference one
				// point.
				var t = octree.FindEqual(pt);
				if (t != null)
					Polygon.Add(Database[t.Index] as IfcCartesianPoint);
				else
				{
					IfcCartesianPoint cp = IfcCartesianPoint.Create(m, pt, lcs);
					octree.Add(cp.StepId, pt);
					Polygon.Add(cp);
				}
			}
			// The closing point follows the same rule as in the constructor above: it is added
			// only when it does not repeat the first point.
			if (p[nn].DistanceTo(p[0]) > Database.Tolerance)
			{
				Point3d pt = p[nn];
				var t = octree.FindEqual(pt);
				if (t != null)
					Polygon.Add(Database[t.Index] as IfcCartesianPoint);
				else
				{
					IfcCartesianPoint cp = IfcCartesianPoint.Create(m, pt, lcs);
					octree.Add(cp.StepId, pt);
					Polygon.Add(cp);
				}
			}
			if (lcs != null)
				lcs.Add(StepId);
        } 
		
		/// <summary>
		/// Every corner here is a new entity with no octree lookup, and lcs must not be null. A
		/// single point gives nn = 0 and a zero distance, so the polygon stays empty.
		/// </summary>
		internal IfcPolyLoop(DatabaseIfc m, List<Point3d> points, List<int> lcs) : base(m)
        {
            int nn = points.Count - 1;
            for (int i = 0; i < nn; i++)
                Polygon.Add(new IfcCartesianPoint(m, points[i], lcs));
            if (points[nn].DistanceTo(points[0]) > Database.Tolerance)
                mPolygon.Add(new IfcCartesianPoint(m, points[nn], lcs));
            lcs.Add(StepId);
        }
		internal override System.Collections.Generic.List<Point3d> GetPoints(double tol)
		{
			// The result is a new list of locations in polygon order, or null when there are no
			// corners.
			if(mPolygon.Count < 1)
				return null;
			return Polygon.ToList().ConvertAll(x => x.Location);
		}
        internal override Polyline Polyline(double tol)
		{
			List<Point3d> pts = GetPoints(tol);
			if (pts == null)
				return null;
			Polyline res = new Polyline();
			// Each point is compared with the last kept point, not the raw previous one. With tol
			// 0.001, the corners (0,0),(0,0.0001),(1,0),(1,1),(0,1) keep four points, and the
			// first is appended again to close the loop.
			Point3d prev = pts[0];
			res.Add(prev);
			foreach(Point3d pt in pts.Skip(1))
			{
				if (pt.DistanceTo(prev) > tol)
				{
					res.Add(pt);
					prev = pt;
				}
			}
			// Fewer than two distinct points give no usable polyline.
			if (res.Count < 2)
				return null;
			Point3d last = res[res.Count - 1];
            // An end point within tol of the start is snapped to the exact start, so the loop is
            // not closed twice.
            if (last.DistanceTo(res[0]) < tol)
                res[res.Count - 1] = res[0];
            else
                res.Add(res[0]);
            return res;
		}
        internal override Curve ToCurve(double tol)
        {
            Polyline pl = Polyline(tol);
            // Null propagates from Polyline when there are no points or fewer than two distinct
            // ones.
            if (pl == null)
                return null;
            return new PolylineCurve(pl);
        }
        internal override Curve[] GetSegments(double tol)
        {
            List<Curve> res = new List<Curve>(mPolygon.Count);
			// prev starts at the last corner, so the first segment is the closing edge. A, B, C
			// give C-A, A-B, B-C, and the polygon needs at least one point.
			Point3d prev = mPolygon[mPolygon.Count - 1].Location;
			for (int i = 0; i < mPolygon.Count; i++)
			{
				Point3d pt = mPolygon[i].Location;
				res.Add(new LineCurve(prev, pt));
				prev = pt;
			}
			return res.ToArray();
        }
		public override BoundingBox GetBoundingBox(bool accurate, double tol)
		{
            // An empty polygon returns BoundingBox.Empty.
            BoundingBox box = BoundingBox.Empty;
			foreach (IfcCartesianPoint p in Polygon)
				box.Union(p.Location);
			return box;
		}
		/// <summary>
		/// Corners are remapped into the plane's coordinates before they are added to the box.
		/// </summary>
		public override BoundingBox GetBoundingBox(Plane plane, bool accurate, double tol)
		{ BoundingBox box = BoundingBox.Empty;
			Point3d pt = Point3d.Unset;
			foreach (IfcCartesianPoint p in Polygon)
			{
				plane.RemapToPlaneSpace(p.Location, out pt);
				box.Union(pt);
			}
			return box;
		}
		internal override GeometryBase GenerateGeometry(IfcRepresentationItem.GeometryGenerateOptions opts)
		{
			return new PolylineCurve(Polyline(opts.Tolerance));
		}
		
		internal override bool TryAddToMesh(Mesh m, NodeOctree octree, double tol)
		{
			// Loops of up to four corners become one mesh face directly; larger loops go through a
			// planar brep.
			const int maxCorners = 4;
			int nn = mPolygon.Count;
			if (nn < 2)
				return false;
            if (nn > maxCorners)
            { Polyline pl = Polyline(tol);
                // Each distinct corner of the closed polyline is added to the mesh and registered
                // in the octree under its vertex index.
                foreach (Point3d pt in pl)
                {
                    if (octree.FindEqual(pt) == null)
                    {
                        int id = m.Vertices.Count;
                        m.Vertices.Add(pt);
                        octree.Add(id, pt);
                    }
                }
                Plane plane = CurveApproximator.GetPlane(pl, Database.Tolerance);
                // When no plane is found, a least-squares plane is fitted and every corner is
                // projected onto it, so the polyline becomes planar for CreatePlanarBreps.
                if (!plane.IsValid)
                {
                    List<Point3d> pts = new List<Point3d>();
                    for (int i = 0; i < pl.Count; i++)
                        pts.Add(pl[i]);
                    plane = Plane.Unset;
                    Plane.FitPlaneToPoints(pts, out plane);
                    for (int i = 0; i < pts.Count; i++)
                        pts[i] = plane.ClosestPoint(pts[i]);
                    pl = new Polyline(pts);
                }
                Brep[] breps = BrepBuilder.CreatePlanarBreps(new PolylineCurve(pl), tol);
                string err = "";
                return MeshBuilder.constructFace(breps == null || breps.Length < 1 ? null : breps[0], plane, pl, new List<IEnumerable<Point3d>>() { pl }, octree, new MeshBuilder.PlanarizeOptions(tol) { Tolerance = tol, Triangulate = false }, ref m, ref err);
            }
			// The set merges corners that hit the same vertex. For example, four corners with two
			// coincident give three ids and a triangle, while two ids return false after the
			// vertices were already added.
			HashSet<int> ids = new HashSet<int>();
            foreach (IfcCartesianPoint x in Polygon)
			{
				Point3d p = x.Location;
				var node = octree.FindEqual(p); 
                if (node != null)
				{
					if (ids.Contains(node.Index) == false)
						ids.Add(node.Index);
				}
				else
				{
					int id = m.Vertices.Count;
					m.Vertices.Add(p);
					octree.Add(id, p);
					ids.Add(id);
				}
			}
			List<int> res = ids.ToList();
			if (ids.Count == 3)
				m.Faces.AddFace(res[0], res[1], res[2]);
			else if (ids.Count == 4)
				m.Faces.AddFace(res[0], res[1], res[2], res[3]);
			else
				return false;
			return true;
		}
		internal override List<IfcRepresentationItem> OptimizeGeometryWorker(IfcRepresentationItem.GeometryOptimizeOptions options)
		{
			List<Point3d> pts = Polygon.ConvertAll(x => x.Location).ToList();
			Point3d prev = pts[0];
			double tol = options.Tolerance;
			// The loop walks backwards so that removing index j leaves the lower indices aligned
			// with pts. prev starts at the first point, so the last point is checked against the
			// closing corner. For A,B,B',C,A′ with A′ near A, it removes A′ and then B, leaving
			// A,B′,C.
			for (int j = pts.Count - 1; j > 0; j--)
			{
				if (pts[j].DistanceTo(prev) < tol)
					Polygon.RemoveAt(j);
				else
					prev = pts[j];
			}
			return base.OptimizeGeometryWorker(options);
		}
		/// <summary>
		/// Equal corners are resolved through Database by StepId. A stored point is reused
		/// directly; for an IfcStructuralPointConnection, its cartesian vertex geometry is used;
		/// otherwise the corner is kept as it is.
		/// </summary>
		internal override void MergeDuplicatePoints(NodeOctree octree)
		{
			List<IfcCartesianPoint> lstPts = new List<IfcCartesianPoint>();
			foreach (IfcCartesianPoint x in Polygon)
			{
				TreeNode<int, PointLocation> node = octree.FindEqual(x.Location);
				if (node != null)
				{
					IfcCartesianPoint nx = Database[node.Index] as IfcCartesianPoint;
					if (nx != null)
						lstPts.Add(nx);
					else
					{
						IfcCartesianPoint cp = x;
						IfcStructuralPointConnection spc = Database[node.Index] as IfcStructuralPointConnection;
						if (spc != null && spc.Vertex != null && spc.Vertex.VertexGeometry is IfcCartesianPoint)
							cp = spc.Vertex.VertexGeometry as IfcCartesianPoint;
						lstPts.Add(cp);
					}
				}
				else
				{
					lstPts.Add(x);
					// An unmatched corner is registered under its own StepId, so later loops can
					// reuse it.
					octree.Add(x.StepId, x.Location);
				}
			}
			// The list is rebuilt only after the enumeration, because Polygon cannot be changed
			// while it is being looped over.
			mPolygon.Clear();
			mPolygon.AddRange(lstPts);
		}

		internal override List<Line> GetLines(double tol)
        {
			List<Point3d> pts = GetPoints(tol);
			if (pts == null)
				return new List<Line>();

            List<Line> res = new List<Line>(pts.Count);
			// pts is a new list, so appending the first point closes the loop without changing
			// Polygon; n corners give n lines.
			pts.Add(pts[0]);
			for (int i = 1; i < pts.Count; i++)
				res.Add(new Rhino.Geometry.Line(pts[i - 1], pts[i]));
			return res;
        }
    }
}
