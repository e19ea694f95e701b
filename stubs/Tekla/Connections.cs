// Stand-in for Tekla Structures (Tekla.Structures.Model): welds, connections and bolt groups as plain data kept in the current Model, written for ZenviNia's calls.
using System.Collections;
using System.Collections.Generic;
using Tekla.Structures.Geometry3d;

namespace Tekla.Structures.Model
{
    // ZenviNia casts its own weld enums to these by number; no member is named.
    public abstract class BaseWeld : ModelObject
    {
        public enum WeldTypeEnum { }
        public enum WeldContourEnum { }
        public enum WeldFinishEnum { }
        public enum WeldNDTInspectionEnum { }
        public enum WeldElectrodeClassificationEnum { }
        public enum WeldProcessTypeEnum { }
    }

    public class Weld : BaseWeld
    {
        public enum WeldPositionEnum { }

        public ModelObject MainObject { get; set; }
        public ModelObject SecondaryObject { get; set; }
        public WeldPositionEnum Position { get; set; }
        public string PrefixAboveLine { get; set; } = "";
        public string PrefixBelowLine { get; set; } = "";
        public double SizeAbove { get; set; }
        public double SizeBelow { get; set; }
        public double AngleAbove { get; set; }
        public double AngleBelow { get; set; }
        public double LengthAbove { get; set; }
        public double LengthBelow { get; set; }
        public double PitchAbove { get; set; }
        public double PitchBelow { get; set; }
        public double RootFaceAbove { get; set; }
        public double RootFaceBelow { get; set; }
        public double EffectiveThroatAbove { get; set; }
        public double EffectiveThroatBelow { get; set; }
        public double RootOpeningAbove { get; set; }
        public double RootOpeningBelow { get; set; }
        public WeldTypeEnum TypeAbove { get; set; }
        public WeldTypeEnum TypeBelow { get; set; }
        public WeldContourEnum ContourAbove { get; set; }
        public WeldContourEnum ContourBelow { get; set; }
        public WeldFinishEnum FinishAbove { get; set; }
        public WeldFinishEnum FinishBelow { get; set; }
        public string Standard { get; set; } = "";
        public string ReferenceText { get; set; } = "";
        public bool AroundWeld { get; set; }
        public bool ShopWeld { get; set; }
        public bool ConnectAssemblies { get; set; }
        public double ElectrodeStrength { get; set; }
        public double ElectrodeCoefficient { get; set; }
        public WeldNDTInspectionEnum NDTInspection { get; set; }
        public WeldElectrodeClassificationEnum ElectrodeClassification { get; set; }
        public WeldProcessTypeEnum ProcessType { get; set; }

        // A weld joins two parts, so both must be given.
        public override bool Insert()
        {
            return MainObject != null && SecondaryObject != null && base.Insert();
        }
    }

    public class Connection : ModelObject
    {
        private string mAttributesFile = "";
        private ModelObject mPrimaryObject;
        private readonly List<ModelObject> mSecondaryObjects = new List<ModelObject>();

        public string Name { get; set; } = "";
        public int Number { get; set; }

        /// <summary>
        /// Only keeps the name: no attribute file is read and any non-empty name succeeds, unlike
        /// Tekla, which loads the named attribute file.
        /// </summary>
        public bool LoadAttributesFromFile(string filename)
        {
            if (string.IsNullOrEmpty(filename))
                return false;
            mAttributesFile = filename;
            return true;
        }
        public bool SetPrimaryObject(ModelObject obj)
        {
            mPrimaryObject = obj;
            return obj != null;
        }
        public bool SetSecondaryObject(ModelObject obj)
        {
            mSecondaryObjects.Clear();
            if (obj == null)
                return false;
            mSecondaryObjects.Add(obj);
            return true;
        }
        public bool SetSecondaryObjects(ArrayList objects)
        {
            mSecondaryObjects.Clear();
            foreach (object o in objects)
            {
                ModelObject mo = o as ModelObject;
                if (mo == null)
                    return false;
                mSecondaryObjects.Add(mo);
            }
            return true;
        }
        // A connection needs its primary part.
        public override bool Insert()
        {
            return mPrimaryObject != null && base.Insert();
        }
    }

    public abstract class BoltGroup : ModelObject
    {
        // The group's Y axis in the work plane it was read in; until then the work plane's Z turned onto the group's X.
        private Vector mAxisY;
        private readonly List<Part> mOtherPartsToBolt = new List<Part>();

        public Point FirstPosition { get; set; } = new Point();
        public Point SecondPosition { get; set; } = new Point();
        public Part PartToBoltTo { get; set; }
        public Part PartToBeBolted { get; set; }
        public string BoltStandard { get; set; } = "";
        public double BoltSize { get; set; }
        public double Tolerance { get; set; }
        public bool Bolt { get; set; } = true;
        public bool Washer1 { get; set; }
        public bool Washer2 { get; set; }
        public bool Washer3 { get; set; }
        public bool Nut1 { get; set; }
        public bool Nut2 { get; set; }

        // Bolt positions in the work plane of the group's points: each offset pair is taken along the group's X (first to second position) and Y.
        public ArrayList BoltPositions
        {
            // Worked out on every read from the group's points and offsets, unlike Tekla, which
            // fills this list when the group is selected from the model.
            get
            {
                ArrayList positions = new ArrayList();
                Vector x = Point.Subtract(SecondPosition, FirstPosition).GetNormal() ?? new Vector(1, 0, 0);
                Vector y = AxisY(x);
                foreach (double[] offset in GetOffsets())
                    positions.Add(Point.Add(Point.Add(FirstPosition, x, offset[0]), y, offset[1]));
                return positions;
            }
        }

        public bool AddOtherPartToBolt(Part part)
        {
            if (part == null)
                return false;
            mOtherPartsToBolt.Add(part);
            return true;
        }

        internal abstract List<double[]> GetOffsets();
        internal bool Bolts(Part part)
        {
            if (part.IsSameAs(PartToBoltTo) || part.IsSameAs(PartToBeBolted))
                return true;
            foreach (Part other in mOtherPartsToBolt)
            {
                if (part.IsSameAs(other))
                    return true;
            }
            return false;
        }
        private Vector AxisY(Vector x)
        {
            Vector y = mAxisY ?? new Vector(0, 0, 1).Cross(x);
            Vector square = Point.Subtract(Point.Add(y, x, -y.Dot(x)), new Point()).GetNormal();
            return square ?? new Vector(0, 1, 0);
        }
        internal override Point[] GetPoints()
        {
            Vector x = Point.Subtract(SecondPosition, FirstPosition).GetNormal() ?? new Vector(1, 0, 0);
            return new Point[] { FirstPosition, SecondPosition, Point.Add(FirstPosition, AxisY(x), 1) };
        }
        internal override void SetPoints(Point[] points)
        {
            FirstPosition = points[0];
            SecondPosition = points[1];
            mAxisY = Point.Subtract(points[2], points[0]);
        }
        // A bolt group belongs to the part it bolts to.
        public override bool Insert()
        {
            return PartToBoltTo != null && base.Insert();
        }
    }

    public class BoltXYList : BoltGroup
    {
        private readonly List<double> mDistX = new List<double>();
        private readonly List<double> mDistY = new List<double>();

        public bool AddBoltDistX(double x)
        {
            mDistX.Add(x);
            return true;
        }
        public bool AddBoltDistY(double y)
        {
            mDistY.Add(y);
            return true;
        }
        internal override List<double[]> GetOffsets()
        {
            List<double[]> offsets = new List<double[]>();
            for (int i = 0; i < mDistX.Count && i < mDistY.Count; i++)
                offsets.Add(new double[] { mDistX[i], mDistY[i] });
            return offsets;
        }
        // Each bolt needs one X and one Y distance.
        public override bool Insert()
        {
            return mDistX.Count > 0 && mDistX.Count == mDistY.Count && base.Insert();
        }
    }
}
