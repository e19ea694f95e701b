/*
 * Defines a faceted boundary-representation solid whose boundary is one closed shell of polygonal
 * faces, and converts it to and from Rhino geometry. GenerateBrep first calls CreateBrepFromFaces,
 * which merges coincident points through an octree, builds one planar Brep per face and joins
 * them; if that fails it falls back to the base class. GenerateGeometry can return a mesh instead,
 * and OptimizeGeometryWorker rebuilds the solid from a mesh or from the optimised shell.
 * RemoveDegenerate edits the shell in place: it merges close points, splits outer loops along
 * edges of other faces, strips spikes and repeats, and uses RemoveDuplicateFace to drop each pair
 * of faces that have the same points.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;
using ZenviNia.Geometry;
using Model = Tekla.Structures.Model.Model;
using StructureModel = ZenviNia.Structure.StructureModel;
using TEKLAPart = ZenviNia.Structure.TEKLA.TEKLAPart;

namespace ZenviNia.Ifc
{
    [Serializable]
    public class IfcFacetedBrep : IfcManifoldSolidBrep
    {
        internal IfcFacetedBrep()
        {
        }

        /// <summary>
        /// Duplicates brep into db; the base constructor does the copying according to options.
        /// </summary>
        internal IfcFacetedBrep(DatabaseIfc db, IfcFacetedBrep brep, DuplicateOptions options) : base(db, brep, options)
        {
        }

        /// <summary>
        /// Uses outer as the closed shell that bounds the solid.
        /// </summary>
        public IfcFacetedBrep(IfcClosedShell outer) : base(outer)
        {
        }
        
        /// <summary>
        /// Delegates to the outer shell, whose method takes structureModel as its first argument
        /// rather than in this method's order.
        /// </summary>
        internal TEKLAPart CreateTeklaPart(System.Guid guid, Transform transform, Model model, StructureModel structureModel, string profName, string role, bool flag, double value)
        {
            return Outer.CreateTeklaPart(structureModel, guid, transform, model, profName, role, flag, value);
        }

        /// <summary>
        /// Returns null for releases before IFC4 or when the faces cannot be converted, so callers
        /// can keep this item. The shell is passed as closed (IfcLogicalEnum.TRUE), using the
        /// tolerance from the context options.
        /// </summary>
        internal override IfcRepresentationItem ToTessellated(IfcRoot.RootContext context)
        {
            if (context.mRelease >= ReleaseVersion.IFC4)
            {
                IfcRepresentationItem tess = ConvertToTessellated(Outer.CfsFaces, IfcLogicalEnum.TRUE, context.mOptions.mTolerance);
                if (tess != null)
                {
                    ReplaceDatabase(tess);
                    return tess;
                }
            }
            return null;
        }
        /// <summary>
        /// Holds one face for CreateBrepFromFaces as lists of point ids, which are keys into that
        /// method's uniquePts. The first loop is the outer boundary and any others are holes.
        /// Triangles cut from non-planar faces carry Plane.Unset.
        /// </summary>
        private class PlanarFace
        {
            internal List<List<int>> Loops = new List<List<int>>();
            internal Plane FacePlane;
            internal PlanarFace(List<int> a, Plane b)
            {
                Loops.Add(a);
                FacePlane = b;
            }
            internal PlanarFace(List<List<int>> a, Plane b)
            {
                Loops.AddRange(a);
                FacePlane = b;
            }
        }
        /// <summary>
        /// Builds the shell from mesh using the database tolerance, with a fresh reference list
        /// that the caller does not see.
        /// </summary>
        public IfcFacetedBrep(DatabaseIfc db, Mesh mesh) : this(db, mesh, new IfcRepresentationItem.GeometryToIfcOptions(db.Tolerance, db), new List<int>())
        { }
        /// <summary>
        /// When refs is given, this brep's StepId is added to it after the shell is built from the
        /// mesh.
        /// </summary>
        internal IfcFacetedBrep(DatabaseIfc db, Mesh mesh, IfcRepresentationItem.GeometryToIfcOptions options, List<int> refs) : base(new IfcClosedShell(db, mesh, options, refs))
        {
            if (refs != null)
                refs.Add(StepId);
        }
        /// <summary>
        /// The face-by-face rebuild is used only when it gives a valid Brep; a null or invalid
        /// result falls back to the base implementation.
        /// </summary>
        internal override Brep GenerateBrep(IfcRepresentationItem.GeometryGenerateOptions options)
        {
            Brep ret = CreateBrepFromFaces(options);
            if (ret != null && ret.IsValid)
                return ret;
            return base.GenerateBrep(options);
        }
        /// <summary>
        /// Returns null whenever a face cannot be handled, and also when any step throws, because
        /// the catch at the end swallows the exception. Every face must be bounded by poly loops.
        /// Points are merged by location, each face becomes one planar Brep, and the pieces are
        /// joined, or merged if they do not join into one.
        /// </summary>
        private Brep CreateBrepFromFaces(IfcRepresentationItem.GeometryGenerateOptions options)
        {
            try
            {
                double devTolerance = options.DeviationTolerance;
                double tolerance = options.Tolerance;
                List<IfcFace> faces = Outer.CfsFaces.ToList();

                // uniquePts maps the StepId of the first point seen at a location to its
                // coordinates. A later point that the octree finds within devTolerance is never
                // added. Its id becomes that node's id instead, so with a tolerance of 0.001,
                // point #25 at (0,0,0.0001) is recorded as #10 if #10 sits at the origin.
                Dictionary<int, Point3d> uniquePts = new Dictionary<int, Point3d>();
                NodeOctree octree = new NodeOctree(devTolerance);

                // planarDefs holds faces ready to build. degenPlanarDefs holds single-loop faces
                // with no valid fitting plane, as pairs of face StepId and point ids.
                List<PlanarFace> planarDefs = new List<PlanarFace>();
                List<Tuple<int, List<int>>> degenPlanarDefs = new List<Tuple<int, List<int>>>();
                foreach (IfcFace face in faces)
                {
                    List<IfcFaceBound> bounds = face.GetBounds();
                    // A face without bounds aborts the whole conversion.
                    if (bounds.Count < 1)
                        return null;
                    // Only poly loops are handled, and the first bound is taken as the outer one.
                    IfcPolyLoop pl = bounds[0].Bound as IfcPolyLoop;// Outer bound
                    if (pl == null)
                        return null;
                    List<int> faceDef = new List<int>();
                    // ptHash is shared by all loops of this face, so a point that repeats, such as
                    // a closing point equal to the first, is kept once per face.
                    HashSet<int> ptHash = new HashSet<int>();
                    Polyline ply = new Polyline();
                    foreach (IfcCartesianPoint cp in pl.Polygon)
                    {
                        Point3d pt = cp.Location;
                        int ptId = cp.StepId;
                        if (!uniquePts.TryGetValue(cp.StepId, out pt))
                        {
                            pt = cp.Location;
                            TreeNode<int, ZenviNia.Geometry.PointLocation> node = octree.FindEqual(pt);
                            if (node == null)
                            {
                                uniquePts[cp.StepId] = pt;
                                octree.Add(ptId, pt);
                            }
                            else
                            {
                                ptId = node.Index;
                                pt = node.Value.Location;
                            }
                        }
                        if (ptHash.Add(ptId))
                        {
                            faceDef.Add(ptId);
                            ply.Add(pt);
                        }
                    }
                    // Faces that shrink to fewer than three distinct points are skipped and leave
                    // no trace, without aborting the conversion.
                    if (faceDef.Count > 2)
                    {
                        // A face with an invalid fitted plane and holes aborts the conversion.
                        // Without holes it is deferred to the splitting pass below.
                        Plane plane = CurveApproximator.GetPlane(ply, tolerance);
                        if (plane.IsValid)
                        {
                            if (bounds.Count == 1)
                                planarDefs.Add(new PlanarFace(faceDef, plane));
                            else
                            {
                                // The outer loop stays first and each inner loop follows in bound
                                // order. faceDef is reused to collect each inner loop in turn.
                                List<List<int>> defList = new List<List<int>>() { faceDef };
                                faceDef = new List<int>();
                                foreach (IfcFaceBound fb in bounds.Skip(1))
                                {
                                    IfcPolyLoop pl2 = fb.Bound as IfcPolyLoop;
                                    if (pl2 == null)
                                        return null;
                                    foreach (IfcCartesianPoint cp in pl2.Polygon)
                                    {
                                        Point3d pt = Point3d.Unset;
                                        int ptId = cp.StepId;
                                        if (!uniquePts.TryGetValue(cp.StepId, out pt))
                                        {
                                            pt = cp.Location;
                                            TreeNode<int, ZenviNia.Geometry.PointLocation> node = octree.FindEqual(pt);
                                            if (node == null)
                                            {
                                                uniquePts[cp.StepId] = pt;
                                                octree.Add(ptId, pt);
                                            }
                                            else
                                            {
                                                ptId = node.Index;
                                                pt = node.Value.Location;
                                            }
                                        }
                                        if (ptHash.Add(ptId))
                                        {
                                            // Inner-loop points must lie on the outer loop's plane
                                            // within tolerance, otherwise the whole conversion
                                            // returns null and GenerateBrep falls back to the base
                                            // geometry.
                                            if (plane.ClosestPoint(pt).DistanceTo(pt) > tolerance)
                                                return null;
                                            faceDef.Add(ptId);
                                        }
                                    }
                                    defList.Add(faceDef);
                                    faceDef = new List<int>();
                                }
                                planarDefs.Add(new PlanarFace(defList, plane));
                            }
                        }
                        else if (bounds.Count == 1)
                            degenPlanarDefs.Add(new Tuple<int, List<int>>(face.StepId, faceDef));
                        else
                            return null;
                    }
                }
                // Larger non-planar faces are handled first. Each is cut into triangles until its
                // remaining points fit the chosen plane.
                foreach (Tuple<int, List<int>> tpl in degenPlanarDefs.OrderByDescending(x => x.Item2.Count))
                {
                    List<int> faceDef = tpl.Item2;
                    // Faces with three or four points are passed on as they are, since the build
                    // step makes them from corner points.
                    if (faceDef.Count < 5)
                    {
                        planarDefs.Add(new PlanarFace(faceDef, Plane.Unset));
                        continue;
                    }
                    List<Tuple<Plane, List<int>>> remainderPlanes = new List<Tuple<Plane, List<int>>>();
                    List<Point3d> pts = faceDef.ConvertAll(x => uniquePts[x]);
                    // Tries every triple of points, so five points give 10 candidate planes. For
                    // each valid plane it records the ids of the other points lying farther than
                    // tolerance from it.
                    for (int i = 0; i < faceDef.Count - 2; i++)
                    {
                        Point3d pt1 = pts[i];
                        for (int j = i + 1; j < faceDef.Count - 1; j++)
                        {
                            Point3d pt2 = pts[j];
                            for (int k = j + 1; k < faceDef.Count; k++)
                            {
                                Point3d pt3 = pts[k];
                                Plane plane = new Plane(pt1, pt2, pt3);
                                if (plane.IsValid)
                                {
                                    List<int> ids = new List<int>();
                                    for (int m = 0; m < faceDef.Count; m++)
                                        if (m != i && m != j && m != k)
                                            if (plane.ClosestPoint(pts[m]).DistanceTo(pts[m]) > tolerance)
                                                ids.Add(faceDef[m]);
                                    remainderPlanes.Add(new Tuple<Plane, List<int>>(plane, ids));
                                }
                            }
                        }
                    }
                    // The plane leaving the fewest points off it is chosen. If no triple gives a
                    // valid plane, First throws and the method returns null through the catch.
                    Tuple<Plane, List<int>> first = remainderPlanes.OrderBy(x => x.Item2.Count).First();
                    Plane pln = first.Item1;
                    // The outline is projected onto the chosen plane and closed by repeating its
                    // first point. pl therefore has one more entry than faceDef, and pl.Count - 2
                    // is the index of the last real vertex.
                    Polyline pl = new Polyline();
                    foreach (Point3d pt in pts)
                        pl.Add(pln.ClosestPoint(pt));
                    pl.Add(pl[0]);
                    foreach (int id in first.Item2)
                    {
                        _ = uniquePts[id];
                        // removeHigh is the previous vertex and removeLow the next one, wrapping
                        // at the ends. With six vertices (pl.Count 7), index 0 gives removeHigh 5
                        // and removeLow 1.
                        int index = faceDef.IndexOf(id);
                        int removeHigh = index == 0 ? pl.Count - 2 : index - 1;
                        int removeLow = index == pl.Count - 2 ? 0 : index + 1;
                        Point3d ptI = pl[index];
                        Point3d pt1 = pl[removeHigh];
                        Point3d pt2 = pl[removeLow];

                        Line ln = new Line(pt1, pt2);
                        // If the projected point lies on the line between its neighbours, the
                        // triangle they form would be flat. Two triangles reaching one vertex
                        // further each way are cut off instead, and both neighbours are removed
                        // while the point itself stays.
                        if (ln.ClosestPoint(ptI, false).DistanceTo(ptI) < tolerance)
                        {
                            int removeHigh2 = removeHigh == 0 ? pl.Count - 2 : removeHigh - 1;
                            int removeLow2 = removeLow == pl.Count - 2 ? 0 : removeLow + 1;
                            Point3d ptHigh = pl[removeHigh2];
                            Point3d ptLow = pl[removeLow2];
                            Point3d pt_1 = (ptHigh + pt1 + ptI) / 3;
                            Point3d pt_2 = (ptI + pt2 + ptLow) / 3;
                            // The centroid of each cut triangle must fall inside the projected
                            // outline, which rejects cuts across a concave corner.
                            if (!CurveApproximator.IsInsideOutline(pl, pt_1, tolerance))
                                return null;
                            if (!CurveApproximator.IsInsideOutline(pl, pt_2, tolerance))
                                return null;
                            planarDefs.Add(new PlanarFace(new List<int>() { faceDef[removeHigh2], faceDef[removeHigh], faceDef[index] }, Plane.Unset));
                            planarDefs.Add(new PlanarFace(new List<int>() { faceDef[index], faceDef[removeLow], faceDef[removeLow2] }, Plane.Unset));
                            // The next vertex is index 0, so the previous vertex is removed before
                            // index 0 to keep its position valid. The closing duplicate is then
                            // replaced by the new first vertex.
                            if (removeLow == 0)
                            {
                                pl.RemoveAt(removeHigh);
                                pl.RemoveAt(0);
                                pl.RemoveAt(pl.Count - 1);
                                pl.Add(pl[0]);
                                faceDef.RemoveAt(removeHigh);
                                faceDef.RemoveAt(0);
                            }
                            else if (removeHigh == 0)
                            {
                                pl.RemoveAt(removeLow);
                                pl.RemoveAt(0);
                                pl.RemoveAt(pl.Count - 1);
                                pl.Add(pl[0]);
                                faceDef.RemoveAt(removeLow);
                                faceDef.RemoveAt(removeHigh);
                            }
                            else
                            {
                                // The higher index is removed first so the lower index still names
                                // the same vertex.
                                pl.RemoveAt(Math.Max(removeLow, removeHigh));
                                pl.RemoveAt(Math.Min(removeLow, removeHigh));
                                faceDef.RemoveAt(Math.Max(removeLow, removeHigh));
                                faceDef.RemoveAt(Math.Min(removeLow, removeHigh));
                            }
                        }
                        else
                        {
                            // A single triangle from previous, current and next vertex is cut off,
                            // and the current vertex is removed from the face.
                            Point3d ptNew = (ptI + pt1 + pt2) / 3;
                            if (!CurveApproximator.IsInsideOutline(pl, ptNew, tolerance))
                                return null;
                            planarDefs.Add(new PlanarFace(new List<int>() { faceDef[removeHigh], faceDef[index], faceDef[removeLow] }, Plane.Unset));
                            faceDef.RemoveAt(index);
                            // Removing vertex 0 also removes the closing duplicate, so the outline
                            // is closed again from the new first vertex.
                            if (index == 0)
                            {
                                pl.RemoveAt(0);
                                pl.RemoveAt(pl.Count - 1);
                                pl.Add(pl[0]);
                            }
                            else
                                pl.RemoveAt(index);
                        }
                    }
                    // The remaining outline keeps its original point ids. The projection served
                    // only the inside tests, and the build step below uses the unprojected
                    // coordinates.
                    planarDefs.Add(new PlanarFace(faceDef, pln));
                }
                List<Brep> breps = new List<Brep>();
                foreach (PlanarFace def in planarDefs)
                {
                    // Ids resolve through uniquePts, so merged points share one coordinate and
                    // adjacent faces meet exactly when joined.
                    List<List<Point3d>> bounds = def.Loops.ConvertAll(x => x.ConvertAll(y => uniquePts[y]));
                    Brep brep = null;
                    if (bounds.Count == 1)
                    {
                        List<Point3d> pts = bounds[0];
                        // Three or four points are built from corner points. Longer outlines are
                        // closed and must give exactly one planar Brep, or the conversion fails.
                        if (pts.Count == 3)// a triangle
                            brep = Brep.CreateFromCornerPoints(pts[0], pts[1], pts[2], tolerance);
                        else if (pts.Count == 4)// a quad
                            brep = Brep.CreateFromCornerPoints(pts[0], pts[1], pts[2], pts[3], tolerance);
                        else
                        {
                            Polyline pl = new Polyline(pts);
                            pl.Add(pts[0]);
                            Brep[] planarBreps = BrepBuilder.CreatePlanarBreps(new PolylineCurve(pl), tolerance);
                            if (planarBreps == null || planarBreps.Length != 1)
                                return null;
                            brep = planarBreps[0];
                        }
                    }
                    else
                    {
                        // Each loop is closed into a curve, and CreatePlanarBreps must return
                        // exactly one Brep with the inner loops as holes.
                        List<Curve> crvs = new List<Curve>();
                        foreach (List<Point3d> pts in bounds)
                        {
                            if (pts.Count == 0)
                                continue;
                            Polyline pl = new Polyline(pts);
                            pl.Add(pts[0]);
                            crvs.Add(new PolylineCurve(pl));
                        }
                        Brep[] breps2 = BrepBuilder.CreatePlanarBreps(crvs, tolerance);
                        if (breps2 == null || breps2.Length != 1)
                            return null;
                        brep = breps2[0];
                    }
                    // One failed face makes the whole conversion return null.
                    if (brep == null || !brep.IsValid)
                        return null;
                    breps.Add(brep);
                }
                if (breps.Count == 0)
                    return null;
                // If joining leaves several pieces, MergeBreps combines them into a single Brep
                // without joining their edges.
                Brep[] joined = Brep.JoinBreps(breps, tolerance);
                if (joined == null || joined.Length == 0)
                    return null;
                Brep result = null;
                if (joined.Length == 1)
                    result = joined[0];
                else
                    result = Brep.MergeBreps(joined, tolerance);
                if (result != null && result.IsValid)
                    return result;
            }
            catch (Exception) { }
            return null;
        }
        
        /// <summary>
        /// A mesh is produced when the options request it, or when MaxFacesFacetedAsBrep is
        /// positive and exceeded. With a limit of 500, a shell of 800 faces is meshed; a limit of 0
        /// turns the face check off.
        /// </summary>
        internal override GeometryBase GenerateGeometry(IfcRepresentationItem.GeometryGenerateOptions options)
        {
            if (options.ConnectedFaceSetsAsMesh || (options.MaxFacesFacetedAsBrep > 0 && Outer.CfsFaces.Count > options.MaxFacesFacetedAsBrep))
            {
                Mesh mesh = Outer.GenerateMesh(options);
                if (mesh != null && mesh.IsValid)
                {
                    // Normals are unified so the mesh faces share a consistent orientation.
                    mesh.UnifyNormals();
                    return mesh;
                }
                // If the shell's own mesh is missing or invalid, a mesh is made from the generated
                // geometry using only the tolerance, and the base geometry is used if that also
                // fails.
                MeshingParameters mp = new MeshingParameters() { Tolerance = options.Tolerance };
                mesh = ToMesh(mp);
                if (mesh != null)
                    return mesh;
            }
            return base.GenerateGeometry(options);
        }

        /// <summary>
        /// Only the first bound of each face is measured, with accurate always passed on as false.
        /// An empty shell returns BoundingBox.Empty.
        /// </summary>
        public override BoundingBox GetBoundingBox(bool accurate, double tol)
        {
            BoundingBox bb = BoundingBox.Empty;
            foreach (IfcFace face in Outer.CfsFaces)
            {
                List<IfcFaceBound> loops = face.GetBounds();
                bb.Union(loops[0].GetBoundingBox(false, tol));
            }
            return bb;
        }
        /// <summary>
        /// Same as the overload above, but each outer loop is measured in the coordinates of plane.
        /// </summary>
        public override BoundingBox GetBoundingBox(Plane plane, bool accurate, double tol)
        {
            BoundingBox bb = BoundingBox.Empty;
            foreach (IfcFace face in Outer.CfsFaces)
            {
                List<IfcFaceBound> loops = face.GetBounds();
                bb.Union(loops[0].GetBoundingBox(plane, false, tol));
            }
            return bb;
        }
        /// <summary>
        /// Collects each distinct point by StepId so a point shared by several faces is transformed
        /// once. If any bound is not a poly loop, the method returns before anything has moved.
        /// </summary>
        internal void TransformPoints(Transform transform)
        {
            List<int> ids = new List<int>();
            List<IfcCartesianPoint> pts = new List<IfcCartesianPoint>();
            foreach (IfcFace face in Outer.CfsFaces)
            {
                List<IfcFaceBound> bounds = face.GetBounds();
                foreach (IfcFaceBound fb in bounds)
                {
                    if (fb.Bound is IfcPolyLoop pl)
                    {
                        foreach (IfcCartesianPoint cp in pl.Polygon)
                            if (!ids.Contains(cp.StepId))
                            {
                                ids.Add(cp.StepId);
                                pts.Add(cp);
                            }
                    }
                    else
                        return;
                }
            }
            for (int i = 0; i < pts.Count; i++)
                pts[i].ApplyTransform(new PointTransformer(transform));
        }

        /// <summary>
        /// First remeshes the whole shell at the deviation tolerance and returns the solids rebuilt
        /// from that mesh. Only if that gives nothing is the shell optimised in place and rebuilt
        /// as a faceted brep from its topology.
        /// </summary>
        internal override List<IfcRepresentationItem> OptimizeGeometryWorker(IfcRepresentationItem.GeometryOptimizeOptions options)
        {
            Mesh m = Outer.ToMesh(new MeshingParameters() { Tolerance = options.DeviationTolerance });
            if (m != null && m.IsValid)
            {
                IEnumerable<IfcGeometricRepresentationItem> items = IfcSolidModel.FromMesh(Database, m, new IfcRepresentationItem.GeometryToIfcOptions(options.DeviationTolerance, Database), new List<int>());
                if (items != null && items.Count() > 0)
                    return items.Select<IfcGeometricRepresentationItem, IfcRepresentationItem>(x => x).ToList();
            }
            Outer.OptimizeGeometry(options);
            return (new BrepTopology(Outer)).ToFacetedBrep(Database, options);
        }
        /// <summary>
        /// Works in two passes over the outer poly loops. The first pass replaces points within tol
        /// of each other by one shared instance and gathers every distinct edge. The second pass
        /// splits loops along those edges, removes repeats and spikes, and drops faces with fewer
        /// than three points or with a duplicate.
        /// </summary>
        public void RemoveDegenerate(double tol)
        {
            IfcClosedShell css = Outer;
            // points maps a StepId to the single point instance kept for its location, and the
            // octree finds that instance by coordinates.
            NodeOctree octree = new NodeOctree(tol, css.GetBoundingBox(false, tol));
            Dictionary<int, IfcCartesianPoint> points = new Dictionary<int, IfcCartesianPoint>();
            // currentLns collects each edge once, whichever direction it runs, across all faces.
            List<Line> currentLns = new List<Line>();
            List<IfcPolyLoop> unprocessedLoops = new List<IfcPolyLoop>();
            List<IfcFace> unprocessedFaces = new List<IfcFace>();
            // The faces are iterated over a copy because faces are removed from the shell during
            // the loop.
            foreach (IfcFace face in css.CfsFaces.ToList())
            {
                List<IfcFaceBound> bnds = face.GetBounds();
                if (bnds.Count < 1)
                {
                    // A face with no bounds is removed from the shell.
                    css.CfsFaces.Remove(face);
                    continue;
                }
                IfcPolyLoop pl = bnds[0].Bound as IfcPolyLoop;
                // Faces whose outer bound is not a poly loop are left unchanged and skipped by the
                // second pass.
                if (pl == null)
                    continue;
                List<IfcCartesianPoint> uniquePts = new List<IfcCartesianPoint>();
                // Starting from the last vertex makes the first edge the closing edge of the loop.
                Point3d firstPt = pl.Polygon[pl.Polygon.Count - 1].Location;
                for (int cpIndex = 0; cpIndex < pl.Polygon.Count; cpIndex++)
                {
                    IfcCartesianPoint cpOrig = pl.Polygon[cpIndex];
                    IfcCartesianPoint cp;
                    // A point already seen is reused by StepId; otherwise a point within tol of an
                    // earlier one is replaced by that earlier instance.
                    if (!points.TryGetValue(cpOrig.StepId, out cp))
                    {
                        TreeNode<int, ZenviNia.Geometry.PointLocation> node = octree.FindEqual(cpOrig.Location);
                        if (node == null)
                        {
                            cp = cpOrig;
                            octree.Add(cpOrig.StepId, cpOrig.Location);
                            points[cpOrig.StepId] = cp;
                        }
                        else
                            cp = points[node.Index];
                    }
                    uniquePts.Add(cp);
                    Line ln = new Line(firstPt, cp.Location);
                    foreach (Line ln2 in currentLns)
                        if (ln2.From.DistanceTo(ln.From) < tol && ln2.To.DistanceTo(ln.To) < tol || ln2.To.DistanceTo(ln.From) < tol && ln2.From.DistanceTo(ln.To) < tol)
                        {
                            ln = Line.Unset;
                            break;
                        }
                    if (ln.IsValid)
                        currentLns.Add(ln);
                    firstPt = cp.Location;
                }
                // The loop now holds the shared instances, which may repeat next to each other
                // until the cleanup below removes the repeats.
                unprocessedLoops.Add(pl);
                unprocessedFaces.Add(face);
                pl.Polygon.Clear();
                pl.Polygon.AddRange(uniquePts);
            }
            // defs maps a normalised point-order key to its face and is shared by every
            // RemoveDuplicateFace call of this run.
            Dictionary<string, IfcFace> defs = new Dictionary<string, IfcFace>();
            for (int index = 0; index < unprocessedLoops.Count; index++)
            {
                IfcPolyLoop pl = unprocessedLoops[index];
                IfcFace face = unprocessedFaces[index];
                // A loop that gives no polyline at tol is removed with its face.
                Polyline ply = pl.Polyline(tol);
                if (ply == null)
                    css.CfsFaces.Remove(face);
                else
                {
                    // indexedPts maps the StepId of an edge end lying on this loop to that end's
                    // position along the loop.
                    Dictionary<int, double> indexedPts = new Dictionary<int, double>();
                    foreach (Line ln in currentLns)
                    {
                        double from = 0, to = 0;
                        IfcCartesianPoint fromCp = null, toCp = null;
                        // The position counts vertices, so 2.5 lies halfway between vertices 2 and
                        // 3, and its Ceiling, 3, is the index where the point belongs.
                        if (CurveApproximator.IsOnEdge(ply, ln.From, tol, out from))
                            fromCp = points[octree.FindEqual(ln.From).Index];
                        if (CurveApproximator.IsOnEdge(ply, ln.To, tol, out to))
                            toCp = points[octree.FindEqual(ln.To).Index];
                        // When both ends of an edge lie on this loop, the loop is split along it.
                        // For six vertices with from 1.5 and to 3.5, this loop becomes v0, v1, F,
                        // T, v4, v5 and a new face T, F, v2, v3 is added.
                        if (fromCp != null)
                        {
                            if (toCp != null)
                            {
                                if (to < from)
                                {
                                    IfcCartesianPoint swap = fromCp; fromCp = toCp; toCp = swap;
                                    double swap2 = from; from = to; to = swap2;
                                }
                                List<IfcCartesianPoint> pts0 = new List<IfcCartesianPoint>(), pts1 = new List<IfcCartesianPoint>();
                                for (int i = 0; i < from; i++)
                                    pts0.Add(pl.Polygon[i]);
                                pts0.Add(fromCp);
                                pts0.Add(toCp);
                                for (int i = (int)Math.Ceiling(to); i < pl.Polygon.Count; i++)
                                    pts0.Add(pl.Polygon[i]);

                                pts1.Add(toCp);
                                pts1.Add(fromCp);
                                for (int i = (int)Math.Ceiling(from); i < to; i++)
                                    pts1.Add(pl.Polygon[i]);

                                pl.Polygon.Clear();
                                pl.Polygon.AddRange(pts0);
                                IfcPolyLoop pl1 = new IfcPolyLoop(pts1);
                                IfcFace face1 = new IfcFace(new IfcFaceOuterBound(pl1, true));
                                css.CfsFaces.Add(face1);
                                // Only one split is made per loop in a run, and any single-end
                                // points gathered before the split are discarded.
                                indexedPts.Clear();
                                // The new face is checked for a duplicate at once, while the
                                // shortened loop goes through the cleanup below.
                                RemoveDuplicateFace(face1, pl1, css, defs);
                                break;
                            }
                            else
                                indexedPts[fromCp.StepId] = from;
                        }
                        else if (toCp != null)
                            indexedPts[toCp.StepId] = to;
                    }
                    // Points that lie on a line at only one end are inserted into the loop at
                    // their positions, the farthest along first so earlier positions still hold.
                    foreach (KeyValuePair<int, double> kvp in indexedPts.OrderByDescending(x => x.Value))
                        pl.Polygon.Insert((int)Math.Ceiling(kvp.Value), points[kvp.Key]);
                    // Scanning from the end, an entry sharing the id of the one before it is
                    // removed, and a spike (an id that comes back after one entry) loses its tip
                    // and the repeat, as across the wrap point below.
                    for (int i=pl.Polygon.Count-1; i >0;i--)
                        if (pl.Polygon[i - 1].StepId == pl.Polygon[i].StepId)
                            pl.Polygon.RemoveAt(i);
                        else if (i > 1 && pl.Polygon[i - 2].StepId == pl.Polygon[i].StepId)
                        {
                            pl.Polygon.RemoveAt(i);
                            pl.Polygon.RemoveAt(i - 1);
                            i--;
                        }
                    // A spike across the wrap point, where the first id equals the second to last,
                    // loses its last two entries until the loop no longer matches or falls below
                    // three points.
                    if (pl.Polygon.Count > 3)
                    {
                        while (pl.Polygon[0].StepId == pl.Polygon[pl.Polygon.Count - 2].StepId)
                        {
                            pl.Polygon.RemoveAt(pl.Polygon.Count - 1);
                            pl.Polygon.RemoveAt(pl.Polygon.Count - 1);
                            if (pl.Polygon.Count < 3)
                                break;
                        }
                    }
                    // A closing point equal to the first is removed, because the poly loop closes
                    // itself.
                    if (pl.Polygon.Count > 1 && pl.Polygon[0].StepId == pl.Polygon[pl.Polygon.Count - 1].StepId)
                        pl.Polygon.RemoveAt(pl.Polygon.Count - 1);
                    if (pl.Polygon.Count < 3)
                        css.CfsFaces.Remove(face);
                    else
                        RemoveDuplicateFace(face, pl, css, defs);
                }
            }
        }
        /// <summary>
        /// Builds a key from the loop's ids, rotated to start at the point closest to the origin,
        /// and a second key for the same loop run the other way. If an earlier face has either key,
        /// both faces are removed from css; otherwise both keys are registered for this face.
        /// </summary>
        private void RemoveDuplicateFace(IfcFace face, IfcPolyLoop pl, IfcConnectedFaceSet css, Dictionary<string, IfcFace> defs)
        {
            Point3d location = pl.Polygon[0].Location;
            double distance = location.DistanceTo(Point3d.Origin);
            List<IfcCartesianPoint> low = new List<IfcCartesianPoint>();
            List<IfcCartesianPoint> high = new List<IfcCartesianPoint>() { pl.Polygon[0] };
            // When a strictly closer point appears, everything gathered so far moves to low, so
            // high starts at the first of the closest points. Ids 7, 3, 9 at distances 5, 2, 4
            // give 3, 9 and then 7.
            foreach(IfcCartesianPoint cp in pl.Polygon.Skip(1))
            {
                location = cp.Location;
                double dist = location.DistanceTo(Point3d.Origin);
                if (dist < distance)
                {
                    low.AddRange(high);
                    high.Clear();
                    distance = dist;
                }
                high.Add(cp);
            }
            // Appending low completes the rotation, so the example gives 3, 9, 7.
            high.AddRange(low);
            string stamp = string.Join(ResourceStringLoader.Lookup(50117), high.Select(x => x.StepId));
            IfcCartesianPoint cp0 = high[0];
            // Keeping the first id and reversing the rest gives the opposite orientation, here 3,
            // 7, 9.
            high.RemoveAt(0);
            high.Reverse();
            high.Insert(0, cp0);
            string stampReversed = string.Join(ResourceStringLoader.Lookup(50117), high.Select(x => x.StepId));
            IfcFace def = null;
            if (defs.TryGetValue(stamp, out def) || defs.TryGetValue(stampReversed, out def))
            {
                css.CfsFaces.Remove(def);
                css.CfsFaces.Remove(face);
            }
            else
            {
                defs[stampReversed] = face;
                defs[stamp] = face;
            }
        }
    }
}
