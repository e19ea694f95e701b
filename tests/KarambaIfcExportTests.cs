/*
 * Tests for IFC export of Karamba structural models. Frame builds a two-element frame with a
 * support, a point load, a line load and gravity, all in load case LC1, wrapped as a GH_Model.
 * Export builds the database with ExportBuilder and writes it through the save dialog, returning
 * the STEP text. Records, Id and Refers pick records and their cross-references out of that text,
 * without reading the file back. Other tests cover imperial units, shell elements, the licence
 * check and the menu's errors when no model or no Karamba assembly is found, the last in a
 * separate application domain.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Grasshopper.Kernel;
using Karamba.CrossSections;
using Karamba.Elements;
using Karamba.Geometry;
using Karamba.GHopper.Models;
using Karamba.Loads;
using Karamba.Loads.Beam;
using Karamba.Materials;
using Karamba.Models;
using Karamba.Nodes;
using Karamba.Supports;
using Xunit;
using ZenviNia.Structure;

namespace ZenviNia.Tests
{
    public class KarambaIfcExportTests
    {
        // A column from node 0 up to node 1 and a beam on to node 2, one IPE in steel (kN, m),
        // fixed at node 0, a point load at node 2, a uniform load on the beam and gravity.
        private static GH_Model Frame()
        {
            Model model = new Model();
            FemMaterial steel = new FemMaterial() { name = "S235", _E = 21000, _G3 = 8076, _gamma = 78.5, _alphaT = 1.2e-5 };
            CroSec_I ipe = new CroSec_I() { name = "IPE300", material = steel, _height = 0.3, uf_width = 0.15, uf_thick = 0.0107, w_thick = 0.0071, fillet_r = 0.015 };
            model.materials.Add(steel);
            model.crosecs.Add(ipe);
            // Node numbers are the list counts 0, 1 and 2, and elements refer to nodes by these
            // indices.
            foreach (Point3 p in new[] { new Point3(0, 0, 0), new Point3(0, 0, 3), new Point3(6, 0, 3) })
                model.nodes.Add(new Node(model.nodes.Count, p));
            // Element i joins nodes i and i + 1: element 0 is vertical, from (0,0,0) to (0,0,3),
            // and element 1 horizontal, from (0,0,3) to (6,0,3).
            for (int i = 0; i < 2; i++)
            {
                ModelBeam e = new ModelBeam() { ind = i, fe_id = i, id = "E" + i, crosec = ipe };
                e.node_inds.AddRange(new[] { i, i + 1 });
                model.elems.Add(e);
            }
            DistributedForce q = new DistributedForce() { Direction = new Vector3(0, 0, -1), LoadOrientation = LoadOrientation.global, LcName = "LC1" };
            // Positions 0 to 1 with equal values make the load uniform over the beam. The export
            // writes it as -2500, the 2.5 taken downward and scaled by 1000.
            q.Positions.AddRange(new[] { 0.0, 1.0 });
            q.Values.AddRange(new[] { 2.5, 2.5 });
            model.elems[1].Elem_loads.Add(q);
            model.supports.Add(new Support() { node_ind = 0, Condition = new[] { true, true, true, true, true, true } });
            model.ploads.Add(new PointLoad() { node_ind = 2, force = new Vector3(0, 0, -10), LcName = "LC1" });
            model.gravities["LC1"] = new GravityLoad() { force = new Vector3(0, 0, -1), LcName = "LC1" };
            return new GH_Model(model);
        }

        // Writes through the save dialog, as the menu does.
        private static string Export(GH_Model model, ExportOptions options)
        {
            // WriteFile without a path goes through the save dialog. NextFileName sets in advance
            // the name the dialog will return.
            Ifc.DatabaseIfc db = new ggKaramba.ExportBuilder(options).BuildDatabase(model);
            string path = Path.Combine(Path.GetTempPath(), "zenvinia-" + Guid.NewGuid().ToString("N") + ".ifc");
            try
            {
                Rhino.UI.SaveFileDialog.NextFileName = path;
                Assert.True(db.WriteFile());
                return File.ReadAllText(path);
            }
            finally
            {
                // Reset in finally so a later dialog does not get this file's path.
                Rhino.UI.SaveFileDialog.NextFileName = null;
                File.Delete(path);
            }
        }

        private static string[] Records(string text, string name)
        {
            // The name must be followed directly by "(", so IFCBEAM does not also match
            // IFCBEAMTYPE. [^;]* keeps a match inside one record.
            return Regex.Matches(text, "#\\d+=" + name + "\\([^;]*\\);").Cast<Match>().Select(m => m.Value).ToArray();
        }

        private static string Id(string record)
        {
            // "#12=IFCX(...);" gives "#12".
            return record.Substring(0, record.IndexOf('='));
        }

        private static bool Refers(string record, string id)
        {
            // The search starts at '=' so the record's own id never counts. The delimiters on both
            // sides keep "#5" from matching "#51".
            return Regex.IsMatch(record.Substring(record.IndexOf('=')), "[,(]" + id + "[,)]");
        }

        [Theory]
        [InlineData(true, "IFC4", "IFCBEAMSTANDARDCASE", "IFCCOLUMNSTANDARDCASE", "IFCSTRUCTURALLOADCASE", "IFCSTRUCTURALCURVEACTION")]
        [InlineData(false, "IFC2X3", "IFCBEAM", "IFCCOLUMN", "IFCSTRUCTURALLOADGROUP", "IFCSTRUCTURALLINEARACTION")]
        public void ExportWritesTheFrameInTheChosenRelease(bool ifc4, string schema, string beam, string column, string loadCase, string curveAction)
        {
            // GenerateVerticalColumns makes the vertical element a column, so one beam and one
            // column are expected.
            string text = Export(Frame(), new ExportOptions() { IFC4 = ifc4, GenerateVerticalColumns = true });

            Assert.Contains("FILE_SCHEMA(('" + schema + "'));", text);
            Assert.Equal(3, Records(text, "IFCSTRUCTURALPOINTCONNECTION").Length);
            Assert.Contains("=IFCCARTESIANPOINT((0.,0.,3.));", text);
            Assert.Contains("=IFCCARTESIANPOINT((6.,0.,3.));", text);
            string condition = Id(Assert.Single(Records(text, "IFCBOUNDARYNODECONDITION")));
            // Only the fixed node 0 carries a boundary condition, so exactly one connection refers
            // to it.
            Assert.Single(Records(text, "IFCSTRUCTURALPOINTCONNECTION"), r => Refers(r, condition));
            Assert.Equal(2, Records(text, "IFCSTRUCTURALCURVEMEMBER").Length);
            foreach (string name in new[] { beam, column, "IFCBEAMTYPE", "IFCCOLUMNTYPE" })
                Assert.Single(Records(text, name));
            Assert.Matches("=IFCMATERIAL\\('S235'", text);
            // E of 21000 is written scaled by 1000, as is the point load of -10, which becomes
            // -10000 below.
            Assert.Contains("21000000.", text);
            // Profile fields in order: width 0.15, depth 0.3, web 0.0071, flange 0.0107, fillet
            // 0.015.
            Assert.Matches("=IFCISHAPEPROFILEDEF\\(\\.AREA\\.,'IPE300',[^,]*,0\\.15,0\\.3,0\\.0071,0\\.0107,0\\.015[,)]", text);
            Assert.Equal(ifc4, text.Contains("=IFCMATERIALPROFILESET(") && text.Contains("=IFCMATERIALPROFILESETUSAGE("));

            string lc = Assert.Single(Records(text, loadCase));
            Assert.Contains("'LC1'", lc);
            // Only the IFC4 load case record ends with the gravity vector (0,0,-1).
            Assert.Equal(ifc4, lc.EndsWith(",(0.,0.,-1.));"));
            string point = Id(Assert.Single(Records(text, "IFCSTRUCTURALPOINTACTION")));
            string curve = Id(Assert.Single(Records(text, curveAction)));
            Assert.Matches("=IFCSTRUCTURALLOADSINGLEFORCE\\(\\$,0\\.,0\\.,-10000\\.,", text);
            Assert.Matches("=IFCSTRUCTURALLOADLINEARFORCE\\(\\$,0\\.,0\\.,-2500\\.,", text);
            // The load group lists the point action and the curve action, and its last attribute
            // refers to the load case.
            Assert.Single(Records(text, "IFCRELASSIGNSTOGROUP"), r => r.EndsWith(",(" + point + "," + curve + "),$," + Id(lc) + ");"));
        }

        [Fact]
        public void ImperialSettingWritesImperialUnitsAndUnscaledLoads()
        {
            // Settings is shared state, so the unit system is removed in finally to keep other
            // tests on the default.
            var settings = Karamba.Utilities.INIReader.Instance().Settings;
            settings["unit_system"] = "imperial";
            string text;
            try
            {
                text = Export(Frame(), new ExportOptions());
            }
            finally
            {
                settings.Remove("unit_system");
            }
            string units = Assert.Single(Records(text, "IFCUNITASSIGNMENT"));
            string foot = Assert.Single(Records(text, "IFCCONVERSIONBASEDUNIT"), r => r.Contains(".LENGTHUNIT.,'foot',"));
            string kip = Assert.Single(Records(text, "IFCCONVERSIONBASEDUNIT"), r => r.Contains(".FORCEUNIT.,'kip',"));
            Assert.True(Refers(units, Id(foot)) && Refers(units, Id(kip)));
            // Under imperial settings the point load keeps its value of -10, without the factor of
            // 1000.
            Assert.Matches("=IFCSTRUCTURALLOADSINGLEFORCE\\(\\$,0\\.,0\\.,-10\\.,", text);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void ShellsBecomeSurfaceMembers(bool compliant)
        {
            GH_Model model = Frame();
            Model km = model.Model;
            // The shell mesh shares the model's node numbers: 1 and 2 of the frame, 3 and 4 added.
            km.nodes.Add(new Node(3, new Point3(0, 4, 3)));
            km.nodes.Add(new Node(4, new Point3(6, 4, 3)));
            CroSec_Shell slab = new CroSec_Shell() { name = "Slab", material = km.materials[0], _height = 0.2 };
            km.crosecs.Add(slab);
            km.elems.Add(new ModelShell() { ind = 2, fe_id = 2, id = "S", crosec = slab });
            // The feb nodes repeat the ids and coordinates of model nodes 1 to 4.
            feb.Node a = new feb.Node(1, 0, 0, 3), b = new feb.Node(2, 6, 0, 3), c = new feb.Node(3, 0, 4, 3), d = new feb.Node(4, 6, 4, 3);
            feb.ShellMesh mesh = new feb.ShellMesh();
            mesh.elems.Add(new feb.TriMembrane3D(a, b, c));
            mesh.elems.Add(new feb.TriMembrane3D(b, d, c));
            // The mesh is keyed by the shell element's ind, 2.
            km.febmodel.ShellMeshes[2] = mesh;

            string text = Export(model, new ExportOptions() { Compliant = compliant });

            string[] members = Records(text, "IFCSTRUCTURALSURFACEMEMBER");
            // Every surface member is written as a shell of thickness 0.2, in both modes.
            Assert.All(members, r => Assert.EndsWith(",.SHELL.,0.2);", r));
            Assert.Matches("=IFCMATERIALLAYER\\(#\\d+,0\\.2,\\$,'Slab',", text);
            if (compliant)
            {
                // One face per triangle, on the point connections of the nodes.
                Assert.Equal(2, members.Length);
                Assert.Equal(2, Records(text, "IFCFACE").Length);
                // Five connections: the frame's three nodes plus the two added shell nodes.
                Assert.Equal(5, Records(text, "IFCSTRUCTURALPOINTCONNECTION").Length);
            }
            else
            {
                Assert.Single(members);
                Assert.Contains("=IFCCARTESIANPOINTLIST3D(((0.,0.,3.),(6.,0.,3.),(0.,4.,3.),(6.,4.,3.)));", text);
                // Indices are 1-based into the point list: triangle (a, b, c) becomes (1,2,3) and
                // (b, d, c) becomes (2,4,3).
                Assert.Matches("=IFCTRIANGULATEDFACESET\\(#\\d+,\\$,\\$,\\(\\(1,2,3\\),\\(2,4,3\\)\\),", text);
            }
        }

        [Fact]
        public void ExportRefusesWithoutLicence()
        {
            string message = "";
            // The licence is not valid here. message receives the text that exportKaramba's
            // exception must start with.
            Assert.NotEqual(LicenseManager.LicenseState.Valid, LicenseManager.ReadLicenseState(ref message));
            Exception e = Assert.Throws<Exception>(() => ggKaramba.exportKaramba(Frame(), new ExportOptions()));
            Assert.StartsWith(message, e.Message);
        }

        [Fact]
        public void MenuWithoutSolvedModelReportsIt()
        {
            // Detection runs again, with the Karamba stand-in loaded.
            Assert.Equal("Karamba", typeof(GH_Model).Assembly.GetName().Name);
            typeof(ggKarambaDetect).GetField("mCheckedVersion", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
            ggGHExportKaramba export = new ggGHExportKaramba();
            // ClickMenuItem returns true for this caption even though the export fails; the
            // failure is reported as a runtime error message.
            Assert.True(export.ClickMenuItem("Export to IFC4"));
            Assert.Equal(new[] { "Can't detect Karamba Model" }, export.RuntimeMessages(GH_RuntimeMessageLevel.Error));
        }

        // A host without Karamba: a second application domain whose folder lacks the stand-in.
        [Fact]
        public void MenuWithoutKarambaReportsIt()
        {
            string bin = Path.GetDirectoryName(typeof(MenuProbe).Assembly.Location);
            string folder = Path.Combine(Path.GetTempPath(), "zenvinia-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            // Every DLL except Karamba.dll is copied, so the new domain cannot resolve that
            // assembly from its base folder.
            foreach (string file in Directory.GetFiles(bin, "*.dll").Where(f => Path.GetFileName(f) != "Karamba.dll"))
                File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
            AppDomain domain = AppDomain.CreateDomain("no-karamba", null, new AppDomainSetup() { ApplicationBase = folder });
            try
            {
                // The probe runs inside the new domain; only the returned string array comes back
                // to this one.
                MenuProbe probe = (MenuProbe)domain.CreateInstanceAndUnwrap(typeof(MenuProbe).Assembly.FullName, typeof(MenuProbe).FullName);
                string[] errors = probe.ClickExport();
                Assert.StartsWith("Can't locate Karamba Installation", Assert.Single(errors));
            }
            finally
            {
                // The domain is unloaded first so the DLLs loaded from the copied folder are
                // released before it is deleted.
                AppDomain.Unload(domain);
                Directory.Delete(folder, true);
            }
        }
    }

    /// <summary>
    /// Deriving from MarshalByRefObject lets CreateInstanceAndUnwrap hand back a proxy, so
    /// ClickExport runs in the domain where the instance was created.
    /// </summary>
    public class MenuProbe : MarshalByRefObject
    {
        public string[] ClickExport()
        {
            ggGHExportKaramba export = new ggGHExportKaramba();
            export.ClickMenuItem("Export to IFC4");
            return export.RuntimeMessages(GH_RuntimeMessageLevel.Error).ToArray();
        }
    }
}
