/*
 * Exercises the export path with in-memory models. A small Karamba frame is converted to an IFC
 * database and then into Tekla parts, whose profiles, materials, XGUID properties and millimetre
 * endpoints are checked. Other tests convert a bolted channel beam straight to IFC, apply weld
 * settings and control objects to a Tekla model, and run the Grasshopper export component through
 * its disabled, licence-refused and missing-input branches. Temporary mapping files are deleted in
 * finally blocks. The static filtered-component counter is compared before and after an export,
 * not read as an absolute value.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using Grasshopper.Kernel;
using Karamba.CrossSections;
using Karamba.Elements;
using Karamba.Geometry;
using Karamba.GHopper.Models;
using Karamba.Materials;
using Karamba.Nodes;
using Rhino.Geometry;
using Tekla.Structures.Model;
using Xunit;
using ZenviNia.Ifc;
using ZenviNia.Structure;
using ZenviNia.Structure.TEKLA;
using Line = Rhino.Geometry.Line;
using Plane = Rhino.Geometry.Plane;

namespace ZenviNia.Tests
{
    public class TeklaExportTests
    {
        // A column (IPE300, mapped to HEA300), a beam (CHS) and a beam of 2 mm, in metres.
        private static GH_Model Frame()
        {
            Karamba.Models.Model model = new Karamba.Models.Model();
            FemMaterial steel = new FemMaterial() { name = "S355", _E = 21000, _G3 = 8076, _gamma = 78.5, _alphaT = 1.2e-5 };
            model.materials.Add(steel);
            CroSec ipe = new CroSec_I() { name = "IPE300", material = steel, _height = 0.3, uf_width = 0.15, uf_thick = 0.0107, w_thick = 0.0071, fillet_r = 0.015 };
            CroSec chs = new CroSec_Circle() { name = "CHS100", material = steel, _height = 0.1, _thick = 0.005 };
            model.crosecs.Add(ipe);
            model.crosecs.Add(chs);
            // Coordinates are in metres; the fourth node sits 0.002 m past the third, which gives
            // the 2 mm element.
            double[][] at = { new[] { 1.0, 2, 0 }, new[] { 1.0, 2, 3 }, new[] { 7.0, 2, 3 }, new[] { 7.002, 2, 3 } };
            for (int i = 0; i < at.Length; i++)
                model.nodes.Add(new Node(i, new Point3(at[i][0], at[i][1], at[i][2])));
            // Node index pairs: 0–1 is vertical (the column), 1–2 runs 6 m along X, and 2–3 is the
            // short one.
            int[][] ends = { new[] { 0, 1 }, new[] { 1, 2 }, new[] { 2, 3 } };
            for (int i = 0; i < ends.Length; i++)
            {
                ModelBeam beam = new ModelBeam() { ind = i, fe_id = i, id = "E" + i, crosec = i == 0 ? ipe : chs };
                beam.node_inds.AddRange(ends[i]);
                model.elems.Add(beam);
            }
            return new GH_Model(model);
        }

        // The steps of ggKaramba.exportFromKaramba after its licence check (exportKaramba's own
        // check skipped the same way: its builder is called directly).
        private static Model Export(GH_Model karamba, string mappingFile, double tolerance)
        {
            DatabaseIfc m = new ggKaramba.ExportBuilder(new ExportOptions() { Compliant = false }).BuildDatabase(karamba);
            Model model = new Model();
            // The current work plane is saved and the global one set, so parts are generated in
            // global coordinates; it is restored before committing.
            TransformationPlane tp = model.GetWorkPlaneHandler().GetCurrentTransformationPlane();
            model.GetWorkPlaneHandler().SetCurrentTransformationPlane(new TransformationPlane());
            TEKLAPart.GenerateOptions options = new TEKLAPart.GenerateOptions(model, true, tolerance);
            // Each mapping line pairs a source profile name with a target, as in IPE300;HEA300.
            options.mMapping = StructureAnalysisModel.readMappingCSV(mappingFile, false);
            m.mGenericProfiles = true;
            // The test below expects elements shorter than the tolerance to be counted as filtered
            // rather than created.
            m.Project.CreateObjects(PartKinds.All, options);
            model.GetWorkPlaneHandler().SetCurrentTransformationPlane(tp);
            model.CommitChanges();
            return model;
        }

        [Fact]
        public void PartsCarryMappedProfileMaterialAndEndsInMillimetres()
        {
            string mapping = Path.Combine(Path.GetTempPath(), "teststek-mapping.txt");
            // Only IPE300 is mapped, so the CHS section must keep its own name.
            File.WriteAllLines(mapping, new[] { "IPE300;HEA300" });
            // The counter is static and shared across tests, so only its increase during this
            // export is asserted.
            int filtered = StructureModel.sCountFilteredComponents;
            Model model;
            try
            {
                // 5 mm: the 2 mm beam is shorter and filtered.
                model = Export(Frame(), mapping, 0.005);
            }
            finally
            {
                File.Delete(mapping);
            }
            Assert.Equal(1, model.Commits);
            Assert.Equal(1, StructureModel.sCountFilteredComponents - filtered);
            Beam[] parts = model.Objects.OfType<Beam>().ToArray();
            Assert.Equal(2, parts.Length);
            // Ends are checked in millimetres: node (1, 2, 0) m becomes (1000, 2000, 0).
            AssertPart(parts.Single(b => b.Type == Beam.BeamTypeEnum.COLUMN), "HEA300", 1000, 2000, 0, 1000, 2000, 3000);
            AssertPart(parts.Single(b => b.Type == Beam.BeamTypeEnum.BEAM), "CHS100", 1000, 2000, 3000, 7000, 2000, 3000);
        }

        /// <summary>
        /// ends holds the start X, Y, Z and then the end X, Y, Z, each compared to six decimal
        /// places; the part must also carry a non-empty XGUID user property.
        /// </summary>
        private static void AssertPart(Beam part, string profile, params double[] ends)
        {
            Assert.Equal(profile, part.Profile.ProfileString);
            Assert.Equal("S355", part.Material.MaterialString);
            string xguid = "";
            Assert.True(part.GetUserProperty("XGUID", ref xguid) && xguid.Length > 0);
            for (int i = 0; i < 2; i++)
            {
                Assert.Equal(ends[3 * i], part.GlobalPoints[i].X, 6);
                Assert.Equal(ends[3 * i + 1], part.GlobalPoints[i].Y, 6);
                Assert.Equal(ends[3 * i + 2], part.GlobalPoints[i].Z, 6);
            }
        }

        [Fact]
        public void ChannelBeamToIfcKeepsEndOffsetsBoltPlaneAndWeldWithoutProperties()
        {
            // An IFC4 database with one building, which receives the converted beam and its
            // fastener.
            DatabaseIfc db = new DatabaseIfc(true, ReleaseVersion.IFC4);
            IfcBuilding building = new IfcBuilding(db, "Building");
            TeklaProfile upn = new TeklaProfile("UPN200", "S355", "", "", TEKLABeam.TeklaType.BEAM, TEKLAPart.CastUnitTypeEnum.CAST_IN_PLACE, IfcCardinalPointReference.DEFAULT);
            // One bolt on a plane across the beam at x = 1, its normal along X.
            Plane plane = new Plane(new Point3d(1, 0, 0.1), Vector3d.YAxis, Vector3d.ZAxis);
            // The bolt's plane coordinates (0.05, 0.02), taken along the plane's Y and Z axes from
            // origin (1, 0, 0.1), give the global point (1, 0.05, 0.12) asserted below.
            PlanarBoltGroup bolts = new PlanarBoltGroup(plane, new List<Point2d>() { new Point2d(0.05, 0.02) }, new TEKLABoltProperties("8.8", 0.02, 0.002, 0.03, false), null, null);
            TEKLABeam beam = new TEKLABeam(Guid.NewGuid(), "C1", new Line(new Point3d(0, 0, 0), new Point3d(6, 0, 0)), upn, Vector3d.ZAxis, null, null, new List<TEKLABoltGroup>() { bolts });
            // The first offset applies at the start and the second at the end; only the end offset
            // shows in the asserted origin.
            beam.mAxisOffset = new[] { new Vector3d(0, 0, 0.1), new Vector3d(0, 0, 0.3) };
            new TEKLAWeld(beam, beam, null);
            IfcBeam ifc = beam.ToIfcBeam(building, new Dictionary<string, IfcMaterial>());
            // The channel's axis is reversed: it starts at the beam's end, with the end offset.
            AssertPoint(new Point3d(6, 0, 0.3), ifc.ObjectPlacement.GlobalPlane().Origin);
            // The building's first containment relation must hold exactly one mechanical fastener.
            IfcMechanicalFastener fastener = building.mContainsElements[0].mRelatedElements.OfType<IfcMechanicalFastener>().Single();
            // The fastener's first representation must hold a curve set with a single polyline,
            // whose points are in the fastener's local frame.
            IfcPolyline line = (IfcPolyline)((IfcGeometricCurveSet)fastener.Representation.Representations[0].Items.Single()).Elements.Single();
            Point3d from = line.Points[0].Location, to = line.Points[1].Location;
            from.Transform(fastener.LocalToGlobal());
            to.Transform(fastener.LocalToGlobal());
            AssertPoint(new Point3d(1, 0.05, 0.12), from);
            // The expected line runs 0.03 along the bolt plane's normal, X, from the bolt point.
            AssertPoint(new Point3d(1.03, 0.05, 0.12), to);
        }

        private static void AssertPoint(Point3d expected, Point3d actual)
        {
            // Distances under 1e-9 pass; on failure the message prints both points.
            Assert.True(expected.DistanceTo(actual) < 1e-9, expected + " != " + actual);
        }

        [Fact]
        public void WeldSettingsKeepAroundWeld()
        {
            Weld weld = new Weld();
            // Applying default weld properties to a fresh weld must leave AroundWeld set.
            new TEKLAWeld.TEKLAWeldProperties().ApplyWeldSettings(weld);
            Assert.True(weld.AroundWeld);
        }

        [Fact]
        public void ControlPlaneKeepsGuidAndControlLineWithoutTagIsUpdated()
        {
            Model model = new Model();
            // The Uuid set here must come back as the plane's GUID user property.
            TEKLAControlPlane plane = new TEKLAControlPlane(Plane.WorldXY, "", false, 1, 1) { Uuid = Guid.NewGuid() };
            Assert.True(plane.ApplyToModel(new TEKLAPart.GenerateOptions(model, true, 0.001)));
            string guid = "";
            Assert.True(model.Objects.OfType<ControlPlane>().Single().GetUserProperty("GUID", ref guid));
            Assert.Equal(plane.Uuid.ToString(), guid);

            TEKLAControlLine line = new TEKLAControlLine(new Line(new Point3d(0, 0, 0), new Point3d(1, 0, 0)), "", Color.Red, false, 0) { Uuid = Guid.NewGuid() };
            // The line is applied twice with the same Uuid. Single below proves that the second
            // call updated the line instead of adding another, and the new 2 m end reads 2000 mm.
            line.ApplyToModel(new TEKLAPart.GenerateOptions(model, true, 0.001));
            line.Segment = new Line(new Point3d(0, 0, 0), new Point3d(2, 0, 0));
            line.ApplyToModel(new TEKLAPart.GenerateOptions(model, true, 0.001));
            Assert.Equal(2000, model.Objects.OfType<ControlLine>().Single().GlobalPoints[1].X, 6);
        }

        [Fact]
        public void SolveBranches()
        {
            ggGHExportKaramba export = new ggGHExportKaramba();
            // With the enable input unset, Solve only writes Disabled to the Log output.
            export.SetInput("Model", Frame());
            export.Solve();
            Assert.Equal("Disabled", export.GetOutput("Log"));

            // Enabled: the mapping lines go to the shared temp file, and the licence refusal
            // becomes the runtime error.
            string mapping = Path.Combine(Path.GetTempPath(), "ggGHTeklaMapping.txt");
            // Input 0 is the enable switch; the mapping lines are written to the shared temp file
            // before the export runs.
            export.SetInput(0, true);
            export.SetInputList("Mapping", new[] { "IPE300;HEA300" });
            try
            {
                export.Solve();
                Assert.Equal(new[] { "IPE300;HEA300" }, File.ReadAllLines(mapping));
            }
            finally
            {
                File.Delete(mapping);
            }
            // The expected refusal is built from resource strings; EndsWith allows any prefix the
            // component adds.
            string refusal = ResourceStringLoader.Lookup(23559) + MessageText.Contact + ResourceStringLoader.Lookup(23657);
            Assert.EndsWith(refusal, export.RuntimeMessages(GH_RuntimeMessageLevel.Error).Single());
            Assert.Null(export.GetOutput("Log"));

            // Clearing input 1 leaves no model, and the earlier refusal disappears, leaving only
            // the missing-model error.
            export.SetInput(1, null);
            export.Solve();
            Assert.Equal(new[] { "No input Karamba Model" }, export.RuntimeMessages(GH_RuntimeMessageLevel.Error));
        }
    }
}
