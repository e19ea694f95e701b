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
        private static readonly int[,] Triangles =
        {
            { 0, 2, 1 }, { 0, 3, 2 }, { 4, 5, 6 }, { 4, 6, 7 }, { 0, 1, 5 }, { 0, 5, 4 },
            { 2, 3, 7 }, { 2, 7, 6 }, { 0, 4, 7 }, { 0, 7, 3 }, { 1, 2, 6 }, { 1, 6, 5 }
        };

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
            return brep.Outer.CfsFaces.Select(f => (IfcPolyLoop)f.Bounds.Single().Bound).ToList();
        }

        [Fact]
        public void MeshBecomesClosedShellOfMergedFacesAndClosedBrep()
        {
            DatabaseIfc db = new DatabaseIfc(true, ReleaseVersion.IFC4);
            IfcFacetedBrep brep = BoxBrep(db);

            List<IfcPolyLoop> loops = Loops(brep);
            Assert.IsType<IfcClosedShell>(brep.Outer);
            Assert.Equal(6, loops.Count);
            Assert.All(loops, l => Assert.Equal(4, l.Polygon.Count));
            Assert.Equal(8, loops.SelectMany(l => l.Polygon).Distinct().Count());

            Brep geometry = Assert.IsType<Brep>(Assert.Single(brep.GetGeometry(new IfcRepresentationItem.GeometryGenerateOptions(db))));
            Assert.True(geometry.IsValid);
            Assert.True(geometry.IsSolid);
            Assert.Equal(6, geometry.Faces.Count);

            BoundingBox box = brep.GetBoundingBox(false, db.Tolerance);
            Assert.Equal(new Point3d(0, 0, 0), box.Min);
            Assert.Equal(new Point3d(2, 3, 4), box.Max);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void ToTessellatedSharesPointsFromIfc4(bool merge)
        {
            DatabaseIfc db = new DatabaseIfc(true, ReleaseVersion.IFC4);
            IfcFacetedBrep brep = BoxBrep(db, merge);
            int stepId = brep.StepId;

            IfcRepresentationItem item = brep.ToTessellated(new IfcRoot.RootContext(ReleaseVersion.IFC4, new DuplicateOptions(db.Tolerance)));

            IfcTessellatedFaceSet tessellated = Assert.IsAssignableFrom<IfcTessellatedFaceSet>(item);
            Assert.Equal(8, tessellated.Coordinates.CoordList.Count);
            Assert.Same(tessellated, db[stepId]);
            if (merge)
            {
                IfcPolygonalFaceSet polygonal = Assert.IsType<IfcPolygonalFaceSet>(tessellated);
                Assert.Equal(6, polygonal.Faces.Count);
                Assert.All(polygonal.Faces, f => Assert.Equal(4, f.CoordIndex.Distinct().Count()));
            }
            else
            {
                IfcTriangulatedFaceSet triangulated = Assert.IsType<IfcTriangulatedFaceSet>(tessellated);
                Assert.Equal(12, triangulated.CoordIndex.Count);
                Assert.Equal(Enumerable.Range(1, 8), triangulated.CoordIndex.SelectMany(t => new[] { t.Item1, t.Item2, t.Item3 }).Distinct().OrderBy(x => x));
            }
        }

        [Fact]
        public void ToTessellatedGivesNullBeforeIfc4()
        {
            DatabaseIfc db = new DatabaseIfc(true, ReleaseVersion.IFC2x3);
            IfcFacetedBrep brep = BoxBrep(db);

            Assert.Null(brep.ToTessellated(new IfcRoot.RootContext(ReleaseVersion.IFC2x3, new DuplicateOptions(db.Tolerance))));
            Assert.Same(brep, db[brep.StepId]);
        }

        [Fact]
        public void RemoveDegenerateDropsFacesWithoutArea()
        {
            DatabaseIfc db = new DatabaseIfc(true, ReleaseVersion.IFC4);
            IfcFacetedBrep brep = BoxBrep(db);
            List<IfcCartesianPoint> corner = Loops(brep)[0].Polygon.Take(2).ToList();
            // A sliver back and forth along one box edge, its third point a copy of the first.
            IfcCartesianPoint copy = new IfcCartesianPoint(db, corner[0].Location, null);
            brep.Outer.CfsFaces.Add(new IfcFace(new IfcFaceOuterBound(new IfcPolyLoop(corner[0], corner[1], copy), true)));

            brep.RemoveDegenerate(db.Tolerance);

            List<IfcPolyLoop> loops = Loops(brep);
            Assert.Equal(6, loops.Count);
            Assert.All(loops, l => Assert.Equal(4, l.Polygon.Select(p => p.StepId).Distinct().Count()));
        }

        [Fact]
        public void GetBrepStopsAtLicenceCheck()
        {
            DatabaseIfc db = new DatabaseIfc(true, ReleaseVersion.IFC4);
            IfcFacetedBrep brep = BoxBrep(db);

            Exception e = Assert.ThrowsAny<Exception>(() => brep.GetBrep(new IfcRepresentationItem.GeometryGenerateOptions(db)));
            Assert.Contains(ResourceStringLoader.Lookup(43510) + MessageText.Contact + ResourceStringLoader.Lookup(43543), e.Message);
        }
    }
}
