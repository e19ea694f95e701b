/*
 * Geometry tests for faceted breps and related conversions, mostly built on one 2 x 3 x 4 box
 * given as eight corners and twelve triangles. BoxBrep turns that mesh into an IfcFacetedBrep,
 * either with coplanar triangles merged into quads or kept as triangles. Loops reads back each
 * face's single polygon loop. The tests convert the brep to Rhino geometry and to tessellated face
 * sets, and run RemoveDegenerate on faces added or built by hand. Others call IfcConnectedFaceSet
 * helpers, curve simplification and option cloning directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;
using Xunit;
using ZenviNia.Ifc;

namespace ZenviNia.Tests
{
    public class GeometryTests
    {
        // A 2 x 3 x 4 box, two outward triangles per side.
        private static readonly Point3d[] Corners =
        {
            new Point3d(0, 0, 0), new Point3d(2, 0, 0), new Point3d(2, 3, 0), new Point3d(0, 3, 0),
            new Point3d(0, 0, 4), new Point3d(2, 0, 4), new Point3d(2, 3, 4), new Point3d(0, 3, 4)
        };
        /// <summary>
        /// Each row holds three indices into Corners, and each consecutive pair of rows covers one
        /// side: bottom, top, y = 0, y = 3, x = 0, x = 2. The winding points normals outward. For
        /// example, {0, 2, 1} gives (2,3,0) x (2,0,0) = (0,0,-6), pointing down out of the bottom.
        /// </summary>
        private static readonly int[,] Triangles =
        {
            { 0, 2, 1 }, { 0, 3, 2 }, { 4, 5, 6 }, { 4, 6, 7 }, { 0, 1, 5 }, { 0, 5, 4 },
            { 2, 3, 7 }, { 2, 7, 6 }, { 0, 4, 7 }, { 0, 7, 3 }, { 1, 2, 6 }, { 1, 6, 5 }
        };

        /// <summary>
        /// With merge the default constructor is used. Without it, options switch
        /// MergeMeshCoPlanarFaces off so every triangle stays a face. The empty list is only there
        /// for the constructor to fill; it is not read here.
        /// </summary>
        private static IfcFacetedBrep BoxBrep(DatabaseIfc db, bool merge = true)
        {
            Mesh mesh = new Mesh();
            foreach (Point3d p in Corners)
                mesh.Vertices.Add(p);
            for (int i = 0; i < Triangles.GetLength(0); i++)
                mesh.Faces.AddFace(Triangles[i, 0], Triangles[i, 1], Triangles[i, 2]);
            if (merge)
                return new IfcFacetedBrep(db, mesh);
            IfcRepresentationItem.GeometryToIfcOptions options = new IfcRepresentationItem.GeometryToIfcOptions(db.Tolerance, db) { MergeMeshCoPlanarFaces = false };
            return new IfcFacetedBrep(db, mesh, options, new List<int>());
        }

        private static List<IfcPolyLoop> Loops(IfcFacetedBrep brep)
        {
            // Single throws unless a face has exactly one bound, and the cast fails unless that
            // bound is a poly loop, so both act as assertions.
            return brep.Outer.CfsFaces.Select(f => (IfcPolyLoop)f.Bounds.Single().Bound).ToList();
        }

        [Fact]
        public void MeshBecomesClosedShellOfMergedFacesAndClosedBrep()
        {
            DatabaseIfc db = new DatabaseIfc(true, ReleaseVersion.IFC4);
            IfcFacetedBrep brep = BoxBrep(db);

            List<IfcPolyLoop> loops = Loops(brep);
            // Merging pairs the twelve triangles into six quads.
            Assert.Equal(6, loops.Count);
            Assert.All(loops, l => Assert.Equal(4, l.Polygon.Count));
            // Corners are shared between faces: the 24 loop points collapse to 8 distinct ones.
            Assert.Equal(8, loops.SelectMany(l => l.Polygon).Distinct().Count());

            // The closed shell must come back as exactly one Brep that is valid, solid and
            // six-faced.
            Brep geometry = Assert.IsType<Brep>(Assert.Single(brep.GetGeometry(new IfcRepresentationItem.GeometryGenerateOptions(db))));
            Assert.True(geometry.IsValid);
            Assert.True(geometry.IsSolid);
            Assert.Equal(6, geometry.Faces.Count);

            BoundingBox box = brep.GetBoundingBox(false, db.Tolerance);
            Assert.Equal(new Point3d(0, 0, 0), box.Min);
            Assert.Equal(new Point3d(2, 3, 4), box.Max);
        }

        [Fact]
        public void PolyCurveWithArcAboveMaxRadiusKeepsAllItsSegments()
        {
            PolyCurve curve = new PolyCurve();
            curve.Append(new Line(new Point3d(-1, 0, 0), new Point3d(0, 0, 0)));
            // The arc through (0,0,0), (1,1,0) and (2,0,0) has centre (1,0,0) and radius 1.
            curve.Append(new Arc(new Point3d(0, 0, 0), new Point3d(1, 1, 0), new Point3d(2, 0, 0)));
            curve.Append(new Line(new Point3d(2, 0, 0), new Point3d(3, 0, 0)));

            Curve simplified = CurveApproximator.SimplifyCurveWithMaxRadius(curve, 0.01, 0.001, 0.01, false, 0.5);

            // The check is that the result still starts at the first line's start and ends at the
            // last line's end, so no outer segment has been dropped.
            Assert.Equal(new Point3d(-1, 0, 0), simplified.PointAtStart);
            Assert.Equal(new Point3d(3, 0, 0), simplified.PointAtEnd);
        }

        /// <summary>
        /// Merged faces give a polygonal set and triangles a triangulated one. Under IFC2x3 no face
        /// set is made and null comes back.
        /// </summary>
        [Theory]
        [InlineData(ReleaseVersion.IFC4, true, typeof(IfcPolygonalFaceSet))]
        [InlineData(ReleaseVersion.IFC4, false, typeof(IfcTriangulatedFaceSet))]
        [InlineData(ReleaseVersion.IFC2x3, true, null)]
        public void ToTessellatedGivesFaceSetOnSharedPointsFromIfc4(ReleaseVersion release, bool merge, Type expected)
        {
            DatabaseIfc db = new DatabaseIfc(true, release);
            IfcFacetedBrep brep = BoxBrep(db, merge);
            // The id is taken before conversion because the assertion below checks that the new
            // item now occupies the brep's place in the database.
            int stepId = brep.StepId;

            IfcRepresentationItem item = brep.ToTessellated(new IfcRoot.RootContext(release, new DuplicateOptions(db.Tolerance)));

            if (expected == null)
            {
                Assert.Null(item);
                return;
            }
            Assert.IsType(expected, item);
            Assert.Same(item, db[stepId]);
            IfcTessellatedFaceSet tessellated = (IfcTessellatedFaceSet)item;
            // Shared corners give one coordinate per box corner, 8 in all.
            Assert.Equal(8, tessellated.Coordinates.CoordList.Count);
            List<List<int>> faces = tessellated is IfcPolygonalFaceSet polygonal
                ? polygonal.Faces.Select(f => f.CoordIndex).ToList()
                : ((IfcTriangulatedFaceSet)tessellated).CoordIndex.Select(t => new List<int> { t.Item1, t.Item2, t.Item3 }).ToList();
            // Six quads when merged, twelve triangles otherwise, with no index repeated within a
            // face.
            Assert.Equal(merge ? 6 : 12, faces.Count);
            Assert.All(faces, f => Assert.Equal(merge ? 4 : 3, f.Distinct().Count()));
            // Indices are 1-based: together the faces use exactly 1 to 8.
            Assert.Equal(Enumerable.Range(1, 8), faces.SelectMany(f => f).Distinct().OrderBy(x => x));
        }

        // Corners of the added face: 0 and 1 are two box corners, 2 and 3 copies of them moved by a tenth of the tolerance.
        [Theory]
        [InlineData(new[] { 0, 2, 2 })]
        [InlineData(new[] { 0, 1, 3, 2 })]
        [InlineData(new[] { 0, 1, 2 })]
        public void RemoveDegenerateDropsFacesWithoutArea(int[] corners)
        {
            // Cases: {0, 2, 2} repeats a point. {0, 1, 3, 2} is a sliver a tenth of the tolerance
            // wide. {0, 1, 2} is a triangle whose third corner sits a tenth of the tolerance from
            // its first. Each added face must be removed.
            DatabaseIfc db = new DatabaseIfc(true, ReleaseVersion.IFC4);
            IfcFacetedBrep brep = BoxBrep(db);
            // The first two points of a loop are adjacent, so they form one box edge.
            List<IfcCartesianPoint> edge = Loops(brep)[0].Polygon.Take(2).ToList();
            Vector3d shift = new Vector3d(db.Tolerance / 10, 0, 0);
            // ToList is needed. Without it, Select would enumerate edge while AddRange inserts
            // into it, and the list would throw for being modified during enumeration.
            edge.AddRange(edge.Select(p => new IfcCartesianPoint(db, p.Location + shift, null)).ToList());
            brep.Outer.CfsFaces.Add(new IfcFace(new IfcFaceOuterBound(new IfcPolyLoop(corners.Select(i => edge[i])), true)));

            brep.RemoveDegenerate(db.Tolerance);

            List<IfcPolyLoop> loops = Loops(brep);
            Assert.Equal(6, loops.Count);
            // Distinct step ids confirm the six original quads are left whole.
            Assert.All(loops, l => Assert.Equal(4, l.Polygon.Select(p => p.StepId).Distinct().Count()));
        }

        [Fact]
        public void GetBrepStopsAtLicenceCheck()
        {
            DatabaseIfc db = new DatabaseIfc(true, ReleaseVersion.IFC4);
            IfcFacetedBrep brep = BoxBrep(db);

            Exception e = Assert.ThrowsAny<Exception>(() => brep.GetBrep(new IfcRepresentationItem.GeometryGenerateOptions(db)));
            // The expected text joins two looked-up resource strings around MessageText.Contact;
            // the thrown message only has to contain it.
            Assert.Contains(ResourceStringLoader.Lookup(43510) + MessageText.Contact + ResourceStringLoader.Lookup(43543), e.Message);
        }

        [Fact]
        public void FacetedBrepKeepsHoleOfFaceWithInnerLoop()
        {
            DatabaseIfc db = new DatabaseIfc(true, ReleaseVersion.IFC4);
            IfcFacetedBrep brep = BoxBrep(db);
            // The bottom face gets a square hole whose points no face has used yet.
            IfcFace bottom = brep.Outer.CfsFaces.Single(f => ((IfcPolyLoop)f.Bounds.Single().Bound).Polygon.All(p => p.Location.Z == 0));
            IEnumerable<Point3d> hole = new[] { new Point3d(0.5, 1, 0), new Point3d(1.5, 1, 0), new Point3d(1.5, 2, 0), new Point3d(0.5, 2, 0) };
            // Adding a second bound gives the bottom face an outer loop and an inner loop.
            bottom.Bounds.Add(new IfcFaceBound(new IfcPolyLoop(hole.Select(p => new IfcCartesianPoint(db, p, null))), true));

            Brep geometry = Assert.IsType<Brep>(Assert.Single(brep.GetGeometry(new IfcRepresentationItem.GeometryGenerateOptions(db))));

            Assert.Equal(6, geometry.Faces.Count);
            // The hole must survive as a second loop on one face, without adding faces.
            Assert.Contains(geometry.Faces, f => f.Loops.Count == 2);
        }

        [Fact]
        public void RemoveDegenerateInsertsTouchingCornersInOrderAndCutsSpikes()
        {
            DatabaseIfc db = new DatabaseIfc(true, ReleaseVersion.IFC4);
            Point3d[] expected = { new Point3d(0, 0, 0), new Point3d(1, 0, 0), new Point3d(2, 0, 0), new Point3d(2, 2, 0), new Point3d(1, 2, 0), new Point3d(0, 2, 0) };
            IfcCartesianPoint[] cp = expected.Select(p => new IfcCartesianPoint(db, p, null)).ToArray();
            IfcCartesianPoint spike = new IfcCartesianPoint(db, new Point3d(3, 3, 0), null);
            // A square with a spike at its corner 3; two triangles each put a corner on one of its edges.
            IfcPolyLoop square = new IfcPolyLoop(new[] { cp[0], cp[2], cp[3], spike, cp[3], cp[5] });
            IfcFace[] faces =
            {
                new IfcFace(new IfcFaceOuterBound(square, true)),
                new IfcFace(new IfcFaceOuterBound(new IfcPolyLoop(cp[0], cp[1], new IfcCartesianPoint(db, new Point3d(0.5, -1, 0), null)), true)),
                new IfcFace(new IfcFaceOuterBound(new IfcPolyLoop(cp[3], cp[4], new IfcCartesianPoint(db, new Point3d(1.5, 3, 0), null)), true))
            };
            // The brep is built straight from the shell, so these hand-made faces are exactly what
            // RemoveDegenerate sees.
            IfcFacetedBrep brep = new IfcFacetedBrep(new IfcClosedShell(faces));

            brep.RemoveDegenerate(db.Tolerance);

            // Sequence equality also checks the order of the points, not only which points remain.
            Assert.Equal(expected, square.Polygon.Select(p => p.Location));
        }

        [Fact]
        public void BoundingBoxOfItemWithoutDatabase()
        {
            DatabaseIfc db = new DatabaseIfc(true, ReleaseVersion.IFC4);
            IfcPolyline line = new IfcPolyline();
            line.Points.Add(new IfcCartesianPoint(db, new Point3d(1, 2, 3), null));
            line.Points.Add(new IfcCartesianPoint(db, new Point3d(4, 6, 8), null));

            // This overload takes no tolerance and reads only the points' locations.
            BoundingBox box = line.GetBoundingBox(false);

            Assert.Equal(new Point3d(1, 2, 3), box.Min);
            Assert.Equal(new Point3d(4, 6, 8), box.Max);
        }

        [Fact]
        public void CloneOfFlagOptionsKeepsFlags()
        {
            IfcRepresentationItem.GeometryOptionsWithFlags options = new IfcRepresentationItem.GeometryOptionsWithFlags(0.01, 0.001, 0.1) { FlagThree = false };

            // Clone must return the derived options type and copy its flags, not just the base
            // tolerances.
            IfcRepresentationItem.GeometryOptionsWithFlags clone = Assert.IsType<IfcRepresentationItem.GeometryOptionsWithFlags>(options.Clone());

            Assert.False(clone.FlagThree);
        }

        [Fact]
        public void BrepToFacesTakesDiscBoundedByOneClosedEdge()
        {
            DatabaseIfc db = new DatabaseIfc(true, ReleaseVersion.IFC4);
            // A full circle of radius 2 gives a planar disc whose boundary is one closed curve.
            Brep disc = Brep.CreatePlanarBreps(new Curve[] { new ArcCurve(new Arc(new Circle(Plane.WorldXY, 2), 2 * Math.PI)) }, db.Tolerance)[0];
            List<int> entities = new List<int>();

            IfcFace face = Assert.Single(IfcConnectedFaceSet.BrepToFaces(db, disc, new IfcRepresentationItem.GeometryToIfcOptions(db.Tolerance, db), entities));

            IfcEdgeLoop loop = Assert.IsType<IfcEdgeLoop>(Assert.Single(face.Bounds).Bound);
            IfcEdgeCurve edge = Assert.IsType<IfcEdgeCurve>(Assert.Single(loop.EdgeList).EdgeElement);
            // A closed edge starts and ends on the same vertex object.
            Assert.Same(edge.EdgeStart, edge.EdgeEnd);
            // BrepToFaces records each face it creates in the list it is given.
            Assert.Contains(face.StepId, entities);
        }

        [Fact]
        public void MeshToFacesRecordsEachFaceOnce()
        {
            DatabaseIfc db = new DatabaseIfc(true, ReleaseVersion.IFC4);
            Mesh mesh = new Mesh();
            foreach (Point3d p in Corners)
                mesh.Vertices.Add(p);
            for (int i = 0; i < Triangles.GetLength(0); i++)
                mesh.Faces.AddFace(Triangles[i, 0], Triangles[i, 1], Triangles[i, 2]);
            List<int> entities = new List<int>();

            // Merging is off, so each of the twelve triangles becomes its own face.
            List<IfcFace> faces = IfcConnectedFaceSet.MeshToIfcFaces(db, mesh, new IfcRepresentationItem.GeometryToIfcOptions(db.Tolerance, db) { MergeMeshCoPlanarFaces = false }, entities);

            Assert.Equal(12, faces.Count);
            // No id appears twice, and every returned face's id is present.
            Assert.Equal(entities.Count, entities.Distinct().Count());
            Assert.All(faces, f => Assert.Contains(f.StepId, entities));
        }

        [Fact]
        public void CurvedFaceFanLinksEachEdgeToItsFaces()
        {
            // Warped by 0.04: flat for the brep's tolerance of 0.1, curved at 0.001, so it is fanned.
            Polyline pentagon = new Polyline { new Point3d(0, 0, 0), new Point3d(4, 0, 0), new Point3d(5, 3, 0.04), new Point3d(2, 5, 0), new Point3d(-1, 3, -0.04), new Point3d(0, 0, 0) };
            Brep brep = Brep.CreatePlanarBreps(new Curve[] { new PolylineCurve(pentagon) }, 0.1)[0];

            var topology = IfcConnectedFaceSet.BuildBrepTopology(brep, new IfcRepresentationItem.GeometryGenerateOptions(0.01, 0.001, 0.01));

            // A pentagon fanned from one corner gives 5 - 2 = 3 triangles.
            Assert.Equal(3, topology.faces.Count);
            // Every edge in a face's loop names that face as its prev or its next side.
            Assert.All(topology.faces.Values, f => Assert.All(f.loops.Single().edges, e => Assert.True(e.prev == f || e.next == f)));
        }
    }
}
