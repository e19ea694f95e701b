// Stand-in for Tekla Structures (Tekla.Structures, Tekla.Structures.Model): the in-memory model, its work plane and object identifiers, written for ZenviNia's calls.
using System;
using System.Collections.Generic;
using Tekla.Structures.Geometry3d;

namespace Tekla.Structures
{
    public class Identifier
    {
        public Guid GUID { get; set; }
        public int ID { get; set; }

        internal Identifier()
        {
        }
        public Identifier(Guid guid)
        {
            GUID = guid;
        }
        // A text that is not a Guid gives an empty identifier, which finds no object.
        public Identifier(string s)
        {
            Guid guid;
            if (Guid.TryParse(s, out guid))
                GUID = guid;
        }

        internal bool Matches(Identifier other)
        {
            if (other == null)
                return false;
            if (ID != 0 && ID == other.ID)
                return true;
            return GUID != Guid.Empty && GUID == other.GUID;
        }
        public override string ToString()
        {
            return ID + " " + GUID;
        }
    }
}

namespace Tekla.Structures.Model
{
    public class Model
    {
        private static Model sCurrent;
        private readonly WorkPlaneHandler mWorkPlaneHandler = new WorkPlaneHandler();
        private int mLastId;

        // The objects now in the model, and every insert, modify and delete in call order.
        public List<ModelObject> Objects { get; } = new List<ModelObject>();
        public List<ModelObject> Inserted { get; } = new List<ModelObject>();
        public List<ModelObject> Modified { get; } = new List<ModelObject>();
        public List<ModelObject> Deleted { get; } = new List<ModelObject>();
        // The text of every macro run against this model.
        public List<string> Log { get; } = new List<string>();
        public int Commits { get; private set; }

        // The newest Model is the one objects and macros act on.
        public Model()
        {
            sCurrent = this;
        }

        public static Model Current
        {
            get { return sCurrent; }
        }
        internal static Model Running
        {
            get { return sCurrent ?? new Model(); }
        }

        public bool GetConnectionStatus()
        {
            return true;
        }
        public WorkPlaneHandler GetWorkPlaneHandler()
        {
            return mWorkPlaneHandler;
        }
        public ModelObjectSelector GetModelObjectSelector()
        {
            return new ModelObjectSelector(this);
        }
        public bool CommitChanges()
        {
            Commits++;
            return true;
        }

        internal int NextId()
        {
            return ++mLastId;
        }
        internal int IndexOf(Identifier identifier)
        {
            for (int i = 0; i < Objects.Count; i++)
            {
                if (Objects[i].StoredIdentifier.Matches(identifier))
                    return i;
            }
            return -1;
        }
    }

    public class WorkPlaneHandler
    {
        private TransformationPlane mCurrent = new TransformationPlane();

        internal WorkPlaneHandler()
        {
        }

        public TransformationPlane GetCurrentTransformationPlane()
        {
            return mCurrent;
        }
        public bool SetCurrentTransformationPlane(TransformationPlane plane)
        {
            if (plane == null || !plane.IsValid)
                return false;
            mCurrent = plane;
            return true;
        }
    }

    // A work plane given in global coordinates; its axes are made orthonormal (X kept, Y in the X-Y plane).
    public class TransformationPlane
    {
        private readonly Point mOrigin;
        private readonly Vector mX, mY, mZ;

        public TransformationPlane() : this(new Point(), new Vector(1, 0, 0), new Vector(0, 1, 0))
        {
        }
        public TransformationPlane(CoordinateSystem cs) : this(cs.Origin, cs.AxisX, cs.AxisY)
        {
        }
        public TransformationPlane(Point origin, Vector x, Vector y)
        {
            mOrigin = new Point(origin.X, origin.Y, origin.Z);
            mX = x.GetNormal();
            mZ = mX == null ? null : mX.Cross(y).GetNormal();
            mY = mZ == null ? null : mZ.Cross(mX);
        }

        internal bool IsValid
        {
            get { return mY != null; }
        }
        internal Point ToGlobal(Point local)
        {
            Point p = Point.Add(mOrigin, mX, local.X);
            p = Point.Add(p, mY, local.Y);
            return Point.Add(p, mZ, local.Z);
        }
        internal Point ToLocal(Point global)
        {
            Vector d = Point.Subtract(global, mOrigin);
            return new Point(d.Dot(mX), d.Dot(mY), d.Dot(mZ));
        }
    }
}
