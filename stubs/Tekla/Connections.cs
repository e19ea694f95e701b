// Stand-in for Tekla Structures (Tekla.Structures.Model): welds, connections and bolt groups as plain data kept in the current Model, written for ZenviNia's calls.
using System.Collections;
using System.Collections.Generic;
using Tekla.Structures.Geometry3d;

namespace Tekla.Structures.Model
{
    // The enum values follow ZenviNia's own weld enums, which are cast to these by number.
    public abstract class BaseWeld : ModelObject
    {
        public enum WeldTypeEnum
        {
            NONE,
            EDGE_FLANGE,
            SQUARE_GROOVE_SQUARE_BUTT,
            BEVEL_GROOVE_SINGLE_V_BUTT,
            BEVEL_GROOVE_SINGLE_BEVEL_BUTT,
            SINGLE_V_BUTT_WITH_BROAD_ROOT_FACE,
            SINGLE_BEVEL_BUTT_WITH_BROAD_ROOT_FACE,
            U_GROOVE_SINGLE_U_BUTT,
            J_GROOVE_J_BUTT,
            BEVEL_BACKING,
            FILLET,
            PLUG,
            SPOT,
            SEAM,
            SLOT,
            FLARE_BEVEL_GROOVE,
            FLARE_V_GROOVE,
            CORNER_FLANGE,
            PARTIAL_PENETRATION_SINGLE_BEVEL_BUTT_PLUS_FILLET,
            PARTIAL_PENETRATION_SQUARE_GROOVE_PLUS_FILLET,
            MELT_THROUGH,
            STEEP_FLANKED_BEVEL_GROOVE_SINGLE_V_BUTT,
            STEEP_FLANKED_BEVEL_GROOVE_SINGLE_BEVEL_BUTT,
            EDGE,
            ISO_SURFACING,
            FOLD,
            INCLINED
        }
        public enum WeldContourEnum
        {
            NONE,
            FLUSH,
            CONVEX,
            CONCAVE
        }
        public enum WeldFinishEnum
        {
            NONE,
            GRIND,
            MACHINE,
            CHIP,
            FINISHED_WELD,
            SMOOTH_TRANSITION
        }
        public enum WeldNDTInspectionEnum
        {
            NONE,
            A,
            B,
            C,
            D,
            E
        }
        public enum WeldElectrodeClassificationEnum
        {
            NONE,
            ELECTRODE_35,
            ELECTRODE_42,
            ELECTRODE_50,
            ELECTRODE_E60XX,
            ELECTRODE_E70XX,
            ELECTRODE_E80XX,
            ELECTRODE_E90XX
        }
        public enum WeldProcessTypeEnum
        {
            NONE,
            SMAW,
            SAW,
            GMAW,
            FCAW,
            ESW,
            EGW
        }
    }

    public class Weld : BaseWeld
    {
        public enum WeldPositionEnum
        {
            PLUS_X = 1,
            MINUS_X = 2,
            PLUS_Y = 3,
            MINUS_Y = 4,
            PLUS_Z = 5,
            MINUS_Z = 6
        }

        public ModelObject MainObject { get; set; }
        public ModelObject SecondaryObject { get; set; }
        public WeldPositionEnum Position { get; set; } = WeldPositionEnum.PLUS_X;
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
        public Point FirstPosition { get; set; } = new Point();
        public Point SecondPosition { get; set; } = new Point();

        internal override Point[] GetPoints()
        {
            return new Point[] { FirstPosition, SecondPosition };
        }
        internal override void SetPoints(Point[] points)
        {
            FirstPosition = points[0];
            SecondPosition = points[1];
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
        // Each bolt needs one X and one Y distance.
        public override bool Insert()
        {
            return mDistX.Count > 0 && mDistX.Count == mDistY.Count && base.Insert();
        }
    }
}
