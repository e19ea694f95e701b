/*
 * Builds polygon topology from an IFC face set by merging points within tolerance into shared
 * vertices and pairing faces that share an edge. It then writes that topology back as a faceted
 * brep, with coplanar neighbouring faces merged. Vertices are found again through a NodeOctree
 * keyed by vertex index, and edges through a dictionary keyed by the ordered pair of vertex
 * indices. Each face record holds its loops, and each loop holds its vertex indices, its points
 * and its edge uses.
 */
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;
using ZenviNia.Ifc;

namespace ZenviNia.Geometry
{
    internal class TopologyVertex
    {
        internal int index;
        internal Point3d loc;
        internal TopologyVertex(int index, Point3d loc)
        {
            this.index = index;
            this.loc = loc;
        }
    }

    // One edge between two faces: prev is the first face that uses it, next the second.
    internal class EdgeUse
    {
        /// <summary>
        /// oBegin and oEnd keep the vertex order of the loop that first created the edge.
        /// </summary>
        internal TopologyVertex oBegin, oEnd;
        internal BrepFaceRecord prev, next;
        internal EdgeUse(BrepFaceRecord host, TopologyVertex begin, TopologyVertex end)
        {
            prev = host;
            oBegin = begin;
            oEnd = end;
        }
    }

    internal class FaceLoop
    {
        internal List<int> pts;
        internal List<Point3d> pPts;
        internal List<EdgeUse> edges;
        internal FaceLoop(BrepFaceRecord host, List<int> indexes, List<EdgeUse> edges, Polyline points)
        {
            pts = indexes;
            pPts = new List<Point3d>(points);
            this.edges = edges;
        }
        internal FaceLoop(BrepFaceRecord host, List<TopologyVertex> vertices, List<EdgeUse> edges)
        {
            pts = vertices.ConvertAll(x => x.index);
            pPts = vertices.ConvertAll(x => x.loc);
            // The first point is repeated at the end, so pPts is closed and holds one more point
            // than pts.
            if (pPts.Count > 0)
                pPts.Add(pPts[0]);
            this.edges = edges;
        }
    }

    internal class BrepFaceRecord
    {
        internal int index;
        internal List<FaceLoop> loops = new List<FaceLoop>();
        internal Vector3d Normal;
        // A record made with a topology is registered in it under index.
        internal BrepFaceRecord(BrepTopology data, int index, Vector3d normal)
        {
            this.index = index;
            Normal = normal;
            if (data != null)
                data.faces[index] = this;
        }
    }

    /// <summary>
    /// Polygonal faces with shared vertices and edges, built from a brep (see
    /// IfcConnectedFaceSet.BuildBrepTopology) or from the faces of a face set.
    /// </summary>
    internal class BrepTopology
    {
        internal Dictionary<int, TopologyVertex> vertices = new Dictionary<int, TopologyVertex>();
        internal Dictionary<int, BrepFaceRecord> faces = new Dictionary<int, BrepFaceRecord>();

        internal BrepTopology() { }
        internal BrepTopology(IfcConnectedFaceSet faceSet)
        {
            double tol = faceSet.Database.Tolerance;
            NodeOctree octree = new NodeOctree(tol);
            Dictionary<long, EdgeUse> edges = new Dictionary<long, EdgeUse>();
            foreach (IfcFace face in faceSet.CfsFaces)
            {
                BrepFaceRecord record = null;
                // Outer bounds are ordered first, so the face normal comes from the outer loop
                // whenever that loop is usable.
                foreach (IfcFaceBound bound in face.Bounds.OrderBy(x => x is IfcFaceOuterBound ? 0 : 1))
                {
                    Polyline polyline = bound.Bound == null ? null : bound.Bound.Polyline(tol);
                    if (polyline == null)
                        continue;
                    // A bound with false orientation is reversed, so every loop runs in the face's
                    // sense.
                    if (!bound.Orientation)
                        polyline.Reverse();
                    List<TopologyVertex> loop = new List<TopologyVertex>();
                    foreach (Point3d p in polyline)
                    {
                        TreeNode<int, PointLocation> node = octree.FindEqual(p);
                        TopologyVertex vertex;
                        if (node == null)
                        {
                            // A point with no vertex within tolerance gets the next index,
                            // vertices.Count, and is added to the octree under that index.
                            // Dictionary keys therefore run 0, 1, 2 without gaps.
                            vertex = vertices[vertices.Count] = new TopologyVertex(vertices.Count, p);
                            octree.Add(vertex.index, p);
                        }
                        else
                            vertex = vertices[node.Index];
                        // Consecutive points that merged into one vertex are kept only once.
                        if (loop.Count == 0 || loop[loop.Count - 1] != vertex)
                            loop.Add(vertex);
                    }
                    // A closed polyline repeats its first point, and dropping it leaves each
                    // vertex once. Loops with fewer than three vertices are then skipped.
                    if (loop.Count > 1 && loop[0] == loop[loop.Count - 1])
                        loop.RemoveAt(loop.Count - 1);
                    if (loop.Count < 3)
                        continue;
                    if (record == null)
                        record = new BrepFaceRecord(this, faces.Count, BasicOpenNurbs.PolygonNormal(loop.ConvertAll(x => x.loc)));
                    List<EdgeUse> loopEdges = new List<EdgeUse>();
                    for (int i = 0; i < loop.Count; i++)
                    {
                        TopologyVertex a = loop[i], b = loop[(i + 1) % loop.Count];
                        // The smaller index goes in the upper 32 bits, so both directions share
                        // one key: vertices 5 and 2 give (2 << 32) | 5 either way.
                        long key = a.index < b.index ? ((long)a.index << 32) | (uint)b.index : ((long)b.index << 32) | (uint)a.index;
                        EdgeUse edge;
                        if (edges.TryGetValue(key, out edge))
                        {
                            // Only the second face that meets an edge is recorded as next. A later
                            // face, or the same face meeting it again, leaves the edge unchanged.
                            if (edge.next == null && edge.prev != record)
                                edge.next = record;
                        }
                        else
                            edges[key] = edge = new EdgeUse(record, a, b);
                        loopEdges.Add(edge);
                    }
                    record.loops.Add(new FaceLoop(record, loop, loopEdges));
                }
            }
        }

        /// <summary>
        /// Faceted brep of this topology, with neighbouring faces that lie in one plane merged
        /// into one face.
        /// </summary>
        internal List<IfcRepresentationItem> ToFacetedBrep(DatabaseIfc db, IfcRepresentationItem.GeometryOptimizeOptions options)
        {
            List<Point3d> points = new List<Point3d>();
            Dictionary<int, int> pointIndex = new Dictionary<int, int>();
            foreach (TopologyVertex v in vertices.Values)
            {
                // Vertices are renumbered by their position in enumeration order, so polygon
                // indices address the points list.
                pointIndex[v.index] = points.Count;
                points.Add(v.loc);
            }
            List<List<List<int>>> polygons = faces.Values.Select(f => f.loops.Select(l => l.pts.Select(i => pointIndex[i]).ToList()).ToList()).ToList();
            // Each merged region is a list of polylines; the first becomes the outer bound and the
            // rest become inner bounds.
            List<List<Polyline>> regions = MeshBuilder.MergeCoplanar(points, polygons, options.Tolerance, true);
            List<IfcFace> ifcFaces = new List<IfcFace>();
            // One octree and one list are passed to every bound of every face.
            NodeOctree octree = new NodeOctree(db.Tolerance);
            List<int> entities = new List<int>();
            foreach (List<Polyline> region in regions)
            {
                IfcFaceOuterBound outer = new IfcFaceOuterBound(db, region[0], octree, entities);
                if (region.Count == 1)
                    ifcFaces.Add(new IfcFace(outer));
                else
                {
                    List<IfcFaceBound> bounds = new List<IfcFaceBound> { outer };
                    bounds.AddRange(region.Skip(1).Select(x => new IfcFaceBound(db, x, octree, entities)));
                    ifcFaces.Add(new IfcFace(bounds));
                }
            }
            // The result is null, not an empty list, when merging leaves no faces.
            if (ifcFaces.Count == 0)
                return null;
            return new List<IfcRepresentationItem> { new IfcFacetedBrep(new IfcClosedShell(ifcFaces)) };
        }
    }
}
