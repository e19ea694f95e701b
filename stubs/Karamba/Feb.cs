// Stand-in for Karamba3D (feb): the finite-element model with the triangle meshes of the shells, written for ZenviNia's calls.
using System.Collections.Generic;

namespace feb
{
    public class Model
    {
        public Dictionary<int, ShellMesh> ShellMeshes = new Dictionary<int, ShellMesh>();

        public ShellMesh triMesh(int feId)
        {
            ShellMesh mesh;
            if (!ShellMeshes.TryGetValue(feId, out mesh))
                throw new KeyNotFoundException("No shell mesh for element " + feId);
            return mesh;
        }
    }

    public class ShellMesh
    {
        public List<TriMembrane3D> elems = new List<TriMembrane3D>();

        public int numberOfElems()
        {
            return elems.Count;
        }

        public TriMembrane3D elem(int i)
        {
            return elems[i];
        }
    }

    public class TriMembrane3D
    {
        private readonly Node[] mNodes;

        public TriMembrane3D(Node n0, Node n1, Node n2)
        {
            mNodes = new Node[] { n0, n1, n2 };
        }

        public Node node(int i)
        {
            return mNodes[i];
        }
    }

    public class Node
    {
        private readonly int mInd;
        private readonly double mX;
        private readonly double mY;
        private readonly double mZ;

        public Node(int ind, double x, double y, double z)
        {
            mInd = ind;
            mX = x;
            mY = y;
            mZ = z;
        }

        public int ind()
        {
            return mInd;
        }

        public double x()
        {
            return mX;
        }

        public double y()
        {
            return mY;
        }

        public double z()
        {
            return mZ;
        }
    }
}
