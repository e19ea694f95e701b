// Stand-in for Grasshopper (Grasshopper.Kernel): component parameters with their registration data and the data they hold, written for ZenviNia's calls.
using System.Collections.Generic;

namespace Grasshopper.Kernel
{
    /// <summary>
    /// Grasshopper has more levels, such as secondary and tertiary.
    /// </summary>
    public enum GH_Exposure
    {
        primary,
        hidden
    }

    /// <summary>
    /// Grasshopper also has tree access, which this stub lacks.
    /// </summary>
    public enum GH_ParamAccess
    {
        item,
        list
    }

    /// <summary>
    /// Grasshopper also has Blank and Remark levels.
    /// </summary>
    public enum GH_RuntimeMessageLevel
    {
        Warning,
        Error
    }

    public interface IGH_Param
    {
        string Name { get; }
        string NickName { get; }
        string Description { get; }
        GH_ParamAccess Access { get; }
        bool Optional { get; set; }
    }

    public class GH_Param : IGH_Param
    {
        internal GH_Param(string name, string nickname, string description, GH_ParamAccess access, object defaultValue)
        {
            Name = name;
            NickName = nickname;
            Description = description;
            Access = access;
            Default = defaultValue;
        }

        public string Name { get; }
        public string NickName { get; }
        public string Description { get; }
        public GH_ParamAccess Access { get; }
        public bool Optional { get; set; }
        public object Default { get; }
        internal List<object> Data { get; } = new List<object>();

        internal bool HasData
        {
            get { return Data.Count > 0 || Default != null; }
        }

        internal IList<object> Items
        {
            get
            {
                if (Data.Count > 0 || Default == null)
                    return Data;
                return new object[] { Default };
            }
        }
    }
}
