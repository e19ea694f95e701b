/*
 * Tests ZenviNia's Grasshopper components, its section catalogue and its grid helpers. Private
 * members, such as a component's Icon property and the catalogue's two dictionaries, are reached
 * by reflection, so renaming them breaks these tests. Two tests change shared static state: the
 * current culture and the active Rhino document's unit system. Each restores that state in a
 * finally block, which matters because parallel test runs are turned off for the whole assembly.
 * The catalogue test reads the embedded section CSV itself and checks every row against what
 * getTitles loaded.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Grasshopper.Kernel;
using Rhino;
using Rhino.Geometry;
using Xunit;
using ZenviNia.SectionCatalogue;
using ZenviNia.Structure;

namespace ZenviNia.Tests
{
    public class ComponentTests
    {
        /// <summary>
        /// Icon is a non-public instance property of GH_Component, so it is read by reflection and
        /// cast to Bitmap.
        /// </summary>
        private static Bitmap Icon(GH_Component component)
        {
            return (Bitmap)typeof(GH_Component).GetProperty("Icon", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(component);
        }

        [Fact]
        public void MapProfileComponentAndProfileMap()
        {
            ggMapProfile map = new ggMapProfile();
            Assert.Equal(new[] { "Name", "Profile" }, map.Inputs.Select(p => p.Name));
            Assert.Equal("Map", map.Outputs.Single().Name);
            map.SetInput("Name", "IPE300");
            map.SetInput("Profile", "HEA300");
            // With both inputs set, Solve must succeed, leave the Map output empty and raise no
            // error message.
            Assert.True(map.Solve());
            Assert.Empty(map.GetOutputList("Map"));
            Assert.Empty(map.RuntimeMessages(GH_RuntimeMessageLevel.Error));
            // Every icon checked here must be exactly 24 by 24 pixels.
            foreach (GH_Component component in new GH_Component[] { map, new ggGHExportKaramba() })
                Assert.Equal(new Size(24, 24), Icon(component).Size);

            GH_ProfileMap goo = new GH_ProfileMap(new ProfileMap() { Name = "IPE300" });
            Assert.Equal("IPE300 : ", goo.ToString());
            // Duplicate must hand back the same ProfileMap instance, not a copy.
            Assert.Same(goo.Value, ((GH_ProfileMap)goo.Duplicate()).Value);
            string target = "x";
            // A failed cast to string must also clear the target, here from "x" to null.
            Assert.False(goo.CastTo(ref target));
            Assert.Null(target);
            Assert.False(goo.Read(null));
            Assert.True(goo.Write(null));
        }

        [Fact]
        public void GetTitlesFillsCatalogueFromDataFile()
        {
            StructCatalogueCollection collection = new StructCatalogueCollection();
            collection.getTitles();
            // The private fields _catalogue and mSectionDictionary must both hold the one
            // dictionary that getTitles filled.
            FieldInfo[] fields = { typeof(StructCatalogueCollection).GetField("_catalogue", BindingFlags.Instance | BindingFlags.NonPublic), typeof(StructCatalogueCollection).GetField("mSectionDictionary", BindingFlags.Instance | BindingFlags.NonPublic) };
            var catalogue = (SortedDictionary<string, StructRegCollection>)fields[0].GetValue(collection);
            Assert.NotNull(catalogue);
            Assert.Same(catalogue, fields[1].GetValue(collection));
            List<string[]> lines = new List<string[]>();
            using (Stream stream = typeof(StructCatalogueCollection).Assembly.GetManifestResourceStream("ZenviNia.SectionCatalogue.SectionCatalogue.csv"))
            using (StreamReader reader = new StreamReader(stream))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                    if (line.Length > 0 && !line.StartsWith("#"))
                        lines.Add(line.Split(';'));
            }
            Assert.True(lines.Count > 50);
            // Each data row must give its own section entry, so two rows with the same catalogue,
            // profile and section keys would make this count fail.
            Assert.Equal(lines.Count, catalogue.Values.SelectMany(r => r.profileList.Values).Sum(f => f.mSectLib.Count));
            foreach (string[] f in lines)
                Assert.Equal(double.Parse(f[4], System.Globalization.CultureInfo.InvariantCulture) / 1000, catalogue[f[0]].profileList[f[1]].mSectLib[f[2]].mDepth, 9);
        }

        [Fact]
        public void GridCoordinatesKeepDecimalPointInAnyCulture()
        {
            CultureInfo culture = CultureInfo.CurrentCulture;
            // German formatting uses a comma as the decimal separator, so culture-dependent number
            // formatting would fail this test.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                GridBuilder grid = new GridBuilder();
                grid.CoordinatesX.AddRange(new[] { 0, 1.0625 });
                // Coordinates are multiplied by 1000 and each is followed by ';', so 1.0625
                // becomes "1062.5", never "1062,5".
                Assert.Equal("0;1062.5;", grid.BuildGrid(null).CoordinateX);
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }
        }

        [Fact]
        public void GridLineCurveAndDelete()
        {
            StructGridLine grid = new StructGridLine(1, "A", new LineCurve(new Point3d(0, 0, 0), new Point3d(0, 5, 0)));
            RhinoDoc doc = RhinoDoc.ActiveDoc;
            doc.ModelUnitSystem = UnitSystem.Millimeters;
            try
            {
                Curve scaled = grid.getCurve(true);
                // With the document in millimetres, the 5-unit line comes back 1000 times longer,
                // as 5000.
                Assert.Equal(5000, scaled.PointAtEnd.Y, 9);
                Assert.Equal(5, grid.mCurve.PointAtEnd.Y, 9);
                // The original curve keeps its end at 5, and even an unscaled request returns a
                // new curve.
                Assert.NotSame(grid.mCurve, grid.getCurve(false));
                Assert.True(grid.addToDocument());
            }
            finally
            {
                doc.ModelUnitSystem = UnitSystem.Meters;
            }
            // The curve stays as added, at 5000, after the units are set back to metres.
            Assert.Equal(5000, ((Curve)doc.Objects.Find(grid.uuid).Geometry).PointAtEnd.Y, 9);
            Assert.NotNull(doc.Objects.Find(grid.textDotId));
            // deleteObj must remove both the curve and its text dot from the document.
            Assert.True(grid.deleteObj());
            Assert.Null(doc.Objects.Find(grid.uuid));
            Assert.Null(doc.Objects.Find(grid.textDotId));
        }
    }
}
