// Stand-in for RhinoCommon (Rhino.Geometry): polygon meshes of triangles and quads, meshing of planar breps and spheres, written for ZenviNia's calls.
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry.Collections;

namespace Rhino.Geometry
{
    /// <summary>
    /// Only Tolerance exists in this stub, while RhinoCommon's class carries many more meshing
    /// settings.
    /// </summary>
    public class MeshingParameters
    {
        public double Tolerance { get; set; }
    }

    public class Mesh : GeometryBase
    {
        internal List<Point3d> mVertices = new List<Point3d>();
        internal List<MeshFace> mFaces = new List<MeshFace>();
        internal List<int[]> mNgons = new List<int[]>();
        public Mesh() { }
        public MeshVertexList Vertices => new MeshVertexList(this);
        public MeshFaceList Faces => new MeshFaceList(this);
        public MeshNgonList Ngons => new MeshNgonList(this);
        public override bool IsValid
        {
            get
            {
                if (mFaces.Count == 0 || mVertices.Any(p => !p.IsValid))
                    return false;
                foreach (MeshFace f in mFaces)
                {
                    int[] ids = f.Indices;
                    if (ids.Any(i => i < 0 || i >= mVertices.Count) || ids.Distinct().Count() != ids.Length)
                        return false;
                }
                return mNgons.All(n => n.All(i => i >= 0 && i < mFaces.Count));
            }
        }
        public bool IsClosed => mFaces.Count > 0 && EdgeUses().Values.All(uses => uses.Count >= 2);
        public int SolidOrientation()
        {
            if (!IsClosed)
                return 0;
            double volume = 0;
            foreach (MeshFace f in mFaces)
            {
                int[] ids = f.Indices;
                for (int k = 1; k + 1 < ids.Length; k++)
                    volume += mVertices[ids[0]].AsVector * Vector3d.CrossProduct(mVertices[ids[k]].AsVector, mVertices[ids[k + 1]].AsVector);
            }
            return volume > 0 ? 1 : volume < 0 ? -1 : 0;
        }
        /// <summary>
        /// Only faceOrientation has an effect in this stub, which stores no vertex or face normals,
        /// whereas RhinoCommon also reverses those normals when vertexNormals or faceNormals is
        /// true.
        /// </summary>
        public void Flip(bool vertexNormals, bool faceNormals, bool faceOrientation)
        {
            if (faceOrientation)
            {
                for (int i = 0; i < mFaces.Count; i++)
                    mFaces[i] = Reversed(mFaces[i]);
            }
        }
        private static MeshFace Reversed(MeshFace f) => f.IsQuad ? new MeshFace(f.A, f.D, f.C, f.B) : new MeshFace(f.A, f.C, f.B);
        public int UnifyNormals()
        {
            Dictionary<(int, int), List<(int face, bool forward)>> uses = EdgeUses();
            bool[] seen = new bool[mFaces.Count];
            int flipped = 0;
            for (int start = 0; start < mFaces.Count; start++)
            {
                if (seen[start])
                    continue;
                seen[start] = true;
                Queue<int> queue = new Queue<int>();
                queue.Enqueue(start);
                while (queue.Count > 0)
                {
                    int f = queue.Dequeue();
                    foreach (KeyValuePair<(int, int), bool> edge in FaceEdges(f))
                    {
                        List<(int face, bool forward)> list = uses[edge.Key];
                        if (list.Count != 2)
                            continue;
                        int g = list[0].face == f ? list[1].face : list[0].face;
                        if (seen[g] || g == f)
                            continue;
                        bool gForward = FaceEdges(g)[edge.Key];
                        if (gForward == edge.Value)
                        {
                            mFaces[g] = Reversed(mFaces[g]);
                            flipped++;
                        }
                        seen[g] = true;
                        queue.Enqueue(g);
                    }
                }
            }
            return flipped;
        }
        /// <summary>
        /// modifyNormals is ignored here because this stub keeps no normals.
        /// </summary>
        public void Unweld(double angleToleranceRadians, bool modifyNormals)
        {
            Vector3d[] normals = mFaces.Select(FaceNormal).ToArray();
            Dictionary<int, List<int>> corners = new Dictionary<int, List<int>>();
            for (int f = 0; f < mFaces.Count; f++)
            {
                foreach (int v in mFaces[f].Indices)
                {
                    if (!corners.ContainsKey(v))
                        corners[v] = new List<int>();
                    corners[v].Add(f);
                }
            }
            double limit = Math.Cos(angleToleranceRadians);
            foreach (KeyValuePair<int, List<int>> vertex in corners)
            {
                List<int> faces = vertex.Value;
                int[] group = Enumerable.Range(0, faces.Count).ToArray();
                Func<int, int> root = null;
                root = i => group[i] == i ? i : (group[i] = root(group[i]));
                for (int i = 0; i < faces.Count; i++)
                {
                    for (int j = i + 1; j < faces.Count; j++)
                    {
                        bool adjacent = mFaces[faces[i]].Indices.Intersect(mFaces[faces[j]].Indices).Count() >= 2;
                        if (adjacent && normals[faces[i]] * normals[faces[j]] >= limit)
                            group[root(j)] = root(i);
                    }
                }
                Dictionary<int, int> copies = new Dictionary<int, int>();
                for (int i = 0; i < faces.Count; i++)
                {
                    int r = root(i);
                    if (!copies.ContainsKey(r))
                    {
                        copies[r] = copies.Count == 0 ? vertex.Key : mVertices.Count;
                        if (copies[r] != vertex.Key)
                            mVertices.Add(mVertices[vertex.Key]);
                    }
                    int[] ids = mFaces[faces[i]].Indices.Select(x => x == vertex.Key ? copies[r] : x).ToArray();
                    mFaces[faces[i]] = ids.Length == 4 ? new MeshFace(ids[0], ids[1], ids[2], ids[3]) : new MeshFace(ids[0], ids[1], ids[2]);
                }
            }
        }
        public Mesh DuplicateMesh()
        {
            Mesh m = new Mesh();
            m.Append(this);
            return m;
        }
        public void Append(Mesh other)
        {
            int offset = mVertices.Count, faceOffset = mFaces.Count;
            mVertices.AddRange(other.mVertices);
            mFaces.AddRange(other.mFaces.Select(f => f.IsQuad ? new MeshFace(f.A + offset, f.B + offset, f.C + offset, f.D + offset) : new MeshFace(f.A + offset, f.B + offset, f.C + offset)));
            mNgons.AddRange(other.mNgons.Select(n => n.Select(i => i + faceOffset).ToArray()));
        }
        public bool Compact()
        {
            mFaces = mFaces.Where(f => f.Indices.Distinct().Count() == f.Indices.Length).ToList();
            mNgons.Clear();
            Vertices.CullUnused();
            return true;
        }
        public override bool Transform(Transform xform)
        {
            for (int i = 0; i < mVertices.Count; i++)
                mVertices[i] = xform.Apply(mVertices[i]);
            return true;
        }
        public override BoundingBox GetBoundingBox(Plane plane)
        {
            BoundingBox box = BoundingBox.Empty;
            foreach (Point3d p in mVertices)
                AddToBox(ref box, plane, p);
            return box;
        }
        internal Vector3d FaceNormal(MeshFace f) => Plane.NewellNormal(f.Indices.Select(i => mVertices[i]).ToList()).Unit();
        private Dictionary<(int, int), bool> FaceEdges(int face)
        {
            int[] ids = mFaces[face].Indices;
            Dictionary<(int, int), bool> edges = new Dictionary<(int, int), bool>();
            int[] topo = ids.Select(i => TopologyIndex(i)).ToArray();
            for (int k = 0; k < topo.Length; k++)
            {
                int a = topo[k], b = topo[(k + 1) % topo.Length];
                edges[(Math.Min(a, b), Math.Max(a, b))] = a < b;
            }
            return edges;
        }
        private Dictionary<(double, double, double), int> mTopology;
        private int TopologyIndex(int vertex)
        {
            Point3d p = mVertices[vertex];
            (double, double, double) key = (p.X, p.Y, p.Z);
            int id;
            if (!mTopology.TryGetValue(key, out id))
                mTopology[key] = id = mTopology.Count;
            return id;
        }
        private Dictionary<(int, int), List<(int face, bool forward)>> EdgeUses()
        {
            mTopology = new Dictionary<(double, double, double), int>();
            Dictionary<(int, int), List<(int face, bool forward)>> uses = new Dictionary<(int, int), List<(int face, bool forward)>>();
            for (int f = 0; f < mFaces.Count; f++)
            {
                foreach (KeyValuePair<(int, int), bool> edge in FaceEdges(f))
                {
                    List<(int face, bool forward)> list;
                    if (!uses.TryGetValue(edge.Key, out list))
                        uses[edge.Key] = list = new List<(int face, bool forward)>();
                    list.Add((f, edge.Value));
                }
            }
            return uses;
        }
        public static Mesh CreateFromSphere(Sphere sphere, int xCount, int yCount)
        {
            xCount = Math.Max(3, xCount);
            yCount = Math.Max(2, yCount);
            Mesh m = new Mesh();
            Point3d c = sphere.Center;
            double r = sphere.Radius;
            m.mVertices.Add(c + new Vector3d(0, 0, -r));
            for (int j = 1; j < yCount; j++)
            {
                double lat = -Math.PI / 2 + Math.PI * j / yCount;
                for (int i = 0; i < xCount; i++)
                {
                    double lon = 2 * Math.PI * i / xCount;
                    m.mVertices.Add(c + r * new Vector3d(Math.Cos(lat) * Math.Cos(lon), Math.Cos(lat) * Math.Sin(lon), Math.Sin(lat)));
                }
            }
            m.mVertices.Add(c + new Vector3d(0, 0, r));
            int north = m.mVertices.Count - 1;
            Func<int, int, int> at = (ring, i) => 1 + (ring - 1) * xCount + (i % xCount);
            for (int i = 0; i < xCount; i++)
            {
                m.mFaces.Add(new MeshFace(0, at(1, i + 1), at(1, i)));
                for (int j = 1; j + 1 < yCount; j++)
                    m.mFaces.Add(new MeshFace(at(j, i), at(j, i + 1), at(j + 1, i + 1), at(j + 1, i)));
                m.mFaces.Add(new MeshFace(at(yCount - 1, i), at(yCount - 1, i + 1), north));
            }
            return m;
        }
        /// <summary>
        /// Unlike RhinoCommon's mesher, which follows curved faces, this stub triangulates each
        /// face as a flat polygon in its own frame. Arc edges are divided using only
        /// meshingParameters.Tolerance.
        /// </summary>
        public static Mesh[] CreateFromBrep(Brep brep, MeshingParameters meshingParameters)
        {
            if (brep == null)
                return null;
            double tolerance = meshingParameters == null ? 0 : meshingParameters.Tolerance;
            List<Mesh> meshes = new List<Mesh>();
            foreach (BrepFace face in brep.mFaces)
            {
                List<Point3d> pts;
                List<int[]> triangles = Triangulation.Triangulate(face, tolerance, out pts);
                if (triangles.Count == 0)
                    continue;
                Mesh m = new Mesh();
                m.mVertices.AddRange(pts);
                foreach (int[] t in triangles)
                    m.mFaces.Add(face.mReversed ? new MeshFace(t[0], t[2], t[1]) : new MeshFace(t[0], t[1], t[2]));
                m.Compact();
                meshes.Add(m);
            }
            return meshes.ToArray();
        }
    }

    internal static class Triangulation
    {
        internal static List<int[]> Triangulate(BrepFace face, double tolerance, out List<Point3d> pts)
        {
            List<List<Point3d>> loops = face.mLoops.Select(l => LoopPolygon(l, tolerance)).ToList();
            pts = loops.SelectMany(x => x).ToList();
            List<int> polygon = BridgeHoles(pts, loops.Select(x => x.Count).ToList(), face.Frame);
            return EarClip(pts, polygon, face.Frame);
        }
        private static List<Point3d> LoopPolygon(BrepLoop loop, double tolerance)
        {
            List<Point3d> pts = new List<Point3d>();
            foreach (BrepTrim trim in loop.mTrims)
            {
                foreach (Curve piece in trim.OrientedCurve().Pieces())
                {
                    int n = 1;
                    ArcCurve arc = piece as ArcCurve;
                    if (arc != null)
                    {
                        double r = arc.Radius, tol = tolerance > 0 && tolerance < r ? tolerance : 0.01 * r;
                        double step = 2 * Math.Acos(1 - tol / r);
                        n = Math.Max(2, Math.Min(128, (int)Math.Ceiling(Math.Abs(arc.mArc.Angle) / step)));
                    }
                    for (int i = 0; i < n; i++)
                        pts.Add(piece.PointAt(piece.mDomain.ParameterAt((double)i / n)));
                }
            }
            return pts;
        }
        private static Point2d Flat(Point3d p, Plane frame)
        {
            Point3d local;
            frame.RemapToPlaneSpace(p, out local);
            return new Point2d(local.X, local.Y);
        }
        private static double Cross(Point2d o, Point2d a, Point2d b) => (a.X - o.X) * (b.Y - o.Y) - (a.Y - o.Y) * (b.X - o.X);
        private static bool SegmentsCross(Point2d a, Point2d b, Point2d c, Point2d d)
        {
            double d1 = Cross(c, d, a), d2 = Cross(c, d, b), d3 = Cross(a, b, c), d4 = Cross(a, b, d);
            return ((d1 > 0 && d2 < 0) || (d1 < 0 && d2 > 0)) && ((d3 > 0 && d4 < 0) || (d3 < 0 && d4 > 0));
        }
        internal static List<int> BridgeHoles(List<Point3d> pts, List<int> counts, Plane frame)
        {
            Point2d[] flat = pts.Select(p => Flat(p, frame)).ToArray();
            List<int> polygon = Enumerable.Range(0, counts[0]).ToList();
            List<List<int>> holes = new List<List<int>>();
            int offset = counts[0];
            for (int h = 1; h < counts.Count; h++)
            {
                holes.Add(Enumerable.Range(offset, counts[h]).ToList());
                offset += counts[h];
            }
            List<(int a, int b)> edges = new List<(int, int)>();
            foreach (List<int> ring in new[] { polygon }.Concat(holes))
            {
                for (int k = 0; k < ring.Count; k++)
                    edges.Add((ring[k], ring[(k + 1) % ring.Count]));
            }
            foreach (List<int> hole in holes.Where(x => x.Count > 0).OrderByDescending(x => x.Max(i => flat[i].X)))
            {
                int hi = hole.OrderByDescending(i => flat[i].X).First();
                int best = -1;
                double bestDistance = double.MaxValue;
                foreach (int candidate in polygon.Distinct())
                {
                    double d = Math.Pow(flat[candidate].X - flat[hi].X, 2) + Math.Pow(flat[candidate].Y - flat[hi].Y, 2);
                    if (d >= bestDistance || edges.Any(e => SegmentsCross(flat[hi], flat[candidate], flat[e.a], flat[e.b])))
                        continue;
                    best = candidate;
                    bestDistance = d;
                }
                if (best < 0)
                    continue;
                int at = polygon.IndexOf(best), start = hole.IndexOf(hi);
                List<int> splice = new List<int>();
                for (int k = 0; k <= hole.Count; k++)
                    splice.Add(hole[(start + k) % hole.Count]);
                splice.Add(best);
                polygon.InsertRange(at + 1, splice);
                edges.Add((hi, best));
            }
            return polygon;
        }
        internal static List<int[]> EarClip(List<Point3d> pts, List<int> polygon, Plane frame)
        {
            Point2d[] flat = pts.Select(p => Flat(p, frame)).ToArray();
            List<int> ring = new List<int>(polygon);
            List<int[]> triangles = new List<int[]>();
            double area = 0;
            for (int k = 0; k < ring.Count; k++)
                area += Cross(new Point2d(0, 0), flat[ring[k]], flat[ring[(k + 1) % ring.Count]]);
            if (area < 0)
                ring.Reverse();
            int guard = 0;
            while (ring.Count > 3 && guard++ < 10 * polygon.Count + 100)
            {
                bool clipped = false;
                for (int k = 0; k < ring.Count && !clipped; k++)
                {
                    int a = ring[(k + ring.Count - 1) % ring.Count], b = ring[k], c = ring[(k + 1) % ring.Count];
                    if (Cross(flat[a], flat[b], flat[c]) <= 0)
                        continue;
                    bool inside = false;
                    foreach (int p in ring)
                    {
                        if (p == a || p == b || p == c || (flat[p].X == flat[a].X && flat[p].Y == flat[a].Y) || (flat[p].X == flat[c].X && flat[p].Y == flat[c].Y) || (flat[p].X == flat[b].X && flat[p].Y == flat[b].Y))
                            continue;
                        if (Cross(flat[a], flat[b], flat[p]) >= 0 && Cross(flat[b], flat[c], flat[p]) >= 0 && Cross(flat[c], flat[a], flat[p]) >= 0)
                        {
                            inside = true;
                            break;
                        }
                    }
                    if (inside)
                        continue;
                    triangles.Add(new[] { a, b, c });
                    ring.RemoveAt(k);
                    clipped = true;
                }
                if (!clipped)
                {
                    int a = ring[ring.Count - 1], b = ring[0], c = ring[1];
                    if (Cross(flat[a], flat[b], flat[c]) > 0)
                        triangles.Add(new[] { a, b, c });
                    ring.RemoveAt(0);
                }
            }
            if (ring.Count == 3 && Cross(flat[ring[0]], flat[ring[1]], flat[ring[2]]) > 0)
                triangles.Add(ring.ToArray());
            if (area < 0)
                triangles = triangles.Select(t => new[] { t[0], t[2], t[1] }).ToList();
            return triangles;
        }
    }
}

namespace Rhino.Geometry.Collections
{
    public class MeshVertexList
    {
        private readonly Mesh mMesh;
        internal MeshVertexList(Mesh mesh) => mMesh = mesh;
        public int Count => mMesh.mVertices.Count;
        public Point3d this[int index] { get { return mMesh.mVertices[index]; } set { mMesh.mVertices[index] = value; } }
        public int Add(Point3d vertex)
        {
            mMesh.mVertices.Add(vertex);
            return mMesh.mVertices.Count - 1;
        }
        public Point3d[] ToPoint3dArray() => mMesh.mVertices.ToArray();
        public int CullUnused()
        {
            bool[] used = new bool[mMesh.mVertices.Count];
            foreach (MeshFace f in mMesh.mFaces)
            {
                foreach (int i in f.Indices)
                    used[i] = true;
            }
            int[] map = new int[used.Length];
            List<Point3d> kept = new List<Point3d>();
            for (int i = 0; i < used.Length; i++)
            {
                map[i] = used[i] ? kept.Count : -1;
                if (!used[i])
                    continue;
                kept.Add(mMesh.mVertices[i]);
            }
            int removed = used.Length - kept.Count;
            mMesh.mVertices = kept;
            mMesh.mFaces = mMesh.mFaces.Select(f => f.IsQuad ? new MeshFace(map[f.A], map[f.B], map[f.C], map[f.D]) : new MeshFace(map[f.A], map[f.B], map[f.C])).ToList();
            return removed;
        }
    }

    public class MeshFaceList
    {
        private readonly Mesh mMesh;
        internal MeshFaceList(Mesh mesh) => mMesh = mesh;
        public int Count => mMesh.mFaces.Count;
        public int AddFace(int vertex1, int vertex2, int vertex3)
        {
            mMesh.mFaces.Add(new MeshFace(vertex1, vertex2, vertex3));
            return mMesh.mFaces.Count - 1;
        }
        public int AddFace(int vertex1, int vertex2, int vertex3, int vertex4)
        {
            mMesh.mFaces.Add(new MeshFace(vertex1, vertex2, vertex3, vertex4));
            return mMesh.mFaces.Count - 1;
        }
        public MeshFace GetFace(int index) => mMesh.mFaces[index];
    }

    public class MeshNgonList
    {
        private readonly Mesh mMesh;
        internal MeshNgonList(Mesh mesh) => mMesh = mesh;
        public void Clear() => mMesh.mNgons.Clear();
        public int AddPlanarNgons(double coplanarTolerance)
        {
            List<MeshFace> faces = mMesh.mFaces;
            HashSet<int> taken = new HashSet<int>(mMesh.mNgons.SelectMany(n => n));
            Dictionary<(int, int), List<int>> byEdge = new Dictionary<(int, int), List<int>>();
            for (int f = 0; f < faces.Count; f++)
            {
                int[] ids = faces[f].Indices;
                for (int k = 0; k < ids.Length; k++)
                {
                    (int, int) key = (Math.Min(ids[k], ids[(k + 1) % ids.Length]), Math.Max(ids[k], ids[(k + 1) % ids.Length]));
                    List<int> list;
                    if (!byEdge.TryGetValue(key, out list))
                        byEdge[key] = list = new List<int>();
                    list.Add(f);
                }
            }
            int added = 0;
            for (int start = 0; start < faces.Count; start++)
            {
                if (taken.Contains(start))
                    continue;
                Vector3d normal = mMesh.FaceNormal(faces[start]);
                if (normal.IsZero)
                    continue;
                Plane plane = new Plane(mMesh.mVertices[faces[start].A], normal);
                List<int> group = new List<int> { start };
                taken.Add(start);
                for (int g = 0; g < group.Count; g++)
                {
                    int[] ids = faces[group[g]].Indices;
                    for (int k = 0; k < ids.Length; k++)
                    {
                        foreach (int other in byEdge[(Math.Min(ids[k], ids[(k + 1) % ids.Length]), Math.Max(ids[k], ids[(k + 1) % ids.Length]))])
                        {
                            if (taken.Contains(other) || mMesh.FaceNormal(faces[other]) * normal <= 0)
                                continue;
                            if (faces[other].Indices.Any(i => Math.Abs(plane.DistanceTo(mMesh.mVertices[i])) > coplanarTolerance))
                                continue;
                            taken.Add(other);
                            group.Add(other);
                        }
                    }
                }
                if (group.Count < 2)
                {
                    taken.Remove(start);
                    continue;
                }
                mMesh.mNgons.Add(group.ToArray());
                added++;
            }
            return added;
        }
    }
}
