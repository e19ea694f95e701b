/*
 * Turns planar faces, given as loops of 3D points, into triangles added to a Rhino mesh, and turns
 * a mesh back into planar regions bounded by polylines. Going forward, AddBrep cleans each loop,
 * maps it into the face plane, sorts out the outer loop, the holes and their turning, and
 * ear-clips the 2D polygon. It then maps the corners to mesh vertices through VertexIndex, so
 * faces built with the same NodeOctree share vertices. Going back, ExtractPlanarRegions welds mesh
 * vertices and splits non-planar quads. MergeCoplanar then grows regions across shared edges, and
 * BoundaryLoops chains their outline edges into loops.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;
using ZenviNia.Geometry;

namespace ZenviNia.Ifc
{
    /// <summary>
    /// Planar faces to mesh triangles and back. Mesh vertices are shared through a NodeOctree
    /// whose tags are mesh vertex indices.
    /// </summary>
    internal static class MeshBuilder
    {
        internal class PlanarizeOptions
        {
            // Distance at which loop points count as one.
            internal double Tolerance { get; set; }
            // Largest distance of a loop point from the face plane.
            internal double PlanarTolerance { get; set; }
            // Without it a loop of three or four corners and no holes stays one mesh face.
            internal bool Triangulate { get; set; } = true;
            // Without it points lying on a straight stretch of a loop are left out.
            internal bool useEveryBrepVertex { get; set; } = true;
            internal PlanarizeOptions(double tolerance)
            {
                Tolerance = tolerance;
                // Both tolerances start equal; a PlanarTolerance of zero or less turns off the
                // check that loop points lie on the face plane.
                PlanarTolerance = tolerance;
            }
        }

        // One mesh of several, sharing nothing.
        internal static Mesh CombineMeshes(Mesh[] meshes)
        {
            if (meshes == null)
                return null;
            Mesh result = new Mesh();
            foreach (Mesh m in meshes)
            {
                if (m == null)
                    continue;
                // Indices of later meshes are shifted by the vertex count already copied: after a
                // first mesh of 4 vertices, vertex 0 of the second becomes 4. Vertices are not
                // merged, so coincident points stay separate.
                int offset = result.Vertices.Count;
                foreach (Point3d p in m.Vertices.ToPoint3dArray())
                    result.Vertices.Add(p);
                for (int i = 0; i < m.Faces.Count; i++)
                {
                    MeshFace f = m.Faces.GetFace(i);
                    if (f.IsQuad)
                        result.Faces.AddFace(f.A + offset, f.B + offset, f.C + offset, f.D + offset);
                    else
                        result.Faces.AddFace(f.A + offset, f.B + offset, f.C + offset);
                }
            }
            // Only vertex positions and faces are copied; null meshes are skipped, and null is
            // returned when no face came through at all.
            return result.Faces.Count == 0 ? null : result;
        }

        internal static bool constructFace(Brep brep, Plane plane, Polyline outline, List<IEnumerable<Point3d>> loops, NodeOctree octree, PlanarizeOptions options, ref Mesh mesh, ref string error)
        {
            // The outline is used only when loops is null.
            return AddBrep(brep, plane, outline, loops, octree, options, ref mesh, ref error);
        }

        /// <summary>
        /// Triangulates one planar face given by its loops (the outer one is the largest) and adds
        /// it to mesh. The triangles turn the way the outer loop turns. Brep is the planar face the
        /// loops bound, if one was made; the loops alone define the result.
        /// </summary>
        internal static bool AddBrep(Brep brep, Plane plane, IEnumerable<Point3d> points, IEnumerable<IEnumerable<Point3d>> loops, NodeOctree octree, PlanarizeOptions options, ref Mesh mesh, ref string error)
        {
            double tol = options.Tolerance;
            List<List<Point3d>> rings = new List<List<Point3d>>();
            // A null loops collection makes the points argument the only loop.
            foreach (IEnumerable<Point3d> loop in loops ?? new[] { points })
            {
                List<Point3d> ring = CleanLoop(loop, tol);
                // With useEveryBrepVertex off, the loop is closed so RemoveCollinear also sees the
                // corner at its start, then cleaned again so the repeated closing point goes;
                // loops of three points are left as they are.
                if (!options.useEveryBrepVertex && ring.Count > 3)
                {
                    Polyline closed = new Polyline(ring);
                    closed.Add(ring[0]);
                    ring = CleanLoop(CurveApproximator.RemoveCollinear(closed, tol), tol);
                }
                // Loops that fall below three distinct points are dropped without an error, unless
                // no loop remains.
                if (ring.Count > 2)
                    rings.Add(ring);
            }
            if (rings.Count == 0)
            {
                error = "no loop with three distinct points";
                return false;
            }
            // An invalid plane is replaced by one through the first point of the loop with the
            // longest PolygonNormal, with that normal.
            if (!plane.IsValid)
            {
                List<Point3d> largest = rings.OrderByDescending(x => BasicOpenNurbs.PolygonNormal(x).Length).First();
                plane = new Plane(largest[0], BasicOpenNurbs.PolygonNormal(largest));
            }
            // Checked again because loops with no usable normal still give no valid plane.
            if (!plane.IsValid)
            {
                error = "loops have no plane";
                return false;
            }
            List<List<Point2d>> flat = new List<List<Point2d>>();
            foreach (List<Point3d> ring in rings)
            {
                List<Point2d> ring2d = new List<Point2d>();
                foreach (Point3d p in ring)
                {
                    Point3d q;
                    plane.RemapToPlaneSpace(p, out q);
                    // In plane space Z is the distance from the plane, so any point farther than
                    // PlanarTolerance fails the whole face.
                    if (options.PlanarTolerance > 0 && Math.Abs(q.Z) > options.PlanarTolerance)
                    {
                        error = "point " + p.ToString() + " is " + Math.Abs(q.Z).ToString() + " off the face plane";
                        return false;
                    }
                    ring2d.Add(new Point2d(q.X, q.Y));
                }
                flat.Add(ring2d);
            }
            // The outer loop is the one with the largest enclosed area in the plane, whatever its
            // place in loops.
            int outer = 0;
            for (int i = 1; i < flat.Count; i++)
                if (Math.Abs(Area(flat[i])) > Math.Abs(Area(flat[outer])))
                    outer = i;
            // A negative signed area means the outer loop runs clockwise in plane coordinates. The
            // triangles are built counter-clockwise and flipped back at the end so they turn as
            // the outer loop does.
            bool reversed = Area(flat[outer]) < 0;
            List<int> order = new List<int> { outer };
            // Outer loop first, since Triangulate treats polygon[0] as the ring and the rest as
            // holes.
            order.AddRange(Enumerable.Range(0, flat.Count).Where(x => x != outer));

            List<int> ids = new List<int>();
            List<Point2d> coords = new List<Point2d>();
            List<List<int>> polygon = new List<List<int>>();
            foreach (int r in order)
            {
                List<int> ring = new List<int>();
                for (int j = 0; j < rings[r].Count; j++)
                {
                    // Each point gets a local index into coords and, at the same position in ids,
                    // its mesh vertex index; points within the octree tolerance of an existing
                    // vertex reuse it.
                    ring.Add(coords.Count);
                    coords.Add(flat[r][j]);
                    ids.Add(VertexIndex(mesh, octree, rings[r][j]));
                }
                // Outer loop counter-clockwise, holes clockwise.
                if ((Area(flat[r]) < 0) == (r == outer))
                    ring.Reverse();
                polygon.Add(ring);
            }
            List<int[]> triangles;
            // With Triangulate off, a single ring of three or four points becomes one triangle or
            // quad unchanged.
            if (!options.Triangulate && polygon.Count == 1 && polygon[0].Count <= 4)
                triangles = new List<int[]> { polygon[0].ToArray() };
            else
                triangles = Triangulate(coords, polygon);
            foreach (int[] t in triangles)
            {
                int[] v = t.Select(x => ids[x]).ToArray();
                // A triangle whose corners map to fewer distinct mesh vertices, as when two nearby
                // loop points weld to one vertex, is skipped.
                if (v.Distinct().Count() < v.Length)
                    continue;
                // Reversing the corner order restores the turning of the input outer loop.
                if (reversed)
                    Array.Reverse(v);
                if (v.Length == 4)
                    mesh.Faces.AddFace(v[0], v[1], v[2], v[3]);
                else
                    mesh.Faces.AddFace(v[0], v[1], v[2]);
            }
            return true;
        }

        /// <summary>
        /// Splits a mesh into regions of connected faces that lie in one plane. Per region the
        /// outer loop comes first, then the holes; loops are closed polylines that turn as the
        /// faces do. Null for a mesh without faces.
        /// </summary>
        internal static List<List<Polyline>> ExtractPlanarRegions(Mesh mesh, bool removeCollinear, double tolerance)
        {
            if (mesh == null || mesh.Faces.Count == 0)
                return null;
            // Vertices closer than tolerance are welded to one index into points. Weld maps each
            // mesh vertex index to that welded index, so faces that meet only through duplicate
            // vertices still share edges.
            NodeOctree octree = new NodeOctree(tolerance);
            List<Point3d> points = new List<Point3d>();
            List<int> weld = new List<int>();
            foreach (Point3d p in mesh.Vertices.ToPoint3dArray())
            {
                TreeNode<int, PointLocation> node = octree.FindEqual(p);
                if (node == null)
                {
                    node = octree.Add(points.Count, p);
                    points.Add(p);
                }
                weld.Add(node.Index);
            }
            List<List<List<int>>> polygons = new List<List<List<int>>>();
            for (int i = 0; i < mesh.Faces.Count; i++)
            {
                MeshFace f = mesh.Faces.GetFace(i);
                int a = weld[f.A], b = weld[f.B], c = weld[f.C];
                if (f.IsQuad)
                {
                    int d = weld[f.D];
                    Plane pln = new Plane(points[a], points[b], points[c]);
                    // A quad counts as planar when its fourth corner lies within tolerance of the
                    // plane of the first three. A non-planar quad, or one whose first three
                    // corners fix no plane, is split along the diagonal from a to c into two
                    // one-loop polygons.
                    if (!pln.IsValid || pln.ClosestPoint(points[d]).DistanceTo(points[d]) > tolerance)
                    {
                        polygons.Add(new List<List<int>> { new List<int> { a, b, c } });
                        polygons.Add(new List<List<int>> { new List<int> { a, c, d } });
                        continue;
                    }
                    polygons.Add(new List<List<int>> { new List<int> { a, b, c, d } });
                }
                else
                    polygons.Add(new List<List<int>> { new List<int> { a, b, c } });
            }
            return MergeCoplanar(points, polygons, tolerance, removeCollinear);
        }

        /// <summary>
        /// Groups polygons (each a list of loops of point indices) that share edges and lie in one
        /// plane within tolerance, and returns the boundary loops of every group, outer loop first.
        /// Polygons without area are left out.
        /// </summary>
        internal static List<List<Polyline>> MergeCoplanar(List<Point3d> points, List<List<List<int>>> polygons, double tolerance, bool removeCollinear)
        {
            int n = polygons.Count;
            Vector3d[] normals = new Vector3d[n];
            Dictionary<long, List<int>> edgeFaces = new Dictionary<long, List<int>>();
            for (int i = 0; i < n; i++)
            {
                // Consecutive repeated indices are removed from every loop, changing the caller's
                // list in place, and loops left with under three points are dropped.
                polygons[i] = polygons[i].Select(WithoutRepeats).Where(x => x.Count > 2).ToList();
                if (polygons[i].Count == 0)
                    continue;
                Vector3d normal = BasicOpenNurbs.PolygonNormal(polygons[i][0].ConvertAll(x => points[x]));
                // A polygon whose normal is shorter than tolerance squared keeps a zero normal. It
                // therefore seeds no region, adds no edges and is never joined to a region.
                if (normal.Length < tolerance * tolerance)
                    continue;
                normal.Unitize();
                normals[i] = normal;
                foreach (List<int> loop in polygons[i])
                    for (int j = 0; j < loop.Count; j++)
                    {
                        // Undirected keys let two faces that run an edge in opposite directions
                        // meet under one entry.
                        long key = EdgeKey(loop[j], loop[(j + 1) % loop.Count], false);
                        List<int> list;
                        if (!edgeFaces.TryGetValue(key, out list))
                            edgeFaces[key] = list = new List<int>();
                        list.Add(i);
                    }
            }
            // -1 marks a polygon not yet in any region; otherwise the entry holds the index of the
            // region's seed.
            int[] region = Enumerable.Repeat(-1, n).ToArray();
            List<List<Polyline>> result = new List<List<Polyline>>();
            for (int seed = 0; seed < n; seed++)
            {
                if (region[seed] >= 0 || normals[seed].IsZero)
                    continue;
                Vector3d normal = normals[seed];
                // The seed fixes the plane of the whole region, so every member is measured
                // against it and small tilts cannot add up from face to face.
                Plane plane = new Plane(points[polygons[seed][0][0]], normal);
                List<int> members = new List<int> { seed };
                region[seed] = seed;
                // members grows while it is walked, giving a breadth-first flood across shared
                // edges.
                for (int m = 0; m < members.Count; m++)
                {
                    foreach (List<int> loop in polygons[members[m]])
                        for (int j = 0; j < loop.Count; j++)
                        {
                            List<int> shared = edgeFaces[EdgeKey(loop[j], loop[(j + 1) % loop.Count], false)];
                            // Only edges shared by exactly two polygons carry the region over;
                            // open edges and edges of three or more faces stop it.
                            if (shared.Count != 2)
                                continue;
                            foreach (int other in shared)
                            {
                                // Neighbours whose normal has no positive dot product with the
                                // seed normal stay out, so a face folded back onto the same plane
                                // starts its own region.
                                if (region[other] >= 0 || BasicOpenNurbs.Dot(normals[other], normal) <= 0)
                                    continue;
                                // Every point of the neighbour must lie within tolerance of the
                                // seed plane.
                                if (polygons[other].SelectMany(x => x).Any(x => plane.ClosestPoint(points[x]).DistanceTo(points[x]) > tolerance))
                                    continue;
                                region[other] = seed;
                                members.Add(other);
                            }
                        }
                }
                List<List<int>> boundary = BoundaryLoops(members.SelectMany(x => polygons[x]).ToList());
                List<Tuple<double, Polyline>> loops = new List<Tuple<double, Polyline>>();
                foreach (List<int> loop in boundary)
                {
                    Polyline pl = new Polyline(loop.Select(x => points[x]));
                    // The polyline is closed by repeating its first point, so Count > 3 below
                    // means at least three distinct corners.
                    pl.Add(pl[0]);
                    if (removeCollinear)
                        pl = CurveApproximator.RemoveCollinear(pl, tolerance);
                    if (pl.Count > 3)
                        loops.Add(new Tuple<double, Polyline>(BasicOpenNurbs.Dot(BasicOpenNurbs.PolygonNormal(loop.ConvertAll(x => points[x])), normal), pl));
                }
                // A region with no loop turning with its normal gives no result entry.
                if (loops.Count == 0 || loops.Max(x => x.Item1) <= 0)
                    continue;
                // Sorting descending puts the loop that agrees most with the normal first, so the
                // outer loop leads and holes follow.
                loops = loops.OrderByDescending(x => x.Item1).ToList();
                result.Add(loops.ConvertAll(x => x.Item2));
            }
            return result;
        }

        /// <summary>
        /// Drops consecutive repeats and trailing copies of the first index: [3, 3, 5, 7, 3] gives
        /// [3, 5, 7].
        /// </summary>
        private static List<int> WithoutRepeats(List<int> loop)
        {
            List<int> result = new List<int>();
            foreach (int i in loop)
                if (result.Count == 0 || result[result.Count - 1] != i)
                    result.Add(i);
            while (result.Count > 1 && result[0] == result[result.Count - 1])
                result.RemoveAt(result.Count - 1);
            return result;
        }
        /// <summary>
        /// Packs two indices into one long, with a in the high 32 bits and b in the low ones; the
        /// uint cast keeps a negative b from filling the high bits. Undirected keys put the smaller
        /// index first, so (5, 2) and (2, 5) both give 2 &lt;&lt; 32 | 5.
        /// </summary>
        private static long EdgeKey(int a, int b, bool directed)
        {
            if (!directed && a > b)
                return ((long)b << 32) | (uint)a;
            return ((long)a << 32) | (uint)b;
        }
        // Directed edges whose reverse is not among them, chained into loops.
        private static List<List<int>> BoundaryLoops(List<List<int>> loops)
        {
            Dictionary<long, int> count = new Dictionary<long, int>();
            foreach (List<int> loop in loops)
                for (int j = 0; j < loop.Count; j++)
                {
                    long key = EdgeKey(loop[j], loop[(j + 1) % loop.Count], true);
                    int c;
                    count.TryGetValue(key, out c);
                    count[key] = c + 1;
                }
            Dictionary<int, List<int>> outgoing = new Dictionary<int, List<int>>();
            foreach (List<int> loop in loops)
                for (int j = 0; j < loop.Count; j++)
                {
                    int a = loop[j], b = loop[(j + 1) % loop.Count];
                    // An edge whose reverse also occurs lies between two member faces and is not
                    // boundary.
                    if (count.ContainsKey(EdgeKey(b, a, true)))
                        continue;
                    List<int> list;
                    if (!outgoing.TryGetValue(a, out list))
                        outgoing[a] = list = new List<int>();
                    list.Add(b);
                }
            List<List<int>> result = new List<List<int>>();
            // Edges are removed as they are followed, and each start is walked again until its
            // outgoing list is empty, so every boundary edge is used by one walk.
            foreach (int start in outgoing.Keys.ToList())
            {
                while (outgoing[start].Count > 0)
                {
                    List<int> loop = new List<int> { start };
                    int current = start;
                    while (true)
                    {
                        List<int> next;
                        if (!outgoing.TryGetValue(current, out next) || next.Count == 0)
                            break;
                        // At a vertex with several outgoing boundary edges, as where two holes
                        // touch at a point, the first listed edge is taken.
                        int to = next[0];
                        next.RemoveAt(0);
                        if (to == start)
                            break;
                        loop.Add(to);
                        current = to;
                    }
                    // Walks that end with fewer than three vertices, from a dead end or a short
                    // cycle, are discarded.
                    if (loop.Count > 2)
                        result.Add(loop);
                }
            }
            return result;
        }

        private static List<Point3d> CleanLoop(IEnumerable<Point3d> loop, double tol)
        {
            List<Point3d> result = new List<Point3d>();
            foreach (Point3d p in loop)
                if (result.Count == 0 || result[result.Count - 1].DistanceTo(p) > tol)
                    result.Add(p);
            // End points within tol of the first point are removed, so an explicitly closed loop
            // loses its closing copy.
            while (result.Count > 1 && result[0].DistanceTo(result[result.Count - 1]) <= tol)
                result.RemoveAt(result.Count - 1);
            return result;
        }
        private static int VertexIndex(Mesh mesh, NodeOctree octree, Point3d p)
        {
            // The octree's tags are indices into this mesh, so one octree must only ever be used
            // with the same mesh.
            TreeNode<int, PointLocation> node = octree.FindEqual(p);
            if (node != null)
                return node.Index;
            int index = mesh.Vertices.Count;
            mesh.Vertices.Add(p);
            octree.Add(index, p);
            return index;
        }
        /// <summary>
        /// Shoelace formula, signed and positive for counter-clockwise rings: the unit square
        /// (0,0), (1,0), (1,1), (0,1) sums 0 + 1 + 1 + 0 = 2 and gives 1.
        /// </summary>
        private static double Area(List<Point2d> ring)
        {
            double a = 0;
            for (int i = 0; i < ring.Count; i++)
            {
                Point2d p = ring[i], q = ring[(i + 1) % ring.Count];
                a += p.X * q.Y - q.X * p.Y;
            }
            return a / 2;
        }
        private static double Cross(Point2d o, Point2d a, Point2d b)
        {
            // Z component of (a - o) x (b - o): positive when o, a, b turn left and zero when they
            // are collinear.
            return (a.X - o.X) * (b.Y - o.Y) - (a.Y - o.Y) * (b.X - o.X);
        }
        private static bool SegmentsCross(Point2d a, Point2d b, Point2d c, Point2d d)
        {
            double d1 = Cross(c, d, a), d2 = Cross(c, d, b), d3 = Cross(a, b, c), d4 = Cross(a, b, d);
            // Only proper crossings count, because all four signs must be strictly opposite.
            // Touching at an end point or running along a segment is not a crossing, which lets a
            // bridge end at a ring vertex.
            return ((d1 > 0 && d2 < 0) || (d1 < 0 && d2 > 0)) && ((d3 > 0 && d4 < 0) || (d3 < 0 && d4 > 0));
        }

        /// <summary>
        /// Ear clipping of a polygon given as an outer ring (counter-clockwise) and holes
        /// (clockwise), all as indices into coords. Each hole is first joined to the outer ring by a
        /// bridge from its right-most point to the nearest ring point it can see.
        /// </summary>
        private static List<int[]> Triangulate(List<Point2d> coords, List<List<int>> polygon)
        {
            List<int> ring = new List<int>(polygon[0]);
            // Holes are joined in order of their right-most x, largest first.
            foreach (List<int> hole in polygon.Skip(1).OrderByDescending(h => h.Max(x => coords[x].X)))
            {
                int start = hole.OrderByDescending(x => coords[x].X).First();
                Point2d m = coords[start];
                // Visibility is tested against the current ring, which already contains the joined
                // holes, and against every hole.
                List<List<int>> edges = new List<List<int>> { ring };
                edges.AddRange(polygon.Skip(1));
                int bridge = -1;
                double best = double.MaxValue;
                for (int i = 0; i < ring.Count; i++)
                {
                    Point2d p = coords[ring[i]];
                    double d = (p.X - m.X) * (p.X - m.X) + (p.Y - m.Y) * (p.Y - m.Y);
                    // Only points nearer than the best visible one so far are tested, so the
                    // nearest visible ring point wins.
                    if (d >= best)
                        continue;
                    bool visible = true;
                    foreach (List<int> e in edges)
                        for (int j = 0; j < e.Count && visible; j++)
                            if (SegmentsCross(m, p, coords[e[j]], coords[e[(j + 1) % e.Count]]))
                                visible = false;
                    if (visible)
                    {
                        best = d;
                        bridge = i;
                    }
                }
                // A hole with no visible ring point is left out of the ring.
                if (bridge < 0)
                    continue;
                int k = hole.IndexOf(start);
                List<int> splice = new List<int>();
                // j runs to hole.Count inclusive, so start appears at both ends. With bridge point
                // P and hole [h0, h1, h2] starting at h1, the ring holds P, h1, h2, h0, h1, P: a
                // zero-width slit in and out.
                for (int j = 0; j <= hole.Count; j++)
                    splice.Add(hole[(k + j) % hole.Count]);
                splice.Add(ring[bridge]);
                ring.InsertRange(bridge + 1, splice);
            }
            List<int[]> triangles = new List<int[]>();
            while (ring.Count > 3)
            {
                int ear = -1;
                double bestTurn = double.MinValue;
                // The scan stops at the first clean ear. Until then ear holds -2 - i for the
                // corner with the largest cross product, which stays below -1 and so cannot be
                // mistaken for a found ear.
                for (int i = 0; i < ring.Count && ear < 0; i++)
                {
                    int a = ring[(i + ring.Count - 1) % ring.Count], b = ring[i], c = ring[(i + 1) % ring.Count];
                    double turn = Cross(coords[a], coords[b], coords[c]);
                    if (turn > bestTurn)
                    {
                        bestTurn = turn;
                        ear = -2 - i;
                    }
                    // Clockwise and straight corners cannot be ears.
                    if (turn <= 0)
                        continue;
                    bool empty = true;
                    foreach (int o in ring)
                    {
                        Point2d q = coords[o];
                        // Points with the same coordinates as a corner are skipped, which covers
                        // the points duplicated by a bridge.
                        if (q.Equals(coords[a]) || q.Equals(coords[b]) || q.Equals(coords[c]))
                            continue;
                        // A point inside, or on an edge of, the counter-clockwise triangle blocks
                        // the ear.
                        if (Cross(coords[a], coords[b], q) >= 0 && Cross(coords[b], coords[c], q) >= 0 && Cross(coords[c], coords[a], q) >= 0)
                        {
                            empty = false;
                            break;
                        }
                    }
                    if (empty)
                        ear = i;
                }
                // With no clean ear (rounding on nearly straight loops), the sharpest convex corner
                // is cut.
                if (ear < 0)
                    ear = -2 - ear;
                // The triangle is the corner and its two ring neighbours; removing the corner
                // leaves a ring one shorter, down to the last three.
                triangles.Add(new[] { ring[(ear + ring.Count - 1) % ring.Count], ring[ear], ring[(ear + 1) % ring.Count] });
                ring.RemoveAt(ear);
            }
            if (ring.Count == 3)
                triangles.Add(ring.ToArray());
            return triangles;
        }
    }
}
