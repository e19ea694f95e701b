// Stand-in for Tekla Structures (Tekla.Structures.Model): model objects and parts kept in the current Model with their points in global coordinates, written for ZenviNia's calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using Tekla.Structures.Geometry3d;

namespace Tekla.Structures.Model
{
    public abstract class ModelObject
    {
        /// <summary>
        /// Tekla's ModelObjectEnum lists many more object kinds, while this stub keeps only these
        /// five.
        /// </summary>
        public enum ModelObjectEnum
        {
            BEAM,
            CONTROL_POINT,
            CONTROL_LINE,
            CONTROL_CIRCLE,
            CONTROL_PLANE
        }

        private Dictionary<string, object> mUserProperties = new Dictionary<string, object>();
        private Phase mPhase;

        public Identifier Identifier { get; set; } = new Identifier();
        // The identifier the model knows the object by, apart from the one a caller may set later.
        internal Identifier StoredIdentifier { get; private set; }
        // The object's points in global coordinates as last inserted or modified; null while not in the model.
        public Point[] GlobalPoints { get; private set; }

        // The object's points (and axis tips) in the current work plane, in a fixed order per type.
        internal virtual Point[] GetPoints()
        {
            return new Point[0];
        }
        internal virtual void SetPoints(Point[] points)
        {
        }

        private static TransformationPlane CurrentPlane(Model model)
        {
            return model.GetWorkPlaneHandler().GetCurrentTransformationPlane();
        }
        private void Store(Model model)
        {
            TransformationPlane plane = CurrentPlane(model);
            Point[] local = GetPoints();
            Point[] global = new Point[local.Length];
            for (int i = 0; i < local.Length; i++)
                global[i] = plane.ToGlobal(local[i]);
            GlobalPoints = global;
        }
        // The stored points seen from the current work plane, or the object's own points when it is not in the model.
        internal Point[] GetModelPoints()
        {
            if (GlobalPoints == null)
                return GetPoints();
            TransformationPlane plane = CurrentPlane(Model.Running);
            Point[] local = new Point[GlobalPoints.Length];
            for (int i = 0; i < local.Length; i++)
                local[i] = plane.ToLocal(GlobalPoints[i]);
            return local;
        }

        public virtual bool Insert()
        {
            Model model = Model.Running;
            if (Identifier == null)
                Identifier = new Identifier();
            if (model.Objects.Contains(this) || (Identifier.GUID != Guid.Empty && model.IndexOf(Identifier) >= 0))
                return false;
            if (Identifier.GUID == Guid.Empty)
                Identifier.GUID = Guid.NewGuid();
            Identifier.ID = model.NextId();
            StoredIdentifier = new Identifier { GUID = Identifier.GUID, ID = Identifier.ID };
            Store(model);
            model.Objects.Add(this);
            model.Inserted.Add(this);
            return true;
        }
        public virtual bool Modify()
        {
            Model model = Model.Running;
            int index = model.IndexOf(Identifier);
            if (index < 0)
                return false;
            ModelObject stored = model.Objects[index];
            if (stored != this)
            {
                TakeIdentifier(stored);
                foreach (KeyValuePair<string, object> pair in stored.mUserProperties)
                {
                    if (!mUserProperties.ContainsKey(pair.Key))
                        mUserProperties[pair.Key] = pair.Value;
                }
            }
            Store(model);
            model.Objects[index] = this;
            model.Modified.Add(this);
            return true;
        }
        public virtual bool Delete()
        {
            Model model = Model.Running;
            int index = model.IndexOf(Identifier);
            if (index < 0)
                return false;
            model.Objects[index].GlobalPoints = null;
            model.Objects[index].StoredIdentifier = null;
            model.Objects.RemoveAt(index);
            model.Deleted.Add(this);
            return true;
        }
        // Reads the stored object back, its points given in the current work plane.
        public virtual bool Select()
        {
            Model model = Model.Running;
            int index = model.IndexOf(Identifier);
            if (index < 0)
                return false;
            ModelObject stored = model.Objects[index];
            if (stored != this)
            {
                if (stored.GetType() != GetType())
                    return false;
                TakeIdentifier(stored);
                GlobalPoints = stored.GlobalPoints;
                mUserProperties = stored.mUserProperties;
            }
            SetPoints(GetModelPoints());
            return true;
        }

        // Reads an object of the model store again, as an enumeration hands it out.
        internal void Refresh()
        {
            if (StoredIdentifier == null)
                return;
            TakeIdentifier(this);
            SetPoints(GetModelPoints());
        }
        private void TakeIdentifier(ModelObject stored)
        {
            StoredIdentifier = stored.StoredIdentifier;
            Identifier = new Identifier { GUID = StoredIdentifier.GUID, ID = StoredIdentifier.ID };
        }

        public bool SetUserProperty(string name, string value)
        {
            return SetProperty(name, value);
        }
        public bool SetUserProperty(string name, double value)
        {
            return SetProperty(name, value);
        }
        public bool SetUserProperty(string name, int value)
        {
            return SetProperty(name, value);
        }
        // As in Tekla, a user property can only be set on an object that is in the model.
        private bool SetProperty(string name, object value)
        {
            if (string.IsNullOrEmpty(name) || value == null || StoredIdentifier == null)
                return false;
            mUserProperties[name] = value;
            return true;
        }
        public bool GetUserProperty(string name, ref string value)
        {
            return GetProperty(name, ref value);
        }
        public bool GetUserProperty(string name, ref double value)
        {
            return GetProperty(name, ref value);
        }
        public bool GetUserProperty(string name, ref int value)
        {
            return GetProperty(name, ref value);
        }
        private bool GetProperty<T>(string name, ref T value)
        {
            object stored;
            if (name == null || !mUserProperties.TryGetValue(name, out stored) || !(stored is T))
                return false;
            value = (T)stored;
            return true;
        }
        public bool SetPhase(Phase phase)
        {
            if (phase == null)
                return false;
            mPhase = phase;
            return true;
        }
        public bool GetPhase(out Phase phase)
        {
            phase = mPhase;
            return phase != null;
        }
        internal bool IsSameAs(ModelObject other)
        {
            return other != null && (other == this || (StoredIdentifier != null && StoredIdentifier.Matches(other.StoredIdentifier)));
        }
        // Report properties are read from the user properties, as text.
        public bool GetReportProperty(string name, ref string value)
        {
            // Tekla also answers computed report properties such as LENGTH or PROFILE, but here
            // only names stored as user properties are found, and any other name returns false.
            object stored;
            if (name == null || !mUserProperties.TryGetValue(name, out stored))
                return false;
            value = Convert.ToString(stored, CultureInfo.InvariantCulture);
            return true;
        }
    }

    public abstract class Part : ModelObject
    {
        public enum CastUnitTypeEnum
        {
            PRECAST,
            CAST_IN_PLACE
        }

        protected Point mStartPoint = new Point();
        protected Point mEndPoint = new Point();
        // Local Y axis of the part in the work plane it was built or read in.
        private Vector mAxisY = new Vector(0, 1, 0);

        public string Name { get; set; } = "";
        public Profile Profile { get; set; } = new Profile();
        public Material Material { get; set; } = new Material();
        public string Class { get; set; } = "";
        public CastUnitTypeEnum CastUnitType { get; set; }
        public Position Position { get; set; } = new Position();
        public DeformingData DeformingData { get; set; } = new DeformingData();

        internal override Point[] GetPoints()
        {
            return new Point[] { mStartPoint, mEndPoint, Point.Add(mStartPoint, mAxisY, 1) };
        }
        internal override void SetPoints(Point[] points)
        {
            mStartPoint = points[0];
            mEndPoint = points[1];
            mAxisY = Point.Subtract(points[2], points[0]);
        }

        // Cut planes and cutting parts in the model whose father is this part.
        public ModelObjectEnumerator GetBooleans()
        {
            List<ModelObject> found = new List<ModelObject>();
            foreach (ModelObject o in Model.Running.Objects)
            {
                CutPlane cut = o as CutPlane;
                BooleanPart bp = o as BooleanPart;
                if ((cut != null && IsSameAs(cut.Father)) || (bp != null && IsSameAs(bp.Father)))
                    found.Add(o);
            }
            return new ModelObjectEnumerator(found);
        }
        // Bolt groups in the model that bolt this part.
        public ModelObjectEnumerator GetBolts()
        {
            List<ModelObject> found = new List<ModelObject>();
            foreach (ModelObject o in Model.Running.Objects)
            {
                BoltGroup bg = o as BoltGroup;
                if (bg != null && bg.Bolts(this))
                    found.Add(o);
            }
            return new ModelObjectEnumerator(found);
        }

        // Origin at the start point, X along the part, Y the part's local Y made square to X; in the current work plane.
        public CoordinateSystem GetCoordinateSystem()
        {
            Point[] points = GetModelPoints();
            Vector x = Point.Subtract(points[1], points[0]);
            Vector y = Point.Subtract(points[2], points[0]);
            Vector unitX = x.GetNormal();
            if (unitX != null)
            {
                Vector square = Point.Subtract(Point.Add(y, unitX, -y.Dot(unitX)), new Point()).GetNormal();
                if (square == null)
                    square = unitX.Cross(new Vector(1, 0, 0)).GetNormal() ?? unitX.Cross(new Vector(0, 1, 0)).GetNormal();
                y = square;
            }
            return new CoordinateSystem(new Point(points[0].X, points[0].Y, points[0].Z), x, y);
        }
    }

    public class Beam : Part
    {
        public enum BeamTypeEnum
        {
            BEAM,
            PANEL,
            STRIP_FOOTING,
            PAD_FOOTING,
            COLUMN
        }

        public BeamTypeEnum Type { get; private set; }
        public Point StartPoint
        {
            get { return mStartPoint; }
            set { mStartPoint = value; }
        }
        public Point EndPoint
        {
            get { return mEndPoint; }
            set { mEndPoint = value; }
        }
        public Offset StartPointOffset { get; set; } = new Offset();
        public Offset EndPointOffset { get; set; } = new Offset();

        /// <summary>
        /// Tekla's Beam also has a parameterless constructor, but here the type must always be
        /// given.
        /// </summary>
        public Beam(BeamTypeEnum type)
        {
            Type = type;
        }
    }

    public class Brep : Part
    {
        public Point StartPoint
        {
            get { return mStartPoint; }
            set { mStartPoint = value; }
        }
        public Point EndPoint
        {
            get { return mEndPoint; }
            set { mEndPoint = value; }
        }
    }

    public class Offset
    {
        public double Dx { get; set; }
        public double Dy { get; set; }
        public double Dz { get; set; }
    }

    // Compared by value, so an unchanged position counts as equal.
    public class Position
    {
        public enum DepthEnum
        {
            MIDDLE,
            FRONT,
            BEHIND
        }
        public enum PlaneEnum
        {
            MIDDLE,
            LEFT,
            RIGHT
        }
        public enum RotationEnum
        {
            FRONT,
            TOP,
            BACK,
            BELOW
        }

        public DepthEnum Depth { get; set; }
        public PlaneEnum Plane { get; set; }
        public RotationEnum Rotation { get; set; }
        public double DepthOffset { get; set; }
        public double PlaneOffset { get; set; }

        public override bool Equals(object obj)
        {
            Position p = obj as Position;
            return p != null && p.Depth == Depth && p.Plane == Plane && p.Rotation == Rotation && p.DepthOffset == DepthOffset && p.PlaneOffset == PlaneOffset;
        }
        public override int GetHashCode()
        {
            return ((int)Depth * 3 + (int)Plane) * 4 + (int)Rotation;
        }
        public static bool operator ==(Position a, Position b)
        {
            return ReferenceEquals(a, b) || (!ReferenceEquals(a, null) && a.Equals(b));
        }
        public static bool operator !=(Position a, Position b)
        {
            return !(a == b);
        }
    }

    public class Profile
    {
        public string ProfileString { get; set; } = "";
    }

    public class Material
    {
        public string MaterialString { get; set; } = "";
    }

    /// <summary>
    /// This class is empty, whereas Tekla's DeformingData holds values such as Cambering and
    /// Shortening.
    /// </summary>
    public class DeformingData
    {
    }

    /// <summary>
    /// This class is empty, whereas Tekla's Assembly gives access to its parts through GetMainPart
    /// and GetSecondaries.
    /// </summary>
    public class Assembly : ModelObject
    {
    }

    /// <summary>
    /// This class is empty, whereas Tekla's NumberingSeries carries a Prefix and a StartNumber.
    /// </summary>
    public class NumberingSeries
    {
    }

    public class Grid : ModelObject
    {
        public int Color { get; set; }
        public string CoordinateX { get; set; } = "";
        public string CoordinateY { get; set; } = "";
        public string CoordinateZ { get; set; } = "";
        public double ExtensionLeftX { get; set; }
        public double ExtensionLeftY { get; set; }
        public double ExtensionLeftZ { get; set; }
        public double ExtensionRightX { get; set; }
        public double ExtensionRightY { get; set; }
        public double ExtensionRightZ { get; set; }
        public bool IsMagnetic { get; set; }
        public string LabelX { get; set; } = "";
        public string LabelY { get; set; } = "";
        public string LabelZ { get; set; } = "";
        public string Name { get; set; } = "";
    }

    // Each object is read again from the model, in the current work plane, as the enumeration reaches it.
    public class ModelObjectEnumerator : IEnumerator
    {
        private readonly List<ModelObject> mObjects;
        private int mIndex = -1;

        internal ModelObjectEnumerator(List<ModelObject> objects)
        {
            mObjects = objects;
        }

        public ModelObject Current
        {
            get { return mIndex >= 0 && mIndex < mObjects.Count ? mObjects[mIndex] : null; }
        }
        object IEnumerator.Current
        {
            get { return Current; }
        }
        public int GetSize()
        {
            return mObjects.Count;
        }
        public bool MoveNext()
        {
            if (mIndex < mObjects.Count)
                mIndex++;
            if (mIndex >= mObjects.Count)
                return false;
            // There is no SelectInstances switch here, so every object is always read again, as
            // Tekla does when SelectInstances is left true.
            mObjects[mIndex].Refresh();
            return true;
        }
        public void Reset()
        {
            mIndex = -1;
        }
    }

    public class ModelObjectSelector
    {
        private readonly Model mModel;

        internal ModelObjectSelector(Model model)
        {
            mModel = model;
        }

        public ModelObjectEnumerator GetAllObjectsWithType(ModelObject.ModelObjectEnum type)
        {
            List<ModelObject> found = new List<ModelObject>();
            foreach (ModelObject o in mModel.Objects)
            {
                if (OfType(o, type))
                    found.Add(o);
            }
            return new ModelObjectEnumerator(found);
        }
        private static bool OfType(ModelObject o, ModelObject.ModelObjectEnum type)
        {
            switch (type)
            {
                case ModelObject.ModelObjectEnum.BEAM:
                    return o is Beam;
                case ModelObject.ModelObjectEnum.CONTROL_POINT:
                    return o is ControlPoint;
                case ModelObject.ModelObjectEnum.CONTROL_LINE:
                    return o is ControlLine;
                case ModelObject.ModelObjectEnum.CONTROL_CIRCLE:
                    return o is ControlCircle;
                // Tekla's selector handles many more object types, but here any value other than
                // the four above matches control planes.
                default:
                    return o is ControlPlane;
            }
        }
    }

    /// <summary>
    /// Only the number is kept here, whereas Tekla's Phase also has PhaseName, PhaseComment and
    /// further constructors.
    /// </summary>
    public class Phase
    {
        public int PhaseNumber { get; private set; }

        public Phase(int phaseNumber)
        {
            PhaseNumber = phaseNumber;
        }
    }

    public class CutPlane : ModelObject
    {
        public ModelObject Father { get; set; }
        public Plane Plane { get; set; } = new Plane();

        internal override Point[] GetPoints()
        {
            return Plane.GetPoints();
        }
        internal override void SetPoints(Point[] points)
        {
            Plane = Plane.FromPoints(points);
        }
    }

    /// <summary>
    /// Tekla's BooleanPart also has a Type, for example BOOLEAN_CUT, but this stub has no such
    /// property.
    /// </summary>
    public class BooleanPart : ModelObject
    {
        public ModelObject Father { get; set; }
        public Part OperativePart { get; set; }
    }
}
