/*
 * Implements STEP serialization for IFC relationship entities and the classification and
 * connection-geometry entities they refer to. Each BuildStringSTEP appends the class's attributes
 * after the base class's attributes, and each ReadStepAttributes takes the same fields in the same
 * order from the shared `pos` cursor; an attribute added on one side only shifts every later
 * field. Several relationships also keep inverse links on the objects they relate: associations
 * add themselves to mHasAssociations, property definitions add themselves to mIsDefinedBy and to
 * the set's mDefinesOccurrence, and group assignments add themselves to mIsGroupedBy. These links
 * are set both when a relationship is built in code and when it is read from a file. Some entities
 * write a different attribute list depending on the release.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using ZenviNia.STEP;

namespace ZenviNia.Ifc
{
    [Serializable]
    public abstract class IfcRelationship : IfcRoot
    {
        protected IfcRelationship() : base() { }
        protected IfcRelationship(DatabaseIfc db) : base(db) { }
    }

    [Serializable]
    public abstract class IfcRelConnects : IfcRelationship
    {
        protected IfcRelConnects() : base() { }
        protected IfcRelConnects(DatabaseIfc db) : base(db) { }
    }

    [Serializable]
    public abstract class IfcRelDefines : IfcRelationship
    {
        protected IfcRelDefines() : base() { }
        protected IfcRelDefines(DatabaseIfc db) : base(db) { }
    }

    [Serializable]
    public abstract class IfcRelAssigns : IfcRelationship
    {
        /// <summary>
        /// The objects being assigned; subclasses append their relating target after this list and
        /// the type field.
        /// </summary>
        internal List<IfcObjectDefinition> mRelatedObjects = new List<IfcObjectDefinition>();
        /// <summary>
        /// Kept as raw STEP field text and written without quoting, so the default "$" goes out as
        /// is.
        /// </summary>
        internal string mRelatedObjectsType = "$";
        protected IfcRelAssigns() : base() { }
        protected IfcRelAssigns(DatabaseIfc db) : base(db) { }
        protected override string BuildStringSTEP(ReleaseVersion release)
        {
            return base.BuildStringSTEP(release) + "," + ParserSTEP.ListLinksToString(mRelatedObjects) + "," + mRelatedObjectsType;
        }
        internal override void ReadStepAttributes(string str, ref int pos, ReleaseVersion release, int len, ConcurrentDictionary<int, BaseClassIfc> dictionary)
        {
            base.ReadStepAttributes(str, ref pos, release, len, dictionary);
            mRelatedObjects = StepFields.StripLinks<IfcObjectDefinition>(str, ref pos, len, dictionary);
            // Read with StripField rather than StripString, so the stored text is the field
            // exactly as it appeared in the file.
            mRelatedObjectsType = ParserSTEP.StripField(str, ref pos, len);
        }
    }

    [Serializable]
    public class IfcRelAssignsToGroup : IfcRelAssigns
    {
        /// <summary>
        /// The group these objects are assigned to, written as the last attribute.
        /// </summary>
        internal IfcGroup mRelatingGroup;
        internal IfcRelAssignsToGroup() : base() { }
        public IfcRelAssignsToGroup(IfcGroup group) : base(group.Database) { mRelatingGroup = group; }
        protected override string BuildStringSTEP(ReleaseVersion release)
        {
            return base.BuildStringSTEP(release) + "," + ParserSTEP.LinkToString(mRelatingGroup);
        }
        internal override void ReadStepAttributes(string str, ref int pos, ReleaseVersion release, int len, ConcurrentDictionary<int, BaseClassIfc> dictionary)
        {
            base.ReadStepAttributes(str, ref pos, release, len, dictionary);
            mRelatingGroup = StepFields.StripLink<IfcGroup>(str, ref pos, len, dictionary);
            // Reading points the group's mIsGroupedBy at this relationship; if several such
            // relationships name the same group, the last one read is kept.
            if (mRelatingGroup != null)
                mRelatingGroup.mIsGroupedBy = this;
        }
    }

    [Serializable]
    public class IfcRelAssignsToProduct : IfcRelAssigns
    {
        internal IfcProduct mRelatingProduct;
        internal IfcRelAssignsToProduct() : base() { }
        /// <summary>
        /// Starts with exactly one related object and takes its database from the relating product.
        /// </summary>
        public IfcRelAssignsToProduct(IfcObjectDefinition related, IfcProduct relating) : base(relating.Database)
        {
            mRelatedObjects.Add(related);
            mRelatingProduct = relating;
        }
        protected override string BuildStringSTEP(ReleaseVersion release)
        {
            return base.BuildStringSTEP(release) + "," + ParserSTEP.LinkToString(mRelatingProduct);
        }
        internal override void ReadStepAttributes(string str, ref int pos, ReleaseVersion release, int len, ConcurrentDictionary<int, BaseClassIfc> dictionary)
        {
            base.ReadStepAttributes(str, ref pos, release, len, dictionary);
            mRelatingProduct = StepFields.StripLink<IfcProduct>(str, ref pos, len, dictionary);
        }
    }

    [Serializable]
    public abstract class IfcRelAssociates : IfcRelationship
    {
        /// <summary>
        /// Typed as IfcRoot so read links of any rooted entity can be held, although AddRelated
        /// only accepts object definitions.
        /// </summary>
        internal List<IfcRoot> mRelatedObjects = new List<IfcRoot>();
        protected IfcRelAssociates() : base() { }
        /// <summary>
        /// Calls AddRelated, so a new association is registered on its first object as soon as it
        /// is built.
        /// </summary>
        protected IfcRelAssociates(IfcObjectDefinition related) : base(related.Database) { AddRelated(related); }
        internal void AddRelated(IfcObjectDefinition related)
        {
            // Skipping an object already listed keeps both the list and the object's
            // mHasAssociations free of repeats.
            if (mRelatedObjects.Contains(related))
                return;
            mRelatedObjects.Add(related);
            related.mHasAssociations.Add(this);
        }
        protected override string BuildStringSTEP(ReleaseVersion release)
        {
            return base.BuildStringSTEP(release) + "," + ParserSTEP.ListLinksToString(mRelatedObjects);
        }
        internal override void ReadStepAttributes(string str, ref int pos, ReleaseVersion release, int len, ConcurrentDictionary<int, BaseClassIfc> dictionary)
        {
            base.ReadStepAttributes(str, ref pos, release, len, dictionary);
            mRelatedObjects = StepFields.StripLinks<IfcRoot>(str, ref pos, len, dictionary);
            // On read, the inverse link is added only to entries that are object definitions;
            // other IfcRoot entries stay in the list without one.
            foreach (IfcObjectDefinition related in mRelatedObjects.OfType<IfcObjectDefinition>())
                related.mHasAssociations.Add(this);
        }
    }

    [Serializable]
    public class IfcRelAssociatesMaterial : IfcRelAssociates
    {
        internal IfcMaterialSelect mRelatingMaterial;
        public IfcMaterialSelect RelatingMaterial { get { return mRelatingMaterial; } }
        internal IfcRelAssociatesMaterial() : base() { }
        public IfcRelAssociatesMaterial(IfcMaterialSelect material, IfcObjectDefinition related) : base(related) { mRelatingMaterial = material; }
        /// <summary>
        /// Lets callers build up one shared material association. For example, with existing null
        /// and wall A, a new relationship listing A is returned; passing that result back with wall
        /// B adds B and returns the same instance.
        /// </summary>
        internal static IfcRelAssociatesMaterial Associate(IfcRelAssociatesMaterial existing, IfcMaterialSelect material, IfcObjectDefinition related)
        {
            if (existing == null)
                return new IfcRelAssociatesMaterial(material, related);
            existing.AddRelated(related);
            return existing;
        }
        // Before IFC4 profile sets and their usages do not exist, so their material is written instead.
        private BaseClassIfc relatingMaterial(ReleaseVersion release)
        {
            if (release < ReleaseVersion.IFC4)
            {
                // A usage that has no profile set yields null, and BuildStringSTEP then writes
                // nothing for this relationship.
                if (mRelatingMaterial is IfcMaterialProfileSetUsage usage)
                    return usage.ForProfileSet == null ? null : usage.ForProfileSet.PrimaryMaterial;
                if (mRelatingMaterial is IfcMaterialProfileSet set)
                    return set.PrimaryMaterial;
                if (mRelatingMaterial is IfcMaterialProfile profile)
                    return profile.Material;
            }
            // From IFC4 on, or for any other kind of material select, the stored reference is
            // written unchanged.
            return mRelatingMaterial as BaseClassIfc;
        }
        protected override string BuildStringSTEP(ReleaseVersion release)
        {
            BaseClassIfc material = relatingMaterial(release);
            // Returns an empty string when no material can be written, and the full attribute list
            // otherwise.
            return material == null ? "" : base.BuildStringSTEP(release) + "," + ParserSTEP.LinkToString(material);
        }
        internal override void ReadStepAttributes(string str, ref int pos, ReleaseVersion release, int len, ConcurrentDictionary<int, BaseClassIfc> dictionary)
        {
            base.ReadStepAttributes(str, ref pos, release, len, dictionary);
            mRelatingMaterial = StepFields.StripLink<IfcMaterialSelect>(str, ref pos, len, dictionary);
        }
    }

    /// <summary>
    /// Marker interface implemented by both IfcClassificationReference and IfcClassification, so a
    /// classification association can point to either.
    /// </summary>
    public interface IfcClassificationSelect { }

    [Serializable]
    public class IfcRelAssociatesClassification : IfcRelAssociates
    {
        internal IfcClassificationSelect mRelatingClassification;
        internal IfcRelAssociatesClassification() : base() { }
        public IfcRelAssociatesClassification(IfcClassificationSelect classification, IfcObjectDefinition related) : base(related) { mRelatingClassification = classification; }
        protected override string BuildStringSTEP(ReleaseVersion release)
        {
            return base.BuildStringSTEP(release) + "," + ParserSTEP.LinkToString(mRelatingClassification as BaseClassIfc);
        }
        internal override void ReadStepAttributes(string str, ref int pos, ReleaseVersion release, int len, ConcurrentDictionary<int, BaseClassIfc> dictionary)
        {
            base.ReadStepAttributes(str, ref pos, release, len, dictionary);
            // The link is resolved and cast to the interface type, so either implementing entity
            // is accepted.
            mRelatingClassification = StepFields.StripLink<IfcClassificationSelect>(str, ref pos, len, dictionary);
        }
    }

    [Serializable]
    public abstract class IfcExternalReference : BaseClassIfc
    {
        /// <summary>
        /// Written and read in the order location, identification, name.
        /// </summary>
        internal string mLocation, mIdentification, mName;
        public string Name { get { return mName; } set { mName = value; } }
        protected IfcExternalReference() : base() { }
        protected IfcExternalReference(DatabaseIfc db) : base(db) { }
        protected override string BuildStringSTEP(ReleaseVersion release)
        {
            return ParserSTEP.StringToString(mLocation) + "," + ParserSTEP.StringToString(mIdentification) + "," + ParserSTEP.StringToString(mName);
        }
        internal override void ReadStepAttributes(string str, ref int pos, ReleaseVersion release, int len, ConcurrentDictionary<int, BaseClassIfc> dictionary)
        {
            base.ReadStepAttributes(str, ref pos, release, len, dictionary);
            mLocation = ParserSTEP.StripString(str, ref pos, len);
            mIdentification = ParserSTEP.StripString(str, ref pos, len);
            mName = ParserSTEP.StripString(str, ref pos, len);
        }
    }

    [Serializable]
    public class IfcClassificationReference : IfcExternalReference, IfcClassificationSelect
    {
        internal BaseClassIfc mReferencedSource;
        internal string mDescription, mSort;
        internal IfcClassificationReference() : base() { }
        public IfcClassificationReference(DatabaseIfc db) : base(db) { }
        protected override string BuildStringSTEP(ReleaseVersion release)
        {
            // IFC2x3 ends after the referenced source link; IFC4 adds description and sort, and
            // the read below takes the extra fields only for the same releases.
            return base.BuildStringSTEP(release) + "," + ParserSTEP.LinkToString(mReferencedSource) + (release < ReleaseVersion.IFC4 ? "" : "," + ParserSTEP.StringToString(mDescription) + "," + ParserSTEP.StringToString(mSort));
        }
        internal override void ReadStepAttributes(string str, ref int pos, ReleaseVersion release, int len, ConcurrentDictionary<int, BaseClassIfc> dictionary)
        {
            base.ReadStepAttributes(str, ref pos, release, len, dictionary);
            // Kept as BaseClassIfc, so the source link is not restricted to one entity type.
            mReferencedSource = StepFields.StripLink<BaseClassIfc>(str, ref pos, len, dictionary);
            if (release >= ReleaseVersion.IFC4)
            {
                mDescription = ParserSTEP.StripString(str, ref pos, len);
                mSort = ParserSTEP.StripString(str, ref pos, len);
            }
        }
    }

    [Serializable]
    public class IfcClassification : BaseClassIfc, IfcClassificationSelect
    {
        /// <summary>
        /// Name starts as an empty string; the other fields start as null until they are set or
        /// read.
        /// </summary>
        internal string mSource, mEdition, mName = "", mDescription, mLocation;
        internal IfcClassification() : base() { }
        public IfcClassification(DatabaseIfc db, string name) : base(db) { mName = name; }
        // IFC2x3 requires source and edition, written empty when unknown; IFC4 makes them optional and
        // adds description, location and reference tokens.
        protected override string BuildStringSTEP(ReleaseVersion release)
        {
            if (release < ReleaseVersion.IFC4)
                return quoted(mSource) + "," + quoted(mEdition) + ",$," + quoted(mName);
            // From IFC4 on, null fields go through StringToString without the forced empty quotes,
            // and a trailing "$" is written for the final attribute.
            return ParserSTEP.StringToString(mSource) + "," + ParserSTEP.StringToString(mEdition) + ",$," + ParserSTEP.StringToString(mName) + "," + ParserSTEP.StringToString(mDescription) + "," + ParserSTEP.StringToString(mLocation) + ",$";
        }
        private static string quoted(string value)
        {
            // For example, quoted(null) and quoted("") both give '' while quoted("X") gives
            // StringToString("X").
            return string.IsNullOrEmpty(value) ? "''" : ParserSTEP.StringToString(value);
        }
        internal override void ReadStepAttributes(string str, ref int pos, ReleaseVersion release, int len, ConcurrentDictionary<int, BaseClassIfc> dictionary)
        {
            base.ReadStepAttributes(str, ref pos, release, len, dictionary);
            mSource = ParserSTEP.StripString(str, ref pos, len);
            mEdition = ParserSTEP.StripString(str, ref pos, len);
            // The third field is skipped without being stored, which matches the "$" always
            // written in that position.
            ParserSTEP.StripField(str, ref pos, len);
            mName = ParserSTEP.StripString(str, ref pos, len);
            if (release >= ReleaseVersion.IFC4)
            {
                // Only description and location are read here; the trailing field written as "$"
                // is not read by this method.
                mDescription = ParserSTEP.StripString(str, ref pos, len);
                mLocation = ParserSTEP.StripString(str, ref pos, len);
            }
        }
    }

    [Serializable]
    public class IfcRelDefinesByProperties : IfcRelDefines
    {
        /// <summary>
        /// Objects described by the property set; each one also keeps this relationship in its
        /// mIsDefinedBy.
        /// </summary>
        internal List<IfcObjectDefinition> mRelatedObjects = new List<IfcObjectDefinition>();
        internal IfcPropertySetDefinition mRelatingPropertyDefinition;
        internal IfcRelDefinesByProperties() : base() { }
        /// <summary>
        /// Used by IfcPropertySetDefinition.RelateObjectDefinition, which stores the returned
        /// relationship in the set's mDefinesOccurrence.
        /// </summary>
        public IfcRelDefinesByProperties(IfcObjectDefinition related, IfcPropertySetDefinition definition) : base(definition.Database)
        {
            mRelatingPropertyDefinition = definition;
            AddRelated(related);
        }
        internal void AddRelated(IfcObjectDefinition related)
        {
            // Ignoring an object already present keeps the list and that object's mIsDefinedBy
            // free of repeats.
            if (mRelatedObjects.Contains(related))
                return;
            mRelatedObjects.Add(related);
            related.mIsDefinedBy.Add(this);
        }
        protected override string BuildStringSTEP(ReleaseVersion release)
        {
            return base.BuildStringSTEP(release) + "," + ParserSTEP.ListLinksToString(mRelatedObjects) + "," + ParserSTEP.LinkToString(mRelatingPropertyDefinition);
        }
        internal override void ReadStepAttributes(string str, ref int pos, ReleaseVersion release, int len, ConcurrentDictionary<int, BaseClassIfc> dictionary)
        {
            base.ReadStepAttributes(str, ref pos, release, len, dictionary);
            mRelatedObjects = StepFields.StripLinks<IfcObjectDefinition>(str, ref pos, len, dictionary);
            mRelatingPropertyDefinition = StepFields.StripLink<IfcPropertySetDefinition>(str, ref pos, len, dictionary);
            // Inverse links are rebuilt after reading, because the file stores only this
            // direction.
            foreach (IfcObjectDefinition related in mRelatedObjects)
                related.mIsDefinedBy.Add(this);
            if (mRelatingPropertyDefinition != null)
                mRelatingPropertyDefinition.mDefinesOccurrence = this;
        }
        /// <summary>
        /// Extends extraction into the property set; with IfcPropertySet.Extract this walks from
        /// the relationship to the set and then to each property.
        /// </summary>
        protected override List<T> Extract<T>(Type type)
        {
            List<T> result = base.Extract<T>(type);
            if (mRelatingPropertyDefinition != null)
                result.AddRange(mRelatingPropertyDefinition.Extract<T>());
            return result;
        }
    }

    [Serializable]
    public class IfcRelServicesBuildings : IfcRelConnects
    {
        internal IfcSystem mRelatingSystem;
        internal List<IfcProduct> mRelatedBuildings = new List<IfcProduct>();
        internal IfcRelServicesBuildings() : base() { }
        public IfcRelServicesBuildings(IfcSystem system, IfcProduct building) : base(system.Database)
        {
            mRelatingSystem = system;
            mRelatedBuildings.Add(building);
        }
        protected override string BuildStringSTEP(ReleaseVersion release)
        {
            // The system link is written before the building list, matching the read order below.
            return base.BuildStringSTEP(release) + "," + ParserSTEP.LinkToString(mRelatingSystem) + "," + ParserSTEP.ListLinksToString(mRelatedBuildings);
        }
        internal override void ReadStepAttributes(string str, ref int pos, ReleaseVersion release, int len, ConcurrentDictionary<int, BaseClassIfc> dictionary)
        {
            base.ReadStepAttributes(str, ref pos, release, len, dictionary);
            mRelatingSystem = StepFields.StripLink<IfcSystem>(str, ref pos, len, dictionary);
            mRelatedBuildings = StepFields.StripLinks<IfcProduct>(str, ref pos, len, dictionary);
        }
    }

    [Serializable]
    public class IfcRelConnectsStructuralMember : IfcRelConnects
    {
        internal IfcStructuralMember mRelatingStructuralMember;
        internal IfcStructuralConnection mRelatedStructuralConnection;
        internal IfcBoundaryCondition mAppliedCondition;
        /// <summary>
        /// NaN is the default until a value is assigned or read.
        /// </summary>
        internal double mSupportedLength = double.NaN;
        internal IfcAxis2Placement3D mConditionCoordinateSystem;
        internal IfcRelConnectsStructuralMember() : base() { }
        public IfcRelConnectsStructuralMember(IfcStructuralMember member, IfcStructuralConnection connection, IfcBoundaryCondition condition) : base(member.Database)
        {
            mRelatingStructuralMember = member;
            mRelatedStructuralConnection = connection;
            mAppliedCondition = condition;
        }
        protected override string BuildStringSTEP(ReleaseVersion release)
        {
            // The fifth attribute is always written as "$", and the read below skips that field to
            // stay aligned.
            return base.BuildStringSTEP(release) + "," + ParserSTEP.LinkToString(mRelatingStructuralMember) + "," + ParserSTEP.LinkToString(mRelatedStructuralConnection) + "," + ParserSTEP.LinkToString(mAppliedCondition) + ",$," +
                ParserSTEP.DoubleOptionalToString(mSupportedLength) + "," + ParserSTEP.LinkToString(mConditionCoordinateSystem);
        }
        internal override void ReadStepAttributes(string str, ref int pos, ReleaseVersion release, int len, ConcurrentDictionary<int, BaseClassIfc> dictionary)
        {
            base.ReadStepAttributes(str, ref pos, release, len, dictionary);
            mRelatingStructuralMember = StepFields.StripLink<IfcStructuralMember>(str, ref pos, len, dictionary);
            mRelatedStructuralConnection = StepFields.StripLink<IfcStructuralConnection>(str, ref pos, len, dictionary);
            mAppliedCondition = StepFields.StripLink<IfcBoundaryCondition>(str, ref pos, len, dictionary);
            ParserSTEP.StripField(str, ref pos, len);
            // The double is read after the skipped fifth field, so the field order matches what
            // BuildStringSTEP writes.
            mSupportedLength = ParserSTEP.StripDouble(str, ref pos, len);
            mConditionCoordinateSystem = StepFields.StripLink<IfcAxis2Placement3D>(str, ref pos, len, dictionary);
        }
    }

    [Serializable]
    public class IfcRelConnectsWithEccentricity : IfcRelConnectsStructuralMember
    {
        internal IfcConnectionGeometry mConnectionConstraint;
        internal IfcRelConnectsWithEccentricity() : base() { }
        /// <summary>
        /// Adds the connection constraint as a seventh attribute after the six written by the base
        /// relationship.
        /// </summary>
        public IfcRelConnectsWithEccentricity(IfcStructuralMember member, IfcStructuralConnection connection, IfcBoundaryCondition condition, IfcConnectionGeometry constraint) : base(member, connection, condition) { mConnectionConstraint = constraint; }
        protected override string BuildStringSTEP(ReleaseVersion release)
        {
            return base.BuildStringSTEP(release) + "," + ParserSTEP.LinkToString(mConnectionConstraint);
        }
        internal override void ReadStepAttributes(string str, ref int pos, ReleaseVersion release, int len, ConcurrentDictionary<int, BaseClassIfc> dictionary)
        {
            base.ReadStepAttributes(str, ref pos, release, len, dictionary);
            mConnectionConstraint = StepFields.StripLink<IfcConnectionGeometry>(str, ref pos, len, dictionary);
        }
    }

    [Serializable]
    public class IfcRelConnectsStructuralActivity : IfcRelConnects
    {
        internal IfcProduct mRelatingElement;
        internal IfcStructuralActivity mRelatedStructuralActivity;
        internal IfcRelConnectsStructuralActivity() : base() { }
        /// <summary>
        /// Takes its database from the activity rather than from the element.
        /// </summary>
        public IfcRelConnectsStructuralActivity(IfcProduct element, IfcStructuralActivity activity) : base(activity.Database)
        {
            mRelatingElement = element;
            mRelatedStructuralActivity = activity;
        }
        protected override string BuildStringSTEP(ReleaseVersion release)
        {
            return base.BuildStringSTEP(release) + "," + ParserSTEP.LinkToString(mRelatingElement) + "," + ParserSTEP.LinkToString(mRelatedStructuralActivity);
        }
        internal override void ReadStepAttributes(string str, ref int pos, ReleaseVersion release, int len, ConcurrentDictionary<int, BaseClassIfc> dictionary)
        {
            base.ReadStepAttributes(str, ref pos, release, len, dictionary);
            mRelatingElement = StepFields.StripLink<IfcProduct>(str, ref pos, len, dictionary);
            mRelatedStructuralActivity = StepFields.StripLink<IfcStructuralActivity>(str, ref pos, len, dictionary);
        }
    }

    [Serializable]
    public abstract class IfcConnectionGeometry : BaseClassIfc
    {
        protected IfcConnectionGeometry() : base() { }
        protected IfcConnectionGeometry(DatabaseIfc db) : base(db) { }
    }

    [Serializable]
    public class IfcConnectionPointGeometry : IfcConnectionGeometry
    {
        /// <summary>
        /// Both point fields are kept as BaseClassIfc, so any linked entity is accepted when
        /// reading.
        /// </summary>
        internal BaseClassIfc mPointOnRelatingElement, mPointOnRelatedElement;
        internal IfcConnectionPointGeometry() : base() { }
        /// <summary>
        /// Sets only the point on the relating element; the related point stays null.
        /// </summary>
        internal IfcConnectionPointGeometry(BaseClassIfc point) : base(point.Database) { mPointOnRelatingElement = point; }
        protected override string BuildStringSTEP(ReleaseVersion release)
        {
            return ParserSTEP.LinkToString(mPointOnRelatingElement) + "," + ParserSTEP.LinkToString(mPointOnRelatedElement);
        }
        internal override void ReadStepAttributes(string str, ref int pos, ReleaseVersion release, int len, ConcurrentDictionary<int, BaseClassIfc> dictionary)
        {
            base.ReadStepAttributes(str, ref pos, release, len, dictionary);
            mPointOnRelatingElement = StepFields.StripLink<BaseClassIfc>(str, ref pos, len, dictionary);
            mPointOnRelatedElement = StepFields.StripLink<BaseClassIfc>(str, ref pos, len, dictionary);
        }
    }

    [Serializable]
    public class IfcConnectionPointEccentricity : IfcConnectionPointGeometry
    {
        /// <summary>
        /// Each offset defaults to NaN until the constructor or a STEP read supplies a value.
        /// </summary>
        internal double mEccentricityInX = double.NaN, mEccentricityInY = double.NaN, mEccentricityInZ = double.NaN;
        internal IfcConnectionPointEccentricity() : base() { }
        /// <summary>
        /// The vertex point is passed to the base class as the point on the relating element.
        /// </summary>
        public IfcConnectionPointEccentricity(IfcVertexPoint point, double x, double y, double z) : base(point)
        {
            mEccentricityInX = x;
            mEccentricityInY = y;
            mEccentricityInZ = z;
        }
        protected override string BuildStringSTEP(ReleaseVersion release)
        {
            // The X, Y and Z offsets follow the two point links in that order; the read below
            // takes them in the same order.
            return base.BuildStringSTEP(release) + "," + ParserSTEP.DoubleOptionalToString(mEccentricityInX) + "," + ParserSTEP.DoubleOptionalToString(mEccentricityInY) + "," + ParserSTEP.DoubleOptionalToString(mEccentricityInZ);
        }
        internal override void ReadStepAttributes(string str, ref int pos, ReleaseVersion release, int len, ConcurrentDictionary<int, BaseClassIfc> dictionary)
        {
            base.ReadStepAttributes(str, ref pos, release, len, dictionary);
            mEccentricityInX = ParserSTEP.StripDouble(str, ref pos, len);
            mEccentricityInY = ParserSTEP.StripDouble(str, ref pos, len);
            mEccentricityInZ = ParserSTEP.StripDouble(str, ref pos, len);
        }
    }
}
