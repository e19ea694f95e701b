// Stand-in for Karamba3D (Karamba.Loads, Karamba.Loads.Beam): gravity, point and element loads with their load case names, written for ZenviNia's calls.
using System.Collections.Generic;
using Karamba.Geometry;

namespace Karamba.Loads
{
    public enum LoadOrientation
    {
        global,
        local,
        proj
    }

    public class Load
    {
        public string LcName { get; set; } = "0";
    }

    public class GravityLoad : Load
    {
        public Vector3 force;
    }

    public class PointLoad : Load
    {
        public int node_ind;
        public Vector3 force;
    }

    public class ElementLoad : Load
    {
    }
}

namespace Karamba.Loads.Beam
{
    public class DistributedLoad : ElementLoad
    {
    }

    // Positions run from 0 to 1 along the element; each value scales Direction there.
    public class DistributedForce : DistributedLoad
    {
        public List<double> Positions = new List<double>();
        public List<double> Values = new List<double>();
        public Vector3 Direction;
        public LoadOrientation LoadOrientation;
    }

    public class UniformlyDistLoad_OLD : ElementLoad
    {
        public Vector3 Load;
        public LoadOrientation LoadOrientation;
    }
}
