/*
 * Structural load groups, load cases, loads and the actions that apply them are read from and
 * written to STEP text. Each class writes its own attributes after the text its base class builds,
 * and ReadStepAttributes reads them back in the same order, so the writer and the reader of a
 * class must always change together. The entity name and some fields depend on the release: before
 * IFC4, load cases and curve actions use older entity names, and fields are added or left out. The
 * constructors also link the objects into the model. A load group registers itself in the analysis
 * model's mLoadedBy. An activity joins its load group and gets a connecting relationship to the
 * structural item it acts on.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Rhino.Geometry;
using ZenviNia.STEP;

namespace ZenviNia.Ifc
{
    /// <summary>
    /// Carries the group attributes written after the inherited group fields: predefined type,
    /// action type, action source, coefficient and purpose.
    /// </summary>
    [Serializable]
    public class IfcStructuralLoadGroup : IfcGroup
    {
        /// <summary>
        /// Every enum starts at NOTDEFINED, so a group built without setting them still writes a
        /// valid enumeration value for each field.
        /// </summary>
        internal IfcLoadGroupTypeEnum mPredefinedType = IfcLoadGroupTypeEnum.NOTDEFINED;
        internal IfcActionTypeEnum mActionType = IfcActionTypeEnum.NOTDEFINED;
        internal IfcActionSourceTypeEnum mActionSource = IfcActionSourceTypeEnum.NOTDEFINED;
        /// <summary>
        /// NaN marks a coefficient that was never set; the writer passes it to the optional-double
        /// formatter and does not write it as a number.
        /// </summary>
        internal double mCoefficient = double.NaN;
        internal string mPurpose;
        internal IfcStructuralLoadGroup() : base() { }
        /// <summary>
        /// The model supplies both the database and the collection the group joins, so a new group
        /// is always registered in model.mLoadedBy.
        /// </summary>
        protected IfcStructuralLoadGroup(IfcStructuralAnalysisModel model, string name, IfcLoadGroupTypeEnum type) : base(model.Database)
        {
            Name = name;
            mPredefinedType = type;
            model.mLoadedBy.Add(this);
        }
        protected override string BuildStringSTEP(ReleaseVersion release)
        {
            // Enumerations are wrapped in dots as STEP requires, so a load case writes
            // ".LOAD_CASE." followed by the action type, action source, coefficient and purpose.
            return base.BuildStringSTEP(release) + ",." + mPredefinedType.ToString() + ".,." + mActionType.ToString() + ".,." + mActionSource.ToString() + ".," + ParserSTEP.DoubleOptionalToString(mCoefficient) + "," + ParserSTEP.StringToString(mPurpose);
        }
        internal override void ReadStepAttributes(string str, ref int pos, ReleaseVersion release, int len, ConcurrentDictionary<int, BaseClassIfc> dictionary)
        {
            // The fields are read in the same order the writer puts them out, starting where the
            // base group's fields end.
            base.ReadStepAttributes(str, ref pos, release, len, dictionary);
            mPredefinedType = StepFields.StripEnum(str, ref pos, len, IfcLoadGroupTypeEnum.NOTDEFINED);
            mActionType = StepFields.StripEnum(str, ref pos, len, IfcActionTypeEnum.NOTDEFINED);
            mActionSource = StepFields.StripEnum(str, ref pos, len, IfcActionSourceTypeEnum.NOTDEFINED);
            mCoefficient = ParserSTEP.StripDouble(str, ref pos, len);
            mPurpose = ParserSTEP.StripString(str, ref pos, len);
        }
    }

    // IFC4 entity; IFC2x3 writes it as a load group of type LOAD_CASE without self weight.
    [Serializable]
    public class IfcStructuralLoadCase : IfcStructuralLoadGroup
    {
        /// <summary>
        /// Vector3d.Unset means no self-weight coefficients. The writer checks IsValid and writes
        /// "$" for them.
        /// </summary>
        internal Vector3d mSelfWeightCoefficients = Vector3d.Unset;
        public Vector3d SelfWeightVector { get { return mSelfWeightCoefficients; } set { mSelfWeightCoefficients = value; } }
        internal IfcStructuralLoadCase() : base() { }
        public IfcStructuralLoadCase(IfcStructuralAnalysisModel model, string name) : base(model, name, IfcLoadGroupTypeEnum.LOAD_CASE) { }
        protected override string StepClassName(ReleaseVersion release)
        {
            // Before IFC4 no load-case entity exists, so the object is written under the
            // load-group name. Its predefined type LOAD_CASE still sets it apart from other
            // groups.
            return release < ReleaseVersion.IFC4 ? "IFCSTRUCTURALLOADGROUP" : base.StepClassName(release);
        }
        protected override string BuildStringSTEP(ReleaseVersion release)
        {
            // The group fields always come first. Before IFC4 nothing follows them, because the
            // older entity has no self-weight attribute.
            string str = base.BuildStringSTEP(release);
            if (release < ReleaseVersion.IFC4)
                return str;
            Vector3d v = mSelfWeightCoefficients;
            // A valid vector is written as a three-value list, for example (0.,0.,-1.). An unset
            // vector becomes "$".
            return str + "," + (v.IsValid ? "(" + ParserSTEP.DoubleToString(v.X) + "," + ParserSTEP.DoubleToString(v.Y) + "," + ParserSTEP.DoubleToString(v.Z) + ")" : "$");
        }
        internal override void ReadStepAttributes(string str, ref int pos, ReleaseVersion release, int len, ConcurrentDictionary<int, BaseClassIfc> dictionary)
        {
            base.ReadStepAttributes(str, ref pos, release, len, dictionary);
            // The field is read as raw text, its parentheses are trimmed and it is split on
            // commas. "$" therefore gives a single value.
            string[] values = ParserSTEP.StripField(str, ref pos, len).Trim('(', ')').Split(',');
            // Only a list of exactly three values is parsed. Any other count leaves the
            // coefficients Unset.
            if (values.Length == 3)
                mSelfWeightCoefficients = new Vector3d(ParserSTEP.ParseDouble(values[0]), ParserSTEP.ParseDouble(values[1]), ParserSTEP.ParseDouble(values[2]));
        }
    }

    /// <summary>
    /// Base of all load definitions. Its only own STEP field is the optional name, which subclasses
    /// write first and then follow with their own values.
    /// </summary>
    [Serializable]
    public abstract class IfcStructuralLoad : BaseClassIfc
    {
        internal string mName;
        protected IfcStructuralLoad() : base() { }
        protected IfcStructuralLoad(DatabaseIfc db) : base(db) { }
        protected override string BuildStringSTEP(ReleaseVersion release)
        {
            return ParserSTEP.StringToString(mName);
        }
        internal override void ReadStepAttributes(string str, ref int pos, ReleaseVersion release, int len, ConcurrentDictionary<int, BaseClassIfc> dictionary)
        {
            base.ReadStepAttributes(str, ref pos, release, len, dictionary);
            mName = ParserSTEP.StripString(str, ref pos, len);
        }
        /// <summary>
        /// Writes a vector as three separate STEP fields, not as a list. An unset vector gives
        /// "$,$,$", so the number of fields stays the same either way.
        /// </summary>
        internal static string Components(Vector3d v)
        {
            return v.IsValid ? ParserSTEP.DoubleToString(v.X) + "," + ParserSTEP.DoubleToString(v.Y) + "," + ParserSTEP.DoubleToString(v.Z) : "$,$,$";
        }
        /// <summary>
        /// Reads the three fields that Components wrote. A missing value arrives here as NaN.
        /// </summary>
        internal static Vector3d StripComponents(string str, ref int pos, int len)
        {
            double x = ParserSTEP.StripDouble(str, ref pos, len), y = ParserSTEP.StripDouble(str, ref pos, len), z = ParserSTEP.StripDouble(str, ref pos, len);
            // Only when all three are missing is the vector Unset. A partly missing vector has its
            // gaps filled with zero, so "$,5.,$" reads back as (0,5,0).
            return double.IsNaN(x) && double.IsNaN(y) && double.IsNaN(z) ? Vector3d.Unset : new Vector3d(double.IsNaN(x) ? 0 : x, double.IsNaN(y) ? 0 : y, double.IsNaN(z) ? 0 : z);
        }
    }

    [Serializable]
    public abstract class IfcStructuralLoadStatic : IfcStructuralLoad
    {
        protected IfcStructuralLoadStatic() : base() { }
        protected IfcStructuralLoadStatic(DatabaseIfc db) : base(db) { }
    }

    [Serializable]
    public class IfcStructuralLoadSingleForce : IfcStructuralLoadStatic
    {
        /// <summary>
        /// Both vectors start Unset, so a new load writes six "$" fields until a force is assigned.
        /// </summary>
        internal Vector3d mForce = Vector3d.Unset, mMoment = Vector3d.Unset;
        public Vector3d Force { get { return mForce; } set { mForce = value; } }
        internal IfcStructuralLoadSingleForce() : base() { }
        public IfcStructuralLoadSingleForce(DatabaseIfc db) : base(db) { }
        protected override string BuildStringSTEP(ReleaseVersion release)
        {
            // After the name come six fields, force X, Y, Z and then moment X, Y, Z, in the order
            // StripComponents reads them back.
            return base.BuildStringSTEP(release) + "," + Components(mForce) + "," + Components(mMoment);
        }
        internal override void ReadStepAttributes(string str, ref int pos, ReleaseVersion release, int len, ConcurrentDictionary<int, BaseClassIfc> dictionary)
        {
            base.ReadStepAttributes(str, ref pos, release, len, dictionary);
            // The force must be read before the moment, because both read from the same advancing
            // position.
            mForce = StripComponents(str, ref pos, len);
            mMoment = StripComponents(str, ref pos, len);
        }
    }

    [Serializable]
    public class IfcStructuralLoadLinearForce : IfcStructuralLoadStatic
    {
        /// <summary>
        /// These are the values per unit length, laid out the same way as the single force's force
        /// and moment.
        /// </summary>
        internal Vector3d mLinearForce = Vector3d.Unset, mLinearMoment = Vector3d.Unset;
        public Vector3d LinearForce { get { return mLinearForce; } set { mLinearForce = value; } }
        internal IfcStructuralLoadLinearForce() : base() { }
        public IfcStructuralLoadLinearForce(DatabaseIfc db) : base(db) { }
        protected override string BuildStringSTEP(ReleaseVersion release)
        {
            // Uses the same six-field layout as the single force: linear force X, Y, Z, then
            // linear moment X, Y, Z.
            return base.BuildStringSTEP(release) + "," + Components(mLinearForce) + "," + Components(mLinearMoment);
        }
        internal override void ReadStepAttributes(string str, ref int pos, ReleaseVersion release, int len, ConcurrentDictionary<int, BaseClassIfc> dictionary)
        {
            base.ReadStepAttributes(str, ref pos, release, len, dictionary);
            mLinearForce = StripComponents(str, ref pos, len);
            mLinearMoment = StripComponents(str, ref pos, len);
        }
    }

    [Serializable]
    public abstract class IfcStructuralActivity : IfcProduct
    {
        /// <summary>
        /// This is the load the activity applies. It is written as a link, so the load must also be
        /// in the database when the activity is written.
        /// </summary>
        internal IfcStructuralLoad mAppliedLoad;
        internal IfcGlobalOrLocalEnum mGlobalOrLocal = IfcGlobalOrLocalEnum.GLOBAL_COORDS;
        protected IfcStructuralActivity() : base() { }
        // The activity joins its load group and is connected to the item it acts on.
        protected IfcStructuralActivity(IfcStructuralLoadGroup loadGroup, IfcStructuralItem item, IfcStructuralLoad load, bool global) : base(loadGroup.Database)
        {
            mAppliedLoad = load;
            mGlobalOrLocal = global ? IfcGlobalOrLocalEnum.GLOBAL_COORDS : IfcGlobalOrLocalEnum.LOCAL_COORDS;
            // The activity takes the same placement object as the item it acts on, instead of
            // building its own.
            ObjectPlacement = item.ObjectPlacement;
            // The activity joins the group as a member, and a new relationship links it to the
            // item. It is fully connected as soon as it is built.
            loadGroup.AddToGroup(this);
            new IfcRelConnectsStructuralActivity(item, this);
        }
        protected override string BuildStringSTEP(ReleaseVersion release)
        {
            // After the product fields come the applied load as a reference and the coordinate
            // choice as an enumeration, for example ".GLOBAL_COORDS.".
            return base.BuildStringSTEP(release) + "," + ParserSTEP.LinkToString(mAppliedLoad) + ",." + mGlobalOrLocal.ToString() + ".";
        }
        internal override void ReadStepAttributes(string str, ref int pos, ReleaseVersion release, int len, ConcurrentDictionary<int, BaseClassIfc> dictionary)
        {
            base.ReadStepAttributes(str, ref pos, release, len, dictionary);
            // The applied load is looked up among the entities already read, by its id.
            mAppliedLoad = StepFields.StripLink<IfcStructuralLoad>(str, ref pos, len, dictionary);
            mGlobalOrLocal = StepFields.StripEnum(str, ref pos, len, IfcGlobalOrLocalEnum.GLOBAL_COORDS);
        }
    }

    [Serializable]
    public abstract class IfcStructuralAction : IfcStructuralActivity
    {
        /// <summary>
        /// The flag starts false, so actions are written as not destabilizing unless it is set.
        /// </summary>
        internal bool mDestabilizingLoad = false;
        protected IfcStructuralAction() : base() { }
        protected IfcStructuralAction(IfcStructuralLoadGroup loadGroup, IfcStructuralItem item, IfcStructuralLoad load, bool global) : base(loadGroup, item, load, global) { }
        // IFC2x3 also has the optional CausedBy reaction.
        protected override string BuildStringSTEP(ReleaseVersion release)
        {
            // Before IFC4 a "$" is added for the CausedBy field, so the attribute count matches
            // the older entity.
            return base.BuildStringSTEP(release) + "," + ParserSTEP.BoolToString(mDestabilizingLoad) + (release < ReleaseVersion.IFC4 ? ",$" : "");
        }
        internal override void ReadStepAttributes(string str, ref int pos, ReleaseVersion release, int len, ConcurrentDictionary<int, BaseClassIfc> dictionary)
        {
            base.ReadStepAttributes(str, ref pos, release, len, dictionary);
            // The field is compared in upper case to ".T.". Any other text, including "$", reads
            // as false.
            mDestabilizingLoad = ParserSTEP.StripField(str, ref pos, len).ToUpper() == ".T.";
            // Before IFC4 the CausedBy field is read and thrown away, so the following subclass
            // fields start at the right place.
            if (release < ReleaseVersion.IFC4)
                ParserSTEP.StripField(str, ref pos, len);
        }
    }

    /// <summary>
    /// Applies a single force and moment to a point connection. It adds no fields of its own.
    /// </summary>
    [Serializable]
    public class IfcStructuralPointAction : IfcStructuralAction
    {
        internal IfcStructuralPointAction() : base() { }
        /// <summary>
        /// The types of this constructor tie a point action to a load case, a point connection and
        /// a single-force load.
        /// </summary>
        public IfcStructuralPointAction(IfcStructuralLoadCase loadCase, IfcStructuralPointConnection point, IfcStructuralLoadSingleForce load, bool globalCS) : base(loadCase, point, load, globalCS) { }
    }

    // IFC4 entity; IFC2x3 writes it as IfcStructuralLinearAction, which has no activity type.
    [Serializable]
    public class IfcStructuralCurveAction : IfcStructuralAction
    {
        /// <summary>
        /// The default TRUE_LENGTH means the load is measured along the member's own length.
        /// </summary>
        internal IfcProjectedOrTrueLengthEnum mProjectedOrTrue = IfcProjectedOrTrueLengthEnum.TRUE_LENGTH;
        internal IfcStructuralCurveActivityTypeEnum mPredefinedType = IfcStructuralCurveActivityTypeEnum.NOTDEFINED;
        internal IfcStructuralCurveAction() : base() { }
        /// <summary>
        /// Binds a linear load to a curve member within a load case. The projected flag picks
        /// PROJECTED_LENGTH over TRUE_LENGTH.
        /// </summary>
        public IfcStructuralCurveAction(IfcStructuralLoadCase loadCase, IfcStructuralCurveMember member, IfcStructuralLoadLinearForce load, bool globalCS, bool projected, IfcStructuralCurveActivityTypeEnum type) : base(loadCase, member, load, globalCS)
        {
            mProjectedOrTrue = projected ? IfcProjectedOrTrueLengthEnum.PROJECTED_LENGTH : IfcProjectedOrTrueLengthEnum.TRUE_LENGTH;
            mPredefinedType = type;
        }
        protected override string StepClassName(ReleaseVersion release)
        {
            // Before IFC4 the entity is written under its older name, IFCSTRUCTURALLINEARACTION.
            return release < ReleaseVersion.IFC4 ? "IFCSTRUCTURALLINEARACTION" : base.StepClassName(release);
        }
        protected override string BuildStringSTEP(ReleaseVersion release)
        {
            // The length choice is always written. The activity type follows only from IFC4 on.
            return base.BuildStringSTEP(release) + ",." + mProjectedOrTrue.ToString() + "." + (release < ReleaseVersion.IFC4 ? "" : ",." + mPredefinedType.ToString() + ".");
        }
        internal override void ReadStepAttributes(string str, ref int pos, ReleaseVersion release, int len, ConcurrentDictionary<int, BaseClassIfc> dictionary)
        {
            base.ReadStepAttributes(str, ref pos, release, len, dictionary);
            mProjectedOrTrue = StepFields.StripEnum(str, ref pos, len, IfcProjectedOrTrueLengthEnum.TRUE_LENGTH);
            // Older files have no activity type field, so in them mPredefinedType stays
            // NOTDEFINED.
            if (release >= ReleaseVersion.IFC4)
                mPredefinedType = StepFields.StripEnum(str, ref pos, len, IfcStructuralCurveActivityTypeEnum.NOTDEFINED);
        }
    }
}
