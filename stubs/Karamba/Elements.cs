// Stand-in for Karamba3D (Karamba.Nodes, Karamba.Elements, Karamba.Joints, Karamba.Supports): nodes, elements, joints and supports of the model, written for ZenviNia's calls.
using System;
using System.Collections.Generic;
using Karamba.Geometry;

namespace Karamba.Nodes
{
    public class Node
    {
        public int ind;
        public Point3 pos;

        public Node(int ind, Point3 pos)
        {
            this.ind = ind;
            this.pos = pos;
        }
    }
}

namespace Karamba.Joints
{
    public class Joint
    {
        // Entries 0 to 5 hold the start, 6 to 11 the end; null means rigid.
        public double?[] conditions = new double?[12];

        public List<double?> c_condition(int end)
        {
            List<double?> result = new List<double?>();
            for (int i = 0; i < 6; i++)
                result.Add(conditions[end * 6 + i]);
            return result;
        }
    }
}

namespace Karamba.Supports
{
    public class Support
    {
        public int node_ind;
        public bool[] Condition = new bool[6];
        public double[] _displacement = new double[6];
        public Plane3 Orientation = new Plane3(new Point3(0, 0, 0), new Vector3(1, 0, 0), new Vector3(0, 1, 0));

        public Plane3 plane()
        {
            return Orientation;
        }
    }
}

namespace Karamba.Elements
{
    public class ModelElement
    {
        public bool IsActive = true;
        public Karamba.CrossSections.CroSec crosec;
        public int fe_id;
        public int ind;
        public string id = "";
        public List<int> node_inds = new List<int>();
        public Vector3 ecce_loc;
        public Vector3 ecce_glo;
        public Vector3 ZDirection;
        public List<Karamba.Loads.ElementLoad> Elem_loads = new List<Karamba.Loads.ElementLoad>();

        // The point lies one unit from the start of the element axis (moved by the global
        // eccentricity) along the local z axis: ZDirection made normal to the axis, or global Z
        // when none is set (global X for vertical elements).
        public Point3 referencePointOnZAxis(Karamba.Models.Model model)
        {
            Point3 a = NodePosition(model, 0);
            Point3 b = NodePosition(model, 1);
            double[] x = Unit(b.X - a.X, b.Y - a.Y, b.Z - a.Z);
            double[] v = ZDirection.IsTiny(1e-12) ? new double[] { 0, 0, 1 } : new double[] { ZDirection.X, ZDirection.Y, ZDirection.Z };
            double[] z = Unit(v[0] - Dot(v, x) * x[0], v[1] - Dot(v, x) * x[1], v[2] - Dot(v, x) * x[2]);
            if (z == null)
            {
                v = new double[] { 1, 0, 0 };
                z = Unit(v[0] - Dot(v, x) * x[0], v[1] - Dot(v, x) * x[1], v[2] - Dot(v, x) * x[2]);
            }
            return new Point3(a.X + ecce_glo.X + z[0], a.Y + ecce_glo.Y + z[1], a.Z + ecce_glo.Z + z[2]);
        }

        private Point3 NodePosition(Karamba.Models.Model model, int i)
        {
            int index = node_inds[i];
            Karamba.Nodes.Node node = model.nodes.Find(n => n != null && n.ind == index);
            if (node == null)
                throw new InvalidOperationException("Element " + id + ": no node " + index);
            return node.pos;
        }

        private static double Dot(double[] a, double[] b)
        {
            return a[0] * b[0] + a[1] * b[1] + a[2] * b[2];
        }

        private static double[] Unit(double x, double y, double z)
        {
            double length = Math.Sqrt(x * x + y * y + z * z);
            if (length < 1e-12)
                return null;
            return new double[] { x / length, y / length, z / length };
        }
    }

    public class ModelShell : ModelElement
    {
    }

    public class ModelBeam : ModelElement
    {
        public Karamba.Joints.Joint joint;
    }

    public class ModelTruss : ModelElement
    {
    }

    public class ModelSpring : ModelElement
    {
    }
}
