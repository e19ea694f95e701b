/*
 * Reads a plain-text model into a Karamba model and wraps it in a GH_Model. The export component
 * gets that model, the mapping lines and its flags, and the profile-map component gets the
 * optional name and profile pair; both are solved and printed. The export component's two IFC menu
 * items are then clicked, each saving next to the input file. Errors are compared against those
 * already present after solving, so mainly the errors raised by the clicks are shown.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Grasshopper.Kernel;
using Karamba.CrossSections;
using Karamba.Elements;
using Karamba.Geometry;
using Karamba.GHopper.Models;
using Karamba.Loads;
using Karamba.Materials;
using Karamba.Models;
using Karamba.Nodes;
using Karamba.Supports;

namespace ZenviNia.Example
{
    // Does Grasshopper's part: reads a model file into Karamba's model, runs both components and
    // clicks both export menu items, printing what they give.
    internal static class Program
    {
        private static int Main(string[] args)
        {
            // With no argument, the program prints usage and exits with code 2.
            if (args.Length < 1)
            {
                Console.WriteLine("usage: ZenviNia.Example.exe <model file>");
                return 2;
            }
            List<string> mapping = new List<string>();
            string[] profileMap = null;
            // ReadModel fills mapping and profileMap as it parses, so both must be read before
            // either component gets its inputs.
            GH_Model model = new GH_Model(ReadModel(args[0], mapping, ref profileMap));
            Console.WriteLine("Rhino document tolerance: " + Rhino.RhinoDoc.ActiveDoc.ModelAbsoluteTolerance);

            ggGHExportKaramba export = new ggGHExportKaramba();
            export.SetInput("Enabled", true);
            export.SetInput("Model", model);
            export.SetInput("Independent", true);
            export.SetInputList("Mapping", mapping);
            export.Solve();
            Print(export);

            ggMapProfile map = new ggMapProfile();
            // profileMap stays null when the file has no profilemap line; the map component is
            // then solved with no inputs set.
            if (profileMap != null)
            {
                map.SetInput("Name", profileMap[0]);
                map.SetInput("Profile", profileMap[1]);
            }
            map.Solve();
            Print(map);

            // The set holds the errors present after Solve and is not updated between clicks, so
            // an error raised by the first click is printed again after the second if it is still
            // reported.
            HashSet<string> seen = new HashSet<string>(export.RuntimeMessages(GH_RuntimeMessageLevel.Error));
            string folder = Path.GetDirectoryName(Path.GetFullPath(args[0]));
            string name = Path.GetFileNameWithoutExtension(args[0]);
            foreach (string item in new[] { "Export to IFC4", "Export to IFC2x3" })
            {
                // For example, args[0] "models/frame.txt" gives "frame-ifc4.ifc", then
                // "frame-ifc2x3.ifc", both in the models folder's full path.
                Rhino.UI.SaveFileDialog.NextFileName = Path.Combine(folder, name + (item.EndsWith("IFC4") ? "-ifc4" : "-ifc2x3") + ".ifc");
                Console.WriteLine("Menu: " + item + " -> " + Rhino.UI.SaveFileDialog.NextFileName);
                // An exception from one click is printed and the next format is still tried; the
                // exit code stays 0.
                try
                {
                    export.ClickMenuItem(item);
                }
                catch (Exception e)
                {
                    Console.WriteLine("  exception: " + e.Message);
                }
                foreach (string message in export.RuntimeMessages(GH_RuntimeMessageLevel.Error))
                    if (!seen.Contains(message))
                        Console.WriteLine("  Error: " + message);
            }
            return 0;
        }

        private static void Print(GH_Component component)
        {
            Console.WriteLine(component.Name + ":");
            // Each output's values are joined with commas on one line.
            foreach (IGH_Param output in component.Outputs)
                Console.WriteLine("  output " + output.Name + ": " + string.Join(", ", component.GetOutputList(output.Name)));
            foreach (GH_RuntimeMessageLevel level in new[] { GH_RuntimeMessageLevel.Warning, GH_RuntimeMessageLevel.Error })
                foreach (string message in component.RuntimeMessages(level))
                    Console.WriteLine("  " + level + ": " + message);
        }

        // One item a line: a keyword and its fields, separated by blanks; '#' starts a comment.
        private static Model ReadModel(string fileName, List<string> mapping, ref string[] profileMap)
        {
            Model model = new Model();
            Dictionary<string, FemMaterial> materials = new Dictionary<string, FemMaterial>();
            Dictionary<string, CroSec> sections = new Dictionary<string, CroSec>();
            foreach (string raw in File.ReadAllLines(fileName))
            {
                // Text after the first '#' is dropped, so comment-only and blank lines are
                // skipped.
                string line = raw.Split('#')[0].Trim();
                if (line.Length == 0)
                    continue;
                // A null separator splits on any whitespace, and RemoveEmptyEntries collapses runs
                // of it. Too few fields throw; a material must appear before a section using it,
                // and a section before a beam using it.
                string[] f = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                switch (f[0])
                {
                    case "material":
                        // Repeating a material name replaces the dictionary entry, but both
                        // materials stay in model.materials.
                        materials[f[1]] = new FemMaterial() { name = f[1], _E = D(f[2]), _G3 = D(f[3]), _gamma = D(f[4]), _alphaT = D(f[5]) };
                        model.materials.Add(materials[f[1]]);
                        break;
                    case "isection":
                        sections[f[1]] = new CroSec_I() { name = f[1], material = materials[f[2]], _height = D(f[3]), uf_width = D(f[4]), uf_thick = D(f[5]), w_thick = D(f[6]), fillet_r = D(f[7]) };
                        model.crosecs.Add(sections[f[1]]);
                        break;
                    case "pipe":
                        sections[f[1]] = new CroSec_Circle() { name = f[1], material = materials[f[2]], _height = D(f[3]), _thick = D(f[4]) };
                        model.crosecs.Add(sections[f[1]]);
                        break;
                    case "node":
                        model.nodes.Add(new Node(int.Parse(f[1]), new Point3(D(f[2]), D(f[3]), D(f[4]))));
                        break;
                    case "beam":
                        // ind and fe_id are the element count before the add, so beams number 0,
                        // 1, 2 in file order; node numbers are taken as given.
                        ModelBeam beam = new ModelBeam() { ind = model.elems.Count, fe_id = model.elems.Count, id = f[1], crosec = sections[f[4]] };
                        beam.node_inds.Add(int.Parse(f[2]));
                        beam.node_inds.Add(int.Parse(f[3]));
                        model.elems.Add(beam);
                        break;
                    case "support":
                        Support support = new Support() { node_ind = int.Parse(f[1]) };
                        // The field needs at least six characters; each '1' sets that condition,
                        // so "111000" sets the first three.
                        for (int i = 0; i < 6; i++)
                            support.Condition[i] = f[2][i] == '1';
                        model.supports.Add(support);
                        break;
                    case "pointload":
                        model.ploads.Add(new PointLoad() { node_ind = int.Parse(f[1]), force = new Vector3(D(f[2]), D(f[3]), D(f[4])), LcName = f[5] });
                        break;
                    case "gravity":
                        // Gravity is keyed by its load case, so a later line for the same case
                        // replaces the earlier one.
                        model.gravities[f[4]] = new GravityLoad() { force = new Vector3(D(f[1]), D(f[2]), D(f[3])), LcName = f[4] };
                        break;
                    case "mapping":
                        mapping.Add(f[1]);
                        break;
                    case "profilemap":
                        // Only the last profilemap line counts.
                        profileMap = new[] { f[1], f[2] };
                        break;
                    default:
                        // Any unknown keyword stops reading and reports the whole raw line.
                        throw new InvalidDataException("Unknown line: " + raw);
                }
            }
            return model;
        }

        private static double D(string s)
        {
            // Invariant culture makes '.' the decimal point whatever the system locale, so "2.1e8"
            // and "0.5" parse alike.
            return double.Parse(s, CultureInfo.InvariantCulture);
        }
    }
}
