using System;
using System.Collections.Generic;
using System.IO;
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
using ZenviNia.Ifc;
using ZenviNia.Structure;

namespace ZenviNia.Tests
{
    public class KarambaIfcExportTests
    {
        private static GH_Model Frame()
        {
            Model model = new Model();
            FemMaterial steel = new FemMaterial() { name = "S235", _E = 21000, _G3 = 8076, _gamma = 78.5, _alphaT = 1.2e-5 };
            CroSec_I ipe = new CroSec_I() { name = "IPE300", material = steel, _height = 0.3, uf_width = 0.15, uf_thick = 0.0107, w_thick = 0.0071, fillet_r = 0.015 };
            model.materials.Add(steel);
            model.crosecs.Add(ipe);
            model.nodes.Add(new Node(0, new Point3(0, 0, 0)));
            model.nodes.Add(new Node(1, new Point3(0, 0, 3)));
            model.nodes.Add(new Node(2, new Point3(6, 0, 3)));
            for (int i = 0; i < 2; i++)
            {
                ModelBeam e = new ModelBeam() { ind = i, fe_id = i, id = i == 0 ? "C1" : "B1", crosec = ipe };
                e.node_inds.AddRange(new[] { i, i + 1 });
                model.elems.Add(e);
            }
            DistributedForce q = new DistributedForce() { Direction = new Vector3(0, 0, -1), LoadOrientation = LoadOrientation.global, LcName = "LC1" };
            q.Positions.AddRange(new[] { 0.0, 1.0 });
            q.Values.AddRange(new[] { 2.5, 2.5 });
            model.elems[1].Elem_loads.Add(q);
            model.supports.Add(new Support() { node_ind = 0, Condition = new[] { true, true, true, true, true, true } });
            model.ploads.Add(new PointLoad() { node_ind = 2, force = new Vector3(0, 0, -10), LcName = "LC1" });
            model.gravities["LC1"] = new GravityLoad() { force = new Vector3(0, 0, -1), LcName = "LC1" };
            return new GH_Model(model);
        }

        private static string Export(GH_Model model, bool ifc4)
        {
            ExportOptions options = new ExportOptions() { IFC4 = ifc4, GenerateVerticalColumns = true };
            DatabaseIfc db = new ggKaramba.ExportBuilder(options).BuildDatabase(model);
            string path = Path.Combine(Path.GetTempPath(), "zenvinia-" + Guid.NewGuid().ToString("N") + ".ifc");
            try
            {
                Rhino.UI.SaveFileDialog.NextFileName = path;
                Assert.True(db.WriteFile());
                return File.ReadAllText(path);
            }
            finally
            {
                Rhino.UI.SaveFileDialog.NextFileName = null;
                File.Delete(path);
            }
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void Dump(bool ifc4)
        {
            Karamba.Utilities.INIReader.Instance().Settings["unit_system"] = "imperial";
            try { File.WriteAllText("/tmp/zb/testsexp-imp" + ifc4 + ".ifc", Export(Frame(), ifc4)); }
            finally { Karamba.Utilities.INIReader.Instance().Settings.Remove("unit_system"); }
            foreach (bool compliant in new[] { true, false })
            {
                GH_Model m = Frame();
                Model km = m.Model;
                CroSec_Shell cs = new CroSec_Shell() { name = "Slab", material = km.materials[0], _height = 0.2 };
                km.crosecs.Add(cs);
                ModelShell sh = new ModelShell() { ind = 2, fe_id = 2, id = "S1", crosec = cs };
                km.elems.Add(sh);
                feb.ShellMesh mesh = new feb.ShellMesh();
                feb.Node a = new feb.Node(0, 0, 0, 3), b = new feb.Node(1, 0, 4, 3), c = new feb.Node(2, 6, 0, 3), d = new feb.Node(3, 6, 4, 3);
                mesh.elems.Add(new feb.TriMembrane3D(a, c, b));
                mesh.elems.Add(new feb.TriMembrane3D(c, d, b));
                km.febmodel.ShellMeshes[2] = mesh;
                ExportOptions options = new ExportOptions() { IFC4 = ifc4, Compliant = compliant };
                DatabaseIfc db = new ggKaramba.ExportBuilder(options).BuildDatabase(m);
                db.WriteFile("/tmp/zb/testsexp-sh" + ifc4 + compliant + ".ifc");
            }
        }
    }
}
