/*
 * Grasshopper component that passes a Karamba model to an export in ggKaramba, guarded by the
 * Karamba version check. SolveInstance reads the model. Only when Enabled is true does it write
 * the optional mapping lines to a temp file and call ggKaramba.exportFromKaramba. The model from
 * the last solve is kept in a field, and the context-menu IFC exports reuse it, so they work only
 * after a solve has received a model. Both paths stop with an error message when CheckKaramba
 * reports a problem.
 */
using Grasshopper.Kernel;
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ZenviNia
{
    public class ggGHExportKaramba : GH_Component
    {
        /// <summary>
        /// Stored on every solve that receives a model, even when Enabled is false, so that the
        /// menu exports can use it later.
        /// </summary>
        internal Grasshopper.Kernel.Types.IGH_GeometricGoo mKarambaModel = null;

        public ggGHExportKaramba() : base("ggKarambaTekla", "ggKarambaTekla", "Export Karamba model to Tekla", ggKarambaDetect.category, ggKarambaDetect.subcategory)
        {
            // Hidden switches off the component's geometry preview.
            Hidden = true;
        }

        public override GH_Exposure Exposure
        {
            get
            {
                return GH_Exposure.primary;
            }
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddBooleanParameter("Enabled", "E", "Enabled", GH_ParamAccess.item, false);
            pManager.AddGenericParameter("Model", "M", "Karamaba Model", GH_ParamAccess.item);
            pManager.AddBooleanParameter("Independent", "I", "Model independent from other ZenviNia components", GH_ParamAccess.item, true);
            // Shares the nickname M with input 1; inputs are read by index, so solving is not
            // affected.
            pManager.AddTextParameter("Mapping", "M", "Profile Mapping with ; delimiter each line", GH_ParamAccess.list);
            // Optional, so an unconnected mapping list does not stop the solve.
            pManager[3].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddTextParameter("Log", "L", "Log", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            try
            {
                string log = "";
                KarambaReference reference = ggKarambaDetect.CheckKaramba(ref log);
                // Any log text means the detected version is missing or does not match, so the
                // component stops before reading inputs.
                if(!string.IsNullOrEmpty(log))
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, log);
                    return;
                }

                bool enabled = false;
                string output = "";
                // The model input is read first. Without it nothing else is read, the error is
                // raised, and the output still gets an empty string.
                if (DA.GetData(1, ref mKarambaModel))
                {
                    // If Enabled cannot be read, the output stays empty.
                    if (DA.GetData(0, ref enabled))
                    {
                        if (!enabled)
                        {
                            DA.SetData(0, "Disabled");
                            return;
                        }
                        else
                        {
                            bool independent = true;
                            // Stays true if the input supplies nothing.
                            DA.GetData(2, ref independent);
                            var profileInput = new System.Collections.Generic.List<string>();
                            DA.GetDataList(3, profileInput);
                            string mappingFile = "";
                            if (profileInput.Count > 0)
                            {
                                // Fixed file name in the temp folder, overwritten by each solve
                                // that has mapping lines. With no lines, the path passed on is
                                // empty and any older file is left in place.
                                mappingFile = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "ggGHTeklaMapping.txt");
                                if (System.IO.File.Exists(mappingFile))
                                    System.IO.File.Delete(mappingFile);
                                System.IO.File.WriteAllLines(mappingFile, profileInput.ToArray());
                            }
                            if (reference == KarambaReference.Latest)
                            {
                                // On failure, output keeps whatever exportFromKaramba wrote into
                                // it, so the Log shows that message.
                                if (ggKaramba.exportFromKaramba(mKarambaModel, independent, mappingFile, ref output))
                                    output = "Succeeded";
                            }
                            else
                                output = "Incompatible version";
                        }
                    }
                }
                else
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "No input Karamba Model");
                // Runs for the enabled, missing-model and incompatible cases alike; the disabled
                // case already returned after writing Disabled.
                DA.SetData(0, output);
            }
            catch(Exception ex)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, ex.Message);
            }
        }

        public override void AppendAdditionalMenuItems(ToolStripDropDown menu)
        {
            base.AppendAdditionalMenuItems(menu);
            Menu_AppendSeparator(menu);

            Menu_AppendItem(menu, "Export to IFC4", ExportToIFC4);
            Menu_AppendItem(menu, "Export to IFC2x3", ExportToIFC);
        }

        private void ExportToIFC4(object sender, EventArgs e)
        {
            ExportToIFC(Ifc.ReleaseVersion.IFC4A2);
        }

        private void ExportToIFC(object sender, EventArgs e)
        {
            ExportToIFC(Ifc.ReleaseVersion.IFC2x3);
        }


        /// <summary>
        /// Shared by both menu handlers: the IFC4 item passes IFC4A2 and the other passes IFC2x3.
        /// options.IFC4 is true for any release other than IFC2x3.
        /// </summary>
        private void ExportToIFC(Ifc.ReleaseVersion version)
        {
            string log = "";
            KarambaReference reference = ggKarambaDetect.CheckKaramba(ref log);
            if (!string.IsNullOrEmpty(log))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, log);
                return;
            }
            if (mKarambaModel == null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Can't detect Karamba Model");
                return;
            }

            Structure.ExportOptions options = new Structure.ExportOptions();
            options.IFC4 = (version != Ifc.ReleaseVersion.IFC2x3);
            if (reference == KarambaReference.Latest)
            {
                // A null database means there is nothing to write, and no message is shown.
                Ifc.DatabaseIfc db = ggKaramba.exportKaramba(mKarambaModel, options);
                if (db != null)
                    db.WriteFile();
            }
            else
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Incompatible version of Karamba!");
        }

        public override System.Guid ComponentGuid
        {
            get { return new Guid("{31736D67-F961-4334-A25E-F19DE18AAEB2}"); }
        }

        protected override Bitmap Icon
        {
            get
            {
                return Properties.Resources.tekla;
            }
        }
    }
}
