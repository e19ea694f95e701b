/*
 * Defines IFC property entities (single named values, property sets and extended resource property
 * sets) that are serialized to and from STEP attribute text. Each BuildStringSTEP first takes the
 * base class's attributes and then appends its own, and ReadStepAttributes takes fields from the
 * shared `pos` cursor in the same order, so both methods must change together. Property sets
 * attach to objects through one IfcRelDefinesByProperties kept in mDefinesOccurrence. Extract
 * descends from a set into each of its properties.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using ZenviNia.STEP;

namespace ZenviNia.Ifc
{
    /// <summary>
    /// Base for named properties: STEP output is the name followed by the description. Name starts
    /// as an empty string and description starts as null until they are set or read.
    /// </summary>
    [Serializable]
    public abstract class IfcProperty : BaseClassIfc
    {
        internal string mName = "";
        internal string mDescription;
        public string Name { get { return mName; } set { mName = value; } }
        protected IfcProperty() : base() { }
        protected IfcProperty(DatabaseIfc db, string name) : base(db) { mName = name; }
        /// <summary>
        /// The duplicating constructor copies both strings from the source property;
        /// DuplicateOptions is only passed along by subclasses.
        /// </summary>
        protected IfcProperty(DatabaseIfc db, IfcProperty p, DuplicateOptions options) : base(db, p) { mName = p.mName; mDescription = p.mDescription; }
        protected override string BuildStringSTEP(ReleaseVersion release)
        {
            return ParserSTEP.StringToString(mName) + "," + ParserSTEP.StringToString(mDescription);
        }
        internal override void ReadStepAttributes(string str, ref int pos, ReleaseVersion release, int len, ConcurrentDictionary<int, BaseClassIfc> dictionary)
        {
            base.ReadStepAttributes(str, ref pos, release, len, dictionary);
            // Reading must take name before description, matching the order that BuildStringSTEP
            // writes.
            mName = ParserSTEP.StripString(str, ref pos, len);
            mDescription = ParserSTEP.StripString(str, ref pos, len);
        }
    }

    [Serializable]
    public abstract class IfcSimpleProperty : IfcProperty
    {
        protected IfcSimpleProperty() : base() { }
        protected IfcSimpleProperty(DatabaseIfc db, string name) : base(db, name) { }
        protected IfcSimpleProperty(DatabaseIfc db, IfcSimpleProperty p, DuplicateOptions options) : base(db, p, options) { }
    }

    [Serializable]
    public class IfcPropertySingleValue : IfcSimpleProperty
    {
        /// <summary>
        /// Holds the value reference as given; it is not registered in the database the way the
        /// unit link is.
        /// </summary>
        internal IfcValue mNominalValue;
        internal IfcUnit mUnit;
        public IfcValue NominalValue { get { return mNominalValue; } set { mNominalValue = value; } }
        internal IfcPropertySingleValue() : base() { }
        public IfcPropertySingleValue(DatabaseIfc db, string name, IfcValue value) : base(db, name) { mNominalValue = value; }
        internal IfcPropertySingleValue(DatabaseIfc db, IfcPropertySingleValue p, DuplicateOptions options) : base(db, p, options)
        {
            mNominalValue = p.mNominalValue;
            // The value object is shared with the source property, while the unit is duplicated
            // into the target database through its factory.
            mUnit = db.Factory.Duplicate(p.mUnit as BaseClassIfc, options) as IfcUnit;
        }
        protected override string BuildStringSTEP(ReleaseVersion release)
        {
            // A missing value is written as "$"; otherwise the value's own ValueString supplies
            // the text, and the unit link follows it.
            return base.BuildStringSTEP(release) + "," + (mNominalValue == null ? "$" : mNominalValue.ValueString) + "," + ParserSTEP.LinkToString(mUnit as BaseClassIfc);
        }
        internal override void ReadStepAttributes(string str, ref int pos, ReleaseVersion release, int len, ConcurrentDictionary<int, BaseClassIfc> dictionary)
        {
            base.ReadStepAttributes(str, ref pos, release, len, dictionary);
            // The raw field text, not a stripped string, goes to IfcMeasureValue.Parse, so the
            // typed value wrapper is recovered with the value.
            mNominalValue = IfcMeasureValue.Parse(ParserSTEP.StripField(str, ref pos, len));
            mUnit = StepFields.StripLink<IfcUnit>(str, ref pos, len, dictionary);
        }
    }

    [Serializable]
    public abstract class IfcPropertySetDefinition : IfcRoot
    {
        /// <summary>
        /// The single relationship that attaches this set to objects; it is assigned here on the
        /// first relate, or by IfcRelDefinesByProperties when one is read from STEP.
        /// </summary>
        internal IfcRelDefinesByProperties mDefinesOccurrence;
        protected IfcPropertySetDefinition() : base() { }
        protected IfcPropertySetDefinition(DatabaseIfc db) : base(db) { }
        protected IfcPropertySetDefinition(DatabaseIfc db, IfcPropertySetDefinition p, DuplicateOptions options) : base(db, p, options) { }
        // One relationship per set collects every object the set describes.
        public void RelateObjectDefinition(IfcObjectDefinition obj)
        {
            // The first call creates the relationship, whose constructor already adds obj. Later
            // calls go through AddRelated, which ignores an object already listed. For example,
            // relating wall W, then wall V, then W again gives one relationship listing W and V.
            if (mDefinesOccurrence == null)
                mDefinesOccurrence = new IfcRelDefinesByProperties(obj, this);
            else
                mDefinesOccurrence.AddRelated(obj);
        }
    }

    [Serializable]
    public class IfcPropertySet : IfcPropertySetDefinition
    {
        internal List<IfcProperty> mHasProperties = new List<IfcProperty>();
        internal IfcPropertySet() : base() { }
        /// <summary>
        /// Each property is duplicated into the target database, so the copy does not share
        /// property entities with the source set.
        /// </summary>
        internal IfcPropertySet(DatabaseIfc db, IfcPropertySet p, DuplicateOptions options) : base(db, p, options) { mHasProperties.AddRange(p.mHasProperties.Select(x => db.Factory.Duplicate(x, options))); }
        /// <summary>
        /// The database comes from the first property, so an empty list throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        public IfcPropertySet(string name, List<IfcProperty> properties) : base(properties[0].Database)
        {
            Name = name;
            // The properties are copied into the set's own list; later changes to the caller's
            // list do not affect the set.
            mHasProperties.AddRange(properties);
        }
        protected override string BuildStringSTEP(ReleaseVersion release)
        {
            return base.BuildStringSTEP(release) + "," + ParserSTEP.ListLinksToString(mHasProperties);
        }
        internal override void ReadStepAttributes(string str, ref int pos, ReleaseVersion release, int len, ConcurrentDictionary<int, BaseClassIfc> dictionary)
        {
            base.ReadStepAttributes(str, ref pos, release, len, dictionary);
            // Replaces the initial empty list with the links resolved from the file.
            mHasProperties = StepFields.StripLinks<IfcProperty>(str, ref pos, len, dictionary);
        }
        protected override List<T> Extract<T>(Type type)
        {
            // Collects whatever the base class yields, then adds the matches found inside each
            // property.
            List<T> result = base.Extract<T>(type);
            foreach (IfcProperty property in mHasProperties)
                result.AddRange(property.Extract<T>());
            return result;
        }
    }

    // IFC4 sets of properties attached to a resource (a profile or a material) rather than an object.
    [Serializable]
    public abstract class IfcExtendedProperties : BaseClassIfc
    {
        internal string mName;
        internal string mDescription;
        /// <summary>
        /// The property list is empty until AddProperty or a STEP read fills it.
        /// </summary>
        internal List<IfcProperty> mProperties = new List<IfcProperty>();
        protected IfcExtendedProperties() : base() { }
        protected IfcExtendedProperties(DatabaseIfc db, string name) : base(db) { mName = name; }
        /// <summary>
        /// Besides storing the property, this appends its StepId to the caller's genData list, so
        /// the property should already carry its StepId.
        /// </summary>
        internal void AddProperty(IfcProperty property, List<int> genData)
        {
            mProperties.Add(property);
            genData.Add(property.StepId);
        }
        protected override string BuildStringSTEP(ReleaseVersion release)
        {
            // Returns an empty string instead of attributes for releases before IFC4, or when no
            // property has been added.
            if (release < ReleaseVersion.IFC4 || mProperties.Count == 0)
                return "";
            return ParserSTEP.StringToString(mName) + "," + ParserSTEP.StringToString(mDescription) + "," + ParserSTEP.ListLinksToString(mProperties);
        }
        internal override void ReadStepAttributes(string str, ref int pos, ReleaseVersion release, int len, ConcurrentDictionary<int, BaseClassIfc> dictionary)
        {
            base.ReadStepAttributes(str, ref pos, release, len, dictionary);
            mName = ParserSTEP.StripString(str, ref pos, len);
            mDescription = ParserSTEP.StripString(str, ref pos, len);
            // Reading does not check the release; it always expects the name, the description and
            // the property list.
            mProperties = StepFields.StripLinks<IfcProperty>(str, ref pos, len, dictionary);
        }
        /// <summary>
        /// Same recursion as IfcPropertySet.Extract, but over mProperties.
        /// </summary>
        protected override List<T> Extract<T>(Type type)
        {
            List<T> result = base.Extract<T>(type);
            foreach (IfcProperty property in mProperties)
                result.AddRange(property.Extract<T>());
            return result;
        }
    }
}
