using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;
using Xunit;
using Xunit.Abstractions;
using ZenviNia.Ifc;

namespace ZenviNia.Tests
{
    public class ScratchGeo
    {
        private readonly ITestOutputHelper o;
        public ScratchGeo(ITestOutputHelper o) { this.o = o; }
        [Theory]
        [InlineData("AaB")]
        [InlineData("ABa")]
        [InlineData("BAa")]
        [InlineData("Aaa")]
        [InlineData("ABba")]
        [InlineData("AMB")]
        [InlineData("ABM")]
        public void Probe(string pattern)
        {
            DatabaseIfc db = new DatabaseIfc(true, ReleaseVersion.IFC4);
            Mesh mesh = new Mesh();
            Point3d[] c = { new Point3d(0, 0, 0), new Point3d(2, 0, 0), new Point3d(2, 3, 0), new Point3d(0, 3, 0), new Point3d(0, 0, 4), new Point3d(2, 0, 4), new Point3d(2, 3, 4), new Point3d(0, 3, 4) };
            foreach (var p in c) mesh.Vertices.Add(p);
            int[,] t = { { 0, 2, 1 }, { 0, 3, 2 }, { 4, 5, 6 }, { 4, 6, 7 }, { 0, 1, 5 }, { 0, 5, 4 }, { 2, 3, 7 }, { 2, 7, 6 }, { 0, 4, 7 }, { 0, 7, 3 }, { 1, 2, 6 }, { 1, 6, 5 } };
            for (int i = 0; i < 12; i++) mesh.Faces.AddFace(t[i, 0], t[i, 1], t[i, 2]);
            var brep = new IfcFacetedBrep(db, mesh);
            var loop0 = (IfcPolyLoop)brep.Outer.CfsFaces.First().Bounds.First().Bound;
            IfcCartesianPoint A = loop0.Polygon[0], B = loop0.Polygon[1];
            var pts = new List<IfcCartesianPoint>();
            foreach (char ch in pattern)
            {
                if (ch == 'A') pts.Add(A);
                else if (ch == 'B') pts.Add(B);
                else if (ch == 'a') pts.Add(new IfcCartesianPoint(db, A.Location + new Vector3d(db.Tolerance / 10, 0, 0), null));
                else if (ch == 'b') pts.Add(new IfcCartesianPoint(db, B.Location + new Vector3d(db.Tolerance / 10, 0, 0), null));
                else if (ch == 'M') pts.Add(new IfcCartesianPoint(db, (A.Location + B.Location) / 2, null));
            }
            brep.Outer.CfsFaces.Add(new IfcFace(new IfcFaceOuterBound(new IfcPolyLoop(pts), true)));
            try { brep.RemoveDegenerate(db.Tolerance); } catch (Exception e) { o.WriteLine("EXC " + e); }
            o.WriteLine(pattern + ": " + brep.Outer.CfsFaces.Count + " faces: " + string.Join(" | ", brep.Outer.CfsFaces.Select(f => string.Join(",", ((IfcPolyLoop)f.Bounds.First().Bound).Polygon.Select(p => p.Location.ToString())))));
            Assert.True(false);
        }
    }
}
