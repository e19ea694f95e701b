// Stand-in for Karamba3D (Karamba.Models, Karamba.GHopper.Models, Karamba.Utilities): the model with its parts, its Grasshopper wrapper and the settings file reader, written for ZenviNia's calls.
using System.Collections.Generic;
using Grasshopper.Kernel.Types;
using Karamba.CrossSections;
using Karamba.Elements;
using Karamba.Loads;
using Karamba.Materials;
using Karamba.Nodes;
using Karamba.Supports;

namespace Karamba.Models
{
    public class Model
    {
        public Dictionary<string, GravityLoad> gravities = new Dictionary<string, GravityLoad>();
        public List<FemMaterial> materials = new List<FemMaterial>();
        public List<CroSec> crosecs = new List<CroSec>();
        public List<Node> nodes = new List<Node>();
        public List<PointLoad> ploads = new List<PointLoad>();
        public List<Support> supports = new List<Support>();
        public List<ModelElement> elems = new List<ModelElement>();
        public feb.Model febmodel = new feb.Model();
    }
}

namespace Karamba.GHopper.Models
{
    public class GH_Model : GH_Goo<global::Karamba.Models.Model>, IGH_GeometricGoo
    {
        public GH_Model(global::Karamba.Models.Model model) : base(model)
        {
        }

        public global::Karamba.Models.Model Model
        {
            get { return Value; }
        }

        public override bool IsValid => Value != null;

        public override string TypeName => "Model";

        public override string TypeDescription => "Karamba model";

        public override IGH_Goo Duplicate()
        {
            return new GH_Model(Value);
        }

        public override string ToString()
        {
            if (Value == null)
                return "Model (none)";
            return "Model: " + Value.nodes.Count + " nodes, " + Value.elems.Count + " elements";
        }
    }
}

namespace Karamba.Utilities
{
    public class INIReader
    {
        private static readonly INIReader mInstance = new INIReader();

        public Dictionary<string, string> Settings = new Dictionary<string, string>();

        public static INIReader Instance()
        {
            return mInstance;
        }

        public string asString(string key, string defaultValue)
        {
            string value;
            if (key != null && Settings.TryGetValue(key, out value) && value != null)
                return value;
            return defaultValue;
        }
    }
}

namespace Karamba.Energy
{
    internal static class EnergyNamespace
    {
    }
}
