/*
 * Holds a hidden profile-mapping component and the data types for name-to-profile pairs. The
 * component reads a name and, only when the name is given, a profile string, but it sets no
 * output. ProfileMap pairs an application profile name with an IfcProfileDef. GH_ProfileMap wraps
 * it as Grasshopper goo that always reports itself valid, refuses every cast and stores nothing in
 * files.
 */
using Grasshopper.Kernel;
using GH_IO.Serialization;
using System;
using System.Drawing;

namespace ZenviNia
{
    public class ggMapProfile : GH_Component
    {
        public override System.Guid ComponentGuid
        {
            get { return new Guid("E1AAAD6C-003E-43D6-B4E5-C4194279D248"); }
        }

        protected override Bitmap Icon
        {
            get
            {
                return Properties.Resources.logo_ifc24x24;
            }
        }

        /// <summary>
        /// Uses its own category and subcategory strings rather than the ggKarambaDetect fields.
        /// </summary>
        public ggMapProfile() : base("ggTeklaConvert Ifc", "ggSBI", "Convert Ifc", "MelmeBex", "ggTekla")
        {
            Hidden = true;
        }

        public override GH_Exposure Exposure
        {
            get
            {
                // Hidden exposure keeps the component off the toolbar.
                return GH_Exposure.hidden;
            }
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddTextParameter("Name", "N", "Name of Profile in Application", GH_ParamAccess.item);
            pManager.AddTextParameter("Profile", "P", "Profile to Adopt, IFC string or name", GH_ParamAccess.item);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddTextParameter("Map", "M", "Profile Map", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            try
            {
                string name = "";
                string profile = "";
                if (DA.GetData(0, ref name))
                {
                    DA.GetData(1, ref profile);
                }

            }
            catch (Exception ex)
            {
                // The stack trace is appended to the message to help diagnosis.
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, ex.Message + ex.StackTrace);
            }

        }
    }

    public class ProfileMap
    {
        public string Name = "";
        /// <summary>
        /// Null until set; ToString then prints only the name followed by the separator.
        /// </summary>
        public Ifc.IfcProfileDef Profile;

        public ProfileMap()
        {

        }
    }

    public class GH_ProfileMap : Grasshopper.Kernel.Types.GH_Goo<ProfileMap>
    {
        public GH_ProfileMap() : base(new ProfileMap())
        {

        }
        public GH_ProfileMap(ProfileMap a) : base(a)
        {
        }

        /// <summary>
        /// Copy constructor used by Duplicate; it passes a.Value itself to the base and builds no
        /// new ProfileMap.
        /// </summary>
        public GH_ProfileMap(GH_ProfileMap a) : base(a.Value)
        {
        }

        /// <summary>
        /// Casting to any type fails and sets target to its default value.
        /// </summary>
        public override bool CastTo<T>(ref T target)
        {
            target = default(T);
            return false;
        }

        public override string ToString()
        {
            return Value.Name + " : " + Value.Profile;
        }

        public override Grasshopper.Kernel.Types.IGH_Goo Duplicate()
        {
            return new GH_ProfileMap(this);
        }

        public override bool IsValid => true;

        public override string TypeDescription => "Profile Map";

        public override string TypeName => "ProfileMap";

        /// <summary>
        /// Reading always fails, and Write reports success without writing anything, so no map data
        /// is stored in or restored from a saved document.
        /// </summary>
        public override bool Read(GH_IReader reader)
        {
            return false;
        }

        public override bool Write(GH_IWriter writer)
        {
            return true;
        }
    }
}
