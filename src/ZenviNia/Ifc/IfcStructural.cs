/*
 * Models a structural analysis model as IFC entities and writes and reads it as STEP attribute
 * text. A model is built against a building it services and creates one shared placement. Every
 * structural item built against the model takes that placement, joins the model's group through
 * AddToGroup and gets a topology representation. Point connections are reused by distance through
 * FindOrCreatePoint, and curve members tie two connections together through connection
 * relationships, with optional eccentricity, and attach material in a way that depends on the
 * release. Boundary node conditions hold six stiffness selects and are shared per database, keyed
 * by their stiffness values. Each BuildStringSTEP appends its attributes after the base class's,
 * and ReadStepAttributes consumes them in the same order, with release checks deciding which
 * fields exist.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Rhino.Geometry;
using ZenviNia.STEP;

namespace ZenviNia.Ifc
{
    [Serializable]
    public class IfcGroup : IfcObject
    {
        internal IfcRelAssignsToGroup mIsGroupedBy;
        internal IfcGroup() : base() { }
        protected IfcGroup(DatabaseIfc db) : base(db) { }
        // One relationship per group collects every assigned object.
        internal void AddToGroup(IfcObjectDefinition obj)
        {
            // The relationship is created on the first call and then reused, so a group that never
            // receives an object has no relationship at all.
            if (mIsGroupedBy == null)
                mIsGroupedBy = new IfcRelAssignsToGroup(this);
            mIsGroupedBy.mRelatedObjects.Add(obj);
        }
    }

    [Serializable]
    public class IfcSystem : IfcGroup
    {
        internal IfcSystem() : base() { }
        protected IfcSystem(DatabaseIfc db) : base(db) { }
    }

    [Serializable]
    public class IfcStructuralAnalysisModel : IfcSystem
    {
        /// <summary>
        /// A model built in code starts as LOADING_3D, while reading passes NOTDEFINED to StripEnum
        /// as the fallback.
        /// </summary>
        internal IfcAnalysisModelTypeEnum mPredefinedType = IfcAnalysisModelTypeEnum.LOADING_3D;
        internal IfcAxis2Placement3D mOrientationOf2DPlane;
        internal List<IfcStructuralLoadGroup> mLoadedBy = new List<IfcStructuralLoadGroup>();
        internal List<BaseClassIfc> mHasResults = new List<BaseClassIfc>();
        internal IfcObjectPlacement mSharedPlacement;
        /// <summary>
        /// Not serialized, so after deserialization this list is null and forgets every earlier
        /// point; FindOrCreatePoint recreates it empty. It only ever holds points made through
        /// FindOrCreatePoint, so connections built directly or read from STEP are never found by
        /// it.
        /// </summary>
        [NonSerialized]
        private List<IfcStructuralPointConnection> mPoints = new List<IfcStructuralPointConnection>();
        // All items of the model are placed by this one placement (written as an attribute from IFC4).
        public IfcObjectPlacement SharedPlacement { get { return mSharedPlacement; } }
        internal IfcStructuralAnalysisModel() : base() { }
        /// <summary>
        /// servicedBuilding must not be null, because its Database is read before the body runs.
        /// The services relationship is created only for its construction; the model keeps no
        /// reference to it.
        /// </summary>
        public IfcStructuralAnalysisModel(IfcProduct servicedBuilding, string name) : base(servicedBuilding.Database)
        {
            Name = name;
            new IfcRelServicesBuildings(this, servicedBuilding);
            // Must be set here, before any item is built, because every IfcStructuralItem copies
            // SharedPlacement in its constructor.
            mSharedPlacement = new IfcLocalPlacement(Database.Factory.XYPlanePlacement);
        }
        // Returns the connection of the model within tol of location, or a new one named by id.
        public IfcStructuralPointConnection FindOrCreatePoint(Point3d location, IfcBoundaryNodeCondition condition, double tol, int id)
        {
            if (mPoints == null)
                mPoints = new List<IfcStructuralPointConnection>();
            // Returns the first match in insertion order, not the nearest point, and the test is
            // strict, so a tol of 0 never matches. Example: with points at (0,0,0) and (0.004,0,0)
            // and tol 0.01, a location of (0.005,0,0) returns the first point even though the
            // second is closer.
            IfcStructuralPointConnection result = mPoints.FirstOrDefault(x => x.Coordinates.DistanceTo(location) < tol);
            if (result == null)
            {
                // id is used only when a point is created; a reused point keeps the name from its
                // original id.
                result = new IfcStructuralPointConnection(this, location, id);
                mPoints.Add(result);
            }
            // A non-null condition replaces whatever the found point already had; null leaves the
            // existing condition unchanged.
            if (condition != null)
                result.AppliedCondition = condition;
            return result;
        }
        protected override string BuildStringSTEP(ReleaseVersion release)
        {
            // Order: base attributes, the enum in dots, the orientation link, the load groups, the
            // results, and from IFC4 the shared placement. Empty lists are written as $, so a
            // release before IFC4 ends at the results field.
            return base.BuildStringSTEP(release) + ",." + mPredefinedType.ToString() + ".," + ParserSTEP.LinkToString(mOrientationOf2DPlane) + "," +
                (mLoadedBy.Count == 0 ? "$" : ParserSTEP.ListLinksToString(mLoadedBy)) + "," + (mHasResults.Count == 0 ? "$" : ParserSTEP.ListLinksToString(mHasResults)) +
                (release < ReleaseVersion.IFC4 ? "" : "," + ParserSTEP.LinkToString(mSharedPlacement));
        }
        internal override void ReadStepAttributes(string str, ref int pos, ReleaseVersion release, int len, ConcurrentDictionary<int, BaseClassIfc> dictionary)
        {
            base.ReadStepAttributes(str, ref pos, release, len, dictionary);
            mPredefinedType = StepFields.StripEnum(str, ref pos, len, IfcAnalysisModelTypeEnum.NOTDEFINED);
            mOrientationOf2DPlane = StepFields.StripLink<IfcAxis2Placement3D>(str, ref pos, len, dictionary);
            mLoadedBy = StepFields.StripLinks<IfcStructuralLoadGroup>(str, ref pos, len, dictionary);
            mHasResults = StepFields.StripLinks<BaseClassIfc>(str, ref pos, len, dictionary);
            // Reading consumes fields in the same order as writing. Before IFC4 the field is
            // absent, so a model read from such a file has a null SharedPlacement.
            if (release >= ReleaseVersion.IFC4)
                mSharedPlacement = StepFields.StripLink<IfcObjectPlacement>(str, ref pos, len, dictionary);
        }
    }

    [Serializable]
    public abstract class IfcStructuralItem : IfcProduct
    {
        protected IfcStructuralItem() : base() { }
        protected IfcStructuralItem(IfcStructuralAnalysisModel model, int id) : base(model.Database)
        {
            // The name is the id in decimal; for example, id 12 gives "12".
            Name = id.ToString();
            ObjectPlacement = model.SharedPlacement;
            // Joins the model's group, so every item ends up in the model's single group
            // relationship.
            model.AddToGroup(this);
        }
        protected void setTopology(IfcTopologicalRepresentationItem item)
        {
            // Replaces any earlier representation with one topology representation that holds just
            // this item.
            Representation = new IfcProductDefinitionShape(new IfcTopologyRepresentation(item));
        }
    }

    [Serializable]
    public abstract class IfcStructuralConnection : IfcStructuralItem
    {
        internal IfcBoundaryCondition mAppliedCondition;
        public IfcBoundaryCondition AppliedCondition { get { return mAppliedCondition; } set { mAppliedCondition = value; } }
        protected IfcStructuralConnection() : base() { }
        protected IfcStructuralConnection(IfcStructuralAnalysisModel model, int id) : base(model, id) { }
        protected override string BuildStringSTEP(ReleaseVersion release)
        {
            // The applied condition is written as a link after the inherited attributes;
            // ReadStepAttributes reads it back from the same position.
            return base.BuildStringSTEP(release) + "," + ParserSTEP.LinkToString(mAppliedCondition);
        }
        internal override void ReadStepAttributes(string str, ref int pos, ReleaseVersion release, int len, ConcurrentDictionary<int, BaseClassIfc> dictionary)
        {
            base.ReadStepAttributes(str, ref pos, release, len, dictionary);
            mAppliedCondition = StepFields.StripLink<IfcBoundaryCondition>(str, ref pos, len, dictionary);
        }
    }

    [Serializable]
    public class IfcStructuralPointConnection : IfcStructuralConnection
    {
        internal IfcVertexPoint mVertex;
        internal IfcAxis2Placement3D mConditionCoordinateSystem;
        // The vertex of the topology representation.
        public IfcVertexPoint Vertex
        {
            get
            {
                // Connections read from STEP have no cached vertex, so the first IfcVertexPoint
                // across all representation items is found and cached. If none is found, the field
                // stays null and the search runs again on the next call.
                if (mVertex == null && Representation != null)
                    mVertex = Representation.Representations.SelectMany(x => x.Items).OfType<IfcVertexPoint>().FirstOrDefault();
                return mVertex;
            }
        }
        public Point3d Coordinates
        {
            get
            {
                // Gives Point3d.Unset when there is no vertex or when its geometry is not an
                // IfcCartesianPoint.
                IfcCartesianPoint point = Vertex == null ? null : Vertex.VertexGeometry as IfcCartesianPoint;
                return point == null ? Point3d.Unset : point.Location;
            }
        }
        public IfcAxis2Placement3D ConditionCoordinateSystem { get { return mConditionCoordinateSystem; } set { mConditionCoordinateSystem = value; } }
        internal IfcStructuralPointConnection() : base() { }
        public IfcStructuralPointConnection(IfcStructuralAnalysisModel model, Point3d location, int id) : base(model, id)
        {
            // Creates the vertex at location and caches it, so Vertex never needs to search the
            // representation for points built this way.
            mVertex = new IfcVertexPoint(Database, location, new List<int>());
            setTopology(mVertex);
        }
        protected override string BuildStringSTEP(ReleaseVersion release)
        {
            // The condition coordinate system exists only from IFC4; earlier releases write
            // nothing after the applied condition.
            return base.BuildStringSTEP(release) + (release < ReleaseVersion.IFC4 ? "" : "," + ParserSTEP.LinkToString(mConditionCoordinateSystem));
        }
        internal override void ReadStepAttributes(string str, ref int pos, ReleaseVersion release, int len, ConcurrentDictionary<int, BaseClassIfc> dictionary)
        {
            base.ReadStepAttributes(str, ref pos, release, len, dictionary);
            if (release >= ReleaseVersion.IFC4)
                mConditionCoordinateSystem = StepFields.StripLink<IfcAxis2Placement3D>(str, ref pos, len, dictionary);
        }
    }

    [Serializable]
    public abstract class IfcStructuralMember : IfcStructuralItem
    {
        protected IfcStructuralMember() : base() { }
        protected IfcStructuralMember(IfcStructuralAnalysisModel model, int id) : base(model, id) { }

        // The analysis line of a physical element; Line stays unset when none is found.
        public class AnalysisLineResult
        {
            internal IfcElement mElement;
            public Line Line { get; set; }
            public AnalysisLineResult(IfcElement element)
            {
                mElement = element;
                // Starts as Line.Unset so a caller can tell whether a line was ever assigned.
                Line = Line.Unset;
            }
        }
    }

    [Serializable]
    public class IfcStructuralCurveMember : IfcStructuralMember
    {
        /// <summary>
        /// Per-end options for a curve member; with a null Eccentricity, connect makes a plain
        /// connection relationship, and a null BoundaryCondition leaves the end without a
        /// condition.
        /// </summary>
        public class ExtremityAttributes
        {
            public Tuple<double, double, double> Eccentricity { get; set; }
            public IfcBoundaryNodeCondition BoundaryCondition { get; set; }
            public ExtremityAttributes() { }
        }

        internal IfcStructuralCurveMemberTypeEnum mPredefinedType = IfcStructuralCurveMemberTypeEnum.NOTDEFINED;
        internal IfcDirection mAxis;
        public IfcStructuralCurveMemberTypeEnum PredefinedType { get { return mPredefinedType; } set { mPredefinedType = value; } }
        internal IfcStructuralCurveMember() : base() { }
        public IfcStructuralCurveMember(IfcStructuralAnalysisModel model, IfcStructuralPointConnection start, IfcStructuralPointConnection end, IfcDirection orientation, int id) : base(model, id)
        {
            // The given direction becomes the axis as it is; this constructor attaches no material
            // and no end attributes.
            mAxis = orientation;
            connect(start, null);
            connect(end, null);
            // Both ends are connected before the topology is set, and the edge uses the
            // connections' Vertex values, so each connection needs a vertex.
            setTopology(new IfcEdge(start.Vertex, end.Vertex));
        }
        public IfcStructuralCurveMember(IfcStructuralAnalysisModel model, IfcStructuralPointConnection start, ExtremityAttributes startAttributes, IfcStructuralPointConnection end, ExtremityAttributes endAttributes, IfcMaterialProfile profile, Vector3d orientation, int id) : base(model, id)
        {
            // The orientation vector is wrapped in a new direction in this member's database.
            mAxis = new IfcDirection(Database, orientation);
            connect(start, startAttributes);
            connect(end, endAttributes);
            setTopology(new IfcEdge(start.Vertex, end.Vertex));
            // From IFC4 the member takes the usage of the profile's set; before, the plain material.
            if (profile != null)
            {
                if (Database.Release < ReleaseVersion.IFC4)
                {
                    if (profile.Material != null)
                        profile.Material.Associate(this);
                }
                else
                    (profile.ToMaterialProfileSet ?? new IfcMaterialProfileSet(profile.Name, profile)).Usage().Associate(this);
            }
        }
        private void connect(IfcStructuralPointConnection connection, ExtremityAttributes attributes)
        {
            // Null attributes mean no condition and no eccentricity, which produces a plain
            // IfcRelConnectsStructuralMember.
            IfcBoundaryNodeCondition condition = attributes == null ? null : attributes.BoundaryCondition;
            Tuple<double, double, double> eccentricity = attributes == null ? null : attributes.Eccentricity;
            if (eccentricity == null)
                new IfcRelConnectsStructuralMember(this, connection, condition);
            else
                new IfcRelConnectsWithEccentricity(this, connection, condition, new IfcConnectionPointEccentricity(connection.Vertex, eccentricity.Item1, eccentricity.Item2, eccentricity.Item3));
        }
        protected override string BuildStringSTEP(ReleaseVersion release)
        {
            // The predefined type is always written, and the axis link is added only from IFC4.
            return base.BuildStringSTEP(release) + ",." + mPredefinedType.ToString() + "." + (release < ReleaseVersion.IFC4 ? "" : "," + ParserSTEP.LinkToString(mAxis));
        }
        internal override void ReadStepAttributes(string str, ref int pos, ReleaseVersion release, int len, ConcurrentDictionary<int, BaseClassIfc> dictionary)
        {
            base.ReadStepAttributes(str, ref pos, release, len, dictionary);
            mPredefinedType = StepFields.StripEnum(str, ref pos, len, IfcStructuralCurveMemberTypeEnum.NOTDEFINED);
            if (release >= ReleaseVersion.IFC4)
                mAxis = StepFields.StripLink<IfcDirection>(str, ref pos, len, dictionary);
        }
    }

    [Serializable]
    public class IfcStructuralSurfaceMember : IfcStructuralMember
    {
        internal IfcStructuralSurfaceMemberTypeEnum mPredefinedType = IfcStructuralSurfaceMemberTypeEnum.NOTDEFINED;
        /// <summary>
        /// NaN marks a thickness that was not given; DoubleOptionalToString writes it in its
        /// optional form.
        /// </summary>
        internal double mThickness = double.NaN;
        internal IfcStructuralSurfaceMember() : base() { }
        public IfcStructuralSurfaceMember(IfcStructuralAnalysisModel model, IfcObjectPlacement placement, IfcFace face, IfcStructuralSurfaceMemberTypeEnum type, IfcMaterialLayer layer, int id) : this(model, type, layer, id)
        {
            // Overrides the shared placement that the base constructor assigned from the model.
            ObjectPlacement = placement;
            setTopology(face);
        }
        // A triangulated face set is an IFC4 item; before IFC4 the member has no representation.
        public IfcStructuralSurfaceMember(IfcStructuralAnalysisModel model, IfcTriangulatedFaceSet mesh, IfcStructuralSurfaceMemberTypeEnum type, IfcMaterialLayer layer, int id) : this(model, type, layer, id)
        {
            if (Database.Release >= ReleaseVersion.IFC4)
                Representation = new IfcProductDefinitionShape(new IfcShapeRepresentation(mesh));
        }
        /// <summary>
        /// Common path for both public constructors; a non-null layer supplies the thickness and is
        /// associated with the member.
        /// </summary>
        private IfcStructuralSurfaceMember(IfcStructuralAnalysisModel model, IfcStructuralSurfaceMemberTypeEnum type, IfcMaterialLayer layer, int id) : base(model, id)
        {
            mPredefinedType = type;
            if (layer != null)
            {
                mThickness = layer.LayerThickness;
                layer.Associate(this);
            }
        }
        protected override string BuildStringSTEP(ReleaseVersion release)
        {
            return base.BuildStringSTEP(release) + ",." + mPredefinedType.ToString() + ".," + ParserSTEP.DoubleOptionalToString(mThickness);
        }
        internal override void ReadStepAttributes(string str, ref int pos, ReleaseVersion release, int len, ConcurrentDictionary<int, BaseClassIfc> dictionary)
        {
            base.ReadStepAttributes(str, ref pos, release, len, dictionary);
            mPredefinedType = StepFields.StripEnum(str, ref pos, len, IfcStructuralSurfaceMemberTypeEnum.NOTDEFINED);
            // Thickness is read with StripDouble, after the predefined type.
            mThickness = ParserSTEP.StripDouble(str, ref pos, len);
        }
    }

    [Serializable]
    public abstract class IfcStiffnessSelect
    {
        internal bool mRigid;
        internal double mStiffness = double.NaN;
        /// <summary>
        /// A select holds either a rigid flag or a stiffness, and a NaN stiffness marks the flag
        /// form. The stiffness constructor leaves mRigid false.
        /// </summary>
        protected IfcStiffnessSelect(bool rigid) { mRigid = rigid; }
        protected IfcStiffnessSelect(double stiffness) { mStiffness = stiffness; }
        protected abstract string MeasureName { get; }
        // IFC4 writes a typed boolean or stiffness; IFC2x3 has a plain stiffness, -1 for rigid and 0 for free.
        internal string ToStep(ReleaseVersion release)
        {
            if (release < ReleaseVersion.IFC4)
                return double.IsNaN(mStiffness) ? (mRigid ? "-1." : "0.") : ParserSTEP.DoubleToString(mStiffness);
            return double.IsNaN(mStiffness) ? (mRigid ? "IFCBOOLEAN(.T.)" : "IFCBOOLEAN(.F.)") : MeasureName + "(" + ParserSTEP.DoubleToString(mStiffness) + ")";
        }
        /// <summary>
        /// Gives "R" or "F" for flags, or the formatted number otherwise; FindOrCreate joins these
        /// to build its keys.
        /// </summary>
        internal string Key { get { return double.IsNaN(mStiffness) ? (mRigid ? "R" : "F") : ParserSTEP.DoubleToString(mStiffness); } }
        /// <summary>
        /// Returns false only for "$", and leaves stiffness NaN whenever the result is a flag. An
        /// IFCBOOLEAN field is rigid when it contains .T., and a typed measure yields the number
        /// inside its parentheses. A bare number of -1 or 0 becomes a rigid or free flag. Examples:
        /// "IFCLINEARSTIFFNESSMEASURE(5000.)" gives a stiffness of 5000, "-1." gives rigid, and
        /// "IFCLINEARSTIFFNESSMEASURE(-1.)" stays the number -1 because it has parentheses.
        /// </summary>
        internal static bool Parse(string field, out bool rigid, out double stiffness)
        {
            rigid = false;
            stiffness = double.NaN;
            if (field == "$")
                return false;
            string upper = field.ToUpper();
            if (upper.StartsWith("IFCBOOLEAN"))
            {
                rigid = upper.Contains(".T.");
                return true;
            }
            int open = field.IndexOf('(');
            stiffness = ParserSTEP.ParseDouble(open < 0 ? field : field.Substring(open + 1).TrimEnd(')'));
            if (open < 0 && (stiffness == -1 || stiffness == 0))
            {
                rigid = stiffness == -1;
                stiffness = double.NaN;
            }
            return true;
        }
    }

    [Serializable]
    public class IfcTranslationalStiffnessSelect : IfcStiffnessSelect
    {
        public IfcTranslationalStiffnessSelect(bool rigid) : base(rigid) { }
        public IfcTranslationalStiffnessSelect(double stiffness) : base(stiffness) { }
        /// <summary>
        /// The two subclasses differ only in the measure name that IFC4 output wraps around a
        /// numeric stiffness.
        /// </summary>
        protected override string MeasureName { get { return "IFCLINEARSTIFFNESSMEASURE"; } }
    }

    [Serializable]
    public class IfcRotationalStiffnessSelect : IfcStiffnessSelect
    {
        public IfcRotationalStiffnessSelect(bool rigid) : base(rigid) { }
        public IfcRotationalStiffnessSelect(double stiffness) : base(stiffness) { }
        protected override string MeasureName { get { return "IFCROTATIONALSTIFFNESSMEASURE"; } }
    }

    [Serializable]
    public abstract class IfcBoundaryCondition : BaseClassIfc
    {
        internal string mName;
        protected IfcBoundaryCondition() : base() { }
        protected IfcBoundaryCondition(DatabaseIfc db, string name) : base(db) { mName = name; }
        protected override string BuildStringSTEP(ReleaseVersion release)
        {
            // The name is the only attribute of this type and is written as a STEP string.
            return ParserSTEP.StringToString(mName);
        }
        internal override void ReadStepAttributes(string str, ref int pos, ReleaseVersion release, int len, ConcurrentDictionary<int, BaseClassIfc> dictionary)
        {
            base.ReadStepAttributes(str, ref pos, release, len, dictionary);
            mName = ParserSTEP.StripString(str, ref pos, len);
        }
    }

    [Serializable]
    public class IfcBoundaryNodeCondition : IfcBoundaryCondition
    {
        internal IfcTranslationalStiffnessSelect mTranslationalStiffnessX, mTranslationalStiffnessY, mTranslationalStiffnessZ;
        internal IfcRotationalStiffnessSelect mRotationalStiffnessX, mRotationalStiffnessY, mRotationalStiffnessZ;
        /// <summary>
        /// One dictionary per database, held weakly so a table entry lives only as long as its
        /// database.
        /// </summary>
        private static ConditionalWeakTable<DatabaseIfc, Dictionary<string, IfcBoundaryNodeCondition>> mConditions = new ConditionalWeakTable<DatabaseIfc, Dictionary<string, IfcBoundaryNodeCondition>>();
        internal IfcBoundaryNodeCondition() : base() { }
        public IfcBoundaryNodeCondition(DatabaseIfc db, string name, IfcTranslationalStiffnessSelect x, IfcTranslationalStiffnessSelect y, IfcTranslationalStiffnessSelect z, IfcRotationalStiffnessSelect rx, IfcRotationalStiffnessSelect ry, IfcRotationalStiffnessSelect rz) : base(db, name)
        {
            mTranslationalStiffnessX = x;
            mTranslationalStiffnessY = y;
            mTranslationalStiffnessZ = z;
            mRotationalStiffnessX = rx;
            mRotationalStiffnessY = ry;
            mRotationalStiffnessZ = rz;
        }
        // Conditions are shared within a database: one per set of stiffnesses, kept apart for supports
        // and for member ends.
        internal static IfcBoundaryNodeCondition FindOrCreate(DatabaseIfc db, bool support, IfcTranslationalStiffnessSelect x, IfcTranslationalStiffnessSelect y, IfcTranslationalStiffnessSelect z, IfcRotationalStiffnessSelect rx, IfcRotationalStiffnessSelect ry, IfcRotationalStiffnessSelect rz)
        {
            // Every select must be non-null because its Key is read. Example: a support with rigid
            // translations and free rotations gives "Support_R_R_R_F_F_F", and the same key also
            // becomes the condition's name.
            string key = (support ? "Support" : "Joint") + "_" + string.Join("_", new IfcStiffnessSelect[] { x, y, z, rx, ry, rz }.Select(s => s.Key));
            Dictionary<string, IfcBoundaryNodeCondition> conditions = mConditions.GetOrCreateValue(db);
            IfcBoundaryNodeCondition result;
            if (!conditions.TryGetValue(key, out result))
                conditions[key] = result = new IfcBoundaryNodeCondition(db, key, x, y, z, rx, ry, rz);
            return result;
        }
        protected override string BuildStringSTEP(ReleaseVersion release)
        {
            // The six selects are written in the order X, Y, Z translation and then X, Y, Z
            // rotation, with null ones written as $.
            return base.BuildStringSTEP(release) + "," + string.Join(",", new IfcStiffnessSelect[] { mTranslationalStiffnessX, mTranslationalStiffnessY, mTranslationalStiffnessZ, mRotationalStiffnessX, mRotationalStiffnessY, mRotationalStiffnessZ }.Select(s => s == null ? "$" : s.ToStep(release)));
        }
        internal override void ReadStepAttributes(string str, ref int pos, ReleaseVersion release, int len, ConcurrentDictionary<int, BaseClassIfc> dictionary)
        {
            base.ReadStepAttributes(str, ref pos, release, len, dictionary);
            // Six fields are read in write order. A $ field leaves its slot null through continue,
            // and the slot index decides whether the value becomes translational (0 to 2) or
            // rotational (3 to 5).
            IfcStiffnessSelect[] selects = new IfcStiffnessSelect[6];
            for (int i = 0; i < 6; i++)
            {
                bool rigid;
                double stiffness;
                if (!IfcStiffnessSelect.Parse(ParserSTEP.StripField(str, ref pos, len), out rigid, out stiffness))
                    continue;
                if (i < 3)
                    selects[i] = double.IsNaN(stiffness) ? new IfcTranslationalStiffnessSelect(rigid) : new IfcTranslationalStiffnessSelect(stiffness);
                else
                    selects[i] = double.IsNaN(stiffness) ? new IfcRotationalStiffnessSelect(rigid) : new IfcRotationalStiffnessSelect(stiffness);
            }
            mTranslationalStiffnessX = selects[0] as IfcTranslationalStiffnessSelect;
            mTranslationalStiffnessY = selects[1] as IfcTranslationalStiffnessSelect;
            mTranslationalStiffnessZ = selects[2] as IfcTranslationalStiffnessSelect;
            mRotationalStiffnessX = selects[3] as IfcRotationalStiffnessSelect;
            mRotationalStiffnessY = selects[4] as IfcRotationalStiffnessSelect;
            mRotationalStiffnessZ = selects[5] as IfcRotationalStiffnessSelect;
        }
    }
}
