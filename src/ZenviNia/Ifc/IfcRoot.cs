/*
 * Keeps the identity, owner history and naming of IFC entities, and the links between objects,
 * their types, their parts and their containers. All of this is read and written as STEP text, XML
 * and JSON. Each class calls its base first in ReadStepAttributes and BuildStringSTEP, so
 * attributes are read and written root fields first, down the hierarchy. Relationships and the
 * entities they join refer to each other. Constructors and the private setRelated helpers set both
 * sides, and dispose code removes an entity from every relationship list that holds it. A
 * relationship with no members writes no STEP text.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Newtonsoft.Json.Linq;
using ZenviNia.STEP;

namespace ZenviNia.Ifc
{
    [Serializable]
    public abstract class IfcRoot : BaseClassIfc
    {
        /// <summary>
        /// Kept non-null. The STEP reader turns a missing value into the empty string, and the XML
        /// and JSON readers keep the current value when the lookup gives null.
        /// </summary>
        internal string mGlobalId = "";
        internal IfcOwnerHistory mOwnerHistory = null;
        internal string mName = null, mDescription = null;
        public string GlobalId { get { return mGlobalId; } set { mGlobalId = value; } }
        /// <summary>
        /// Computed on every access. The getter decodes the stored text, so a GlobalId that is not
        /// 22 characters from the alphabet reads as Guid.Empty. The setter stores the encoded text.
        /// </summary>
        public Guid Guid { get { return DecodeGuid(mGlobalId); } set { mGlobalId = EncodeGuid(value); } }
        public IfcOwnerHistory OwnerHistory { get { return mOwnerHistory; } set { mOwnerHistory = value; } }
        public virtual string Name { get { return mName; } set { mName = value; } }
        public string Description { get { return mDescription; } set { mDescription = value; } }

        protected IfcRoot() : base() { }
        protected IfcRoot(DatabaseIfc db) : base(db)
        {
            // Every new root in a database gets a fresh GlobalId and the factory's owner history
            // for added items.
            mGlobalId = EncodeGuid(Guid.NewGuid());
            mOwnerHistory = db.Factory.OwnerHistoryAdded;
        }
        /// <summary>
        /// A copy into another database keeps the GlobalId; within the same database it gets a new one.
        /// </summary>
        protected IfcRoot(DatabaseIfc db, IfcRoot e, DuplicateOptions options) : base(db, e)
        {
            // Owner history comes from the options first. Failing that, it is a duplicate of the
            // source's history made in the target database. Only when the source has none does it
            // come from the factory's added-items history.
            mGlobalId = e.mDatabase == db ? EncodeGuid(Guid.NewGuid()) : e.mGlobalId;
            mName = e.mName;
            mDescription = e.mDescription;
            if (options.OwnerHistory != null)
                mOwnerHistory = options.OwnerHistory;
            else if (e.mOwnerHistory != null)
                mOwnerHistory = db.Factory.Duplicate(e.mOwnerHistory);
            else
                mOwnerHistory = db.Factory.OwnerHistoryAdded;
        }

        /// <summary>
        /// The 64 digits of the encoding in value order: a character's index in this text is its
        /// digit value.
        /// </summary>
        private const string mBase64 = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz_$";
        /// <summary>
        /// The 22 character IFC form of a Guid: one byte as 2 characters, then 3-byte groups as 4.
        /// </summary>
        internal static string EncodeGuid(Guid guid)
        {
            // The 32 hex digits of the Guid are read as one byte and then five 3-byte groups, 1 +
            // 15 = 16 bytes. Each group is written in base 64 with the most significant digit
            // first, giving 2 + 5 × 4 = 22 characters.
            string hex = guid.ToString("N");
            char[] result = new char[22];
            int index = 0;
            for (int group = 0; group < 6; group++)
            {
                // Two digits hold up to 4095 and four hold up to 16777215, so each group always
                // fits. Example: a first byte ff is 255. Then 255 % 64 = 63 puts the last alphabet
                // digit second, and 255 / 64 = 3 puts the digit at index 3 first.
                int bytes = group == 0 ? 1 : 3, chars = group == 0 ? 2 : 4;
                // Group 0 takes hex digits 0 and 1. Group g from 1 upward takes the six starting
                // at 2 + (g − 1) × 6, so group 5 ends exactly at digit 32.
                int value = Convert.ToInt32(hex.Substring(group == 0 ? 0 : 2 + (group - 1) * 6, bytes * 2), 16);
                // Fills from the right: each step writes value % 64 and then divides by 64,
                // leaving the higher digits for the positions to the left.
                for (int i = chars - 1; i >= 0; i--)
                {
                    result[index + i] = mBase64[value % 64];
                    value /= 64;
                }
                index += chars;
            }
            return new string(result);
        }
        /// <summary>
        /// Guid.Empty when the text is not a 22 character IFC GlobalId.
        /// </summary>
        internal static Guid DecodeGuid(string globalId)
        {
            // Null, the wrong length, or any character outside the alphabet gives Guid.Empty
            // before any decoding.
            if (globalId == null || globalId.Length != 22 || globalId.Any(c => mBase64.IndexOf(c) < 0))
                return Guid.Empty;
            string hex = "";
            for (int group = 0, index = 0; group < 6; group++)
            {
                int chars = group == 0 ? 2 : 4, value = 0;
                for (int i = 0; i < chars; i++)
                    value = value * 64 + mBase64.IndexOf(globalId[index + i]);
                // Groups are written back as 2 and 6 hex digits. Four characters never exceed
                // 0xffffff, but the first two can reach 4095, which needs three hex digits.
                hex += value.ToString(group == 0 ? "x2" : "x6");
                index += chars;
            }
            // A first pair worth more than 255 (for example two copies of the last digit, giving
            // 4095) makes the text 33 hex digits long. That case returns Guid.Empty instead of
            // throwing in the Guid constructor.
            return hex.Length == 32 ? new Guid(hex) : Guid.Empty;
        }

        /// <summary>
        /// The release and the duplicate options under which items are converted.
        /// </summary>
        public class RootContext
        {
            /// <summary>
            /// Set only by the internal constructor. Every item converted under one context sees
            /// the same release and the same duplicate options.
            /// </summary>
            internal ReleaseVersion mRelease;
            internal DuplicateOptions mOptions;
            internal RootContext(ReleaseVersion release, DuplicateOptions options) { mRelease = release; mOptions = options; }
        }

        protected override string BuildStringSTEP(ReleaseVersion release)
        {
            // Writes the four root attributes in STEP order: GlobalId, owner history link, name,
            // description. The name goes through the virtual Name property, so a subclass that
            // overrides it changes what is written.
            return ParserSTEP.StringToString(mGlobalId) + "," + ParserSTEP.LinkToString(mOwnerHistory) + "," + ParserSTEP.StringToString(Name) + "," + ParserSTEP.StringToString(mDescription);
        }
        internal override void ReadStepAttributes(string str, ref int pos, ReleaseVersion release, int len, ConcurrentDictionary<int, BaseClassIfc> dictionary)
        {
            // Each Strip call moves pos past one field, so these four reads must stay in the same
            // order that BuildStringSTEP writes them.
            base.ReadStepAttributes(str, ref pos, release, len, dictionary);
            mGlobalId = ParserSTEP.StripString(str, ref pos, len) ?? "";
            mOwnerHistory = Lookup<IfcOwnerHistory>(dictionary, ParserSTEP.StripLink(str, ref pos, len));
            mName = ParserSTEP.StripString(str, ref pos, len);
            mDescription = ParserSTEP.StripString(str, ref pos, len);
        }
        internal override void ParseXml(XmlElement xml)
        {
            base.ParseXml(xml);
            // When the lookup gives no GlobalId, the value set at construction is kept. Owner
            // history, name and description take whatever the lookups return.
            mGlobalId = xmlAttribute(xml, "GlobalId") ?? mGlobalId;
            mOwnerHistory = xmlLink<IfcOwnerHistory>(xml, "OwnerHistory");
            mName = xmlAttribute(xml, "Name");
            mDescription = xmlAttribute(xml, "Description");
        }
        internal override void WriteXml(XmlElement xml, BaseClassIfc host, Dictionary<string, XmlElement> processed)
        {
            base.WriteXml(xml, host, processed);
            // GlobalId is always written. Name and description are written only when set, so a
            // null stays absent in the output.
            xml.SetAttribute("GlobalId", mGlobalId);
            setXmlLink(xml, "OwnerHistory", mOwnerHistory, processed);
            if (mName != null)
                xml.SetAttribute("Name", mName);
            if (mDescription != null)
                xml.SetAttribute("Description", mDescription);
        }
        internal override void ParseJSON(JObject obj)
        {
            base.ParseJSON(obj);
            // Same rule as the XML reader: a missing globalId keeps the current one.
            mGlobalId = jsonString(obj, "globalId") ?? mGlobalId;
            mOwnerHistory = jsonLink<IfcOwnerHistory>(obj, "ownerHistory");
            mName = jsonString(obj, "name");
            mDescription = jsonString(obj, "description");
        }
        protected override void setJSON(JObject obj, BaseClassIfc host, SetJsonOptions options)
        {
            base.setJSON(obj, host, options);
            obj["globalId"] = mGlobalId;
            // The owner history is embedded through its own getJson, with this root passed as
            // host.
            if (mOwnerHistory != null)
                obj["ownerHistory"] = mOwnerHistory.getJson(this, options);
            if (mName != null)
                obj["name"] = mName;
            if (mDescription != null)
                obj["description"] = mDescription;
        }
    }

    /// <summary>
    /// The people, organisation and application links are not kept and are written unset.
    /// </summary>
    [Serializable]
    public class IfcOwnerHistory : BaseClassIfc
    {
        internal IfcChangeActionEnum mChangeAction = IfcChangeActionEnum.NOTDEFINED;
        /// <summary>
        /// Both dates are whole seconds since the Unix epoch in UTC; 0 means not set.
        /// </summary>
        internal int mLastModifiedDate = 0, mCreationDate = 0;
        public IfcChangeActionEnum ChangeAction { get { return mChangeAction; } set { mChangeAction = value; } }
        internal IfcOwnerHistory() : base() { }
        internal IfcOwnerHistory(DatabaseIfc db, IfcOwnerHistory h, DuplicateOptions options) : base(db, h)
        {
            mChangeAction = h.mChangeAction;
            mLastModifiedDate = h.mLastModifiedDate;
            mCreationDate = h.mCreationDate;
        }
        internal IfcOwnerHistory(DatabaseIfc db, IfcChangeActionEnum changeAction, DateTime date) : base(db)
        {
            mChangeAction = changeAction;
            // Local times are converted to UTC first, and both dates start equal. The cast drops
            // fractions, so a time 90.7 seconds after the epoch stores 90 in both fields.
            mCreationDate = mLastModifiedDate = (int)(date.ToUniversalTime() - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
        }
        protected override string BuildStringSTEP(ReleaseVersion release)
        {
            IfcChangeActionEnum action = mChangeAction;
            // From IFC4 the two combined actions are written as MODIFIED; earlier releases write
            // them as they are.
            if (release >= ReleaseVersion.IFC4 && (action == IfcChangeActionEnum.MODIFIEDADDED || action == IfcChangeActionEnum.MODIFIEDDELETED))
                action = IfcChangeActionEnum.MODIFIED;
            // The three fields before the change action and the two before the creation date are
            // always written unset. The last modified date is also unset for ADDED. Example: an
            // ADDED history created at second 1000 writes $,$,$, then the action, then $,$,$,1000.
            return "$,$,$," + EnumToString(action, release >= ReleaseVersion.IFC4) + "," + (mChangeAction == IfcChangeActionEnum.ADDED ? "$" : mLastModifiedDate.ToString()) + ",$,$," + mCreationDate;
        }
        internal override void ReadStepAttributes(string str, ref int pos, ReleaseVersion release, int len, ConcurrentDictionary<int, BaseClassIfc> dictionary)
        {
            base.ReadStepAttributes(str, ref pos, release, len, dictionary);
            // Skips the three unset fields before the change action, so that the later reads line
            // up with their fields.
            ParserSTEP.StripField(str, ref pos, len);
            ParserSTEP.StripField(str, ref pos, len);
            ParserSTEP.StripField(str, ref pos, len);
            mChangeAction = ParseEnum(ParserSTEP.StripField(str, ref pos, len), IfcChangeActionEnum.NOTDEFINED);
            mLastModifiedDate = ParserSTEP.StripInt(str, ref pos, len);
            // Skips the two fields between the two dates.
            ParserSTEP.StripField(str, ref pos, len);
            ParserSTEP.StripField(str, ref pos, len);
            mCreationDate = ParserSTEP.StripInt(str, ref pos, len);
            // A last modified date that reads as 0 takes the creation date, so after a STEP read
            // both dates are set whenever the creation date is.
            if (mLastModifiedDate == 0)
                mLastModifiedDate = mCreationDate;
        }
        internal override void ParseXml(XmlElement xml)
        {
            base.ParseXml(xml);
            setValues(xmlAttribute(xml, "ChangeAction"), xmlAttribute(xml, "LastModifiedDate"), xmlAttribute(xml, "CreationDate"));
        }
        internal override void WriteXml(XmlElement xml, BaseClassIfc host, Dictionary<string, XmlElement> processed)
        {
            base.WriteXml(xml, host, processed);
            // XML stores the change action in lower case, while JSON below keeps the enum name as
            // it is.
            xml.SetAttribute("ChangeAction", mChangeAction.ToString().ToLower());
            xml.SetAttribute("LastModifiedDate", mLastModifiedDate.ToString());
            xml.SetAttribute("CreationDate", mCreationDate.ToString());
        }
        internal override void ParseJSON(JObject obj)
        {
            base.ParseJSON(obj);
            setValues(jsonString(obj, "changeAction"), jsonString(obj, "lastModifiedDate"), jsonString(obj, "creationDate"));
        }
        protected override void setJSON(JObject obj, BaseClassIfc host, SetJsonOptions options)
        {
            base.setJSON(obj, host, options);
            obj["changeAction"] = mChangeAction.ToString();
            obj["lastModifiedDate"] = mLastModifiedDate;
            obj["creationDate"] = mCreationDate;
        }
        private void setValues(string changeAction, string lastModified, string creation)
        {
            // int.TryParse leaves a date at 0 when its text is null or not a number. Unlike the
            // STEP reader, a 0 last modified date is not replaced by the creation date here.
            mChangeAction = ParseEnum(changeAction ?? "", IfcChangeActionEnum.NOTDEFINED);
            int.TryParse(lastModified, out mLastModifiedDate);
            int.TryParse(creation, out mCreationDate);
        }
    }

    [Serializable]
    public abstract class IfcObjectDefinition : IfcRoot
    {
        /// <summary>
        /// These inverse lists hold the relationships that name this object, and the relationship
        /// classes keep them in step. mDecomposes is the one aggregation in which this object is a
        /// part.
        /// </summary>
        internal List<IfcRelAssociates> mHasAssociations = new List<IfcRelAssociates>();
        internal List<IfcRelDefines> mIsDefinedBy = new List<IfcRelDefines>();
        internal List<IfcRelAggregates> mIsDecomposedBy = new List<IfcRelAggregates>();
        internal IfcRelAggregates mDecomposes = null;
        protected IfcObjectDefinition() : base() { }
        protected IfcObjectDefinition(DatabaseIfc db) : base(db) { }
        protected IfcObjectDefinition(DatabaseIfc db, IfcObjectDefinition e, DuplicateOptions options) : base(db, e, options) { }

        internal void AddAggregated(IfcObjectDefinition part)
        {
            // A part belongs to one aggregation at a time, so it leaves its current one first.
            if (part.mDecomposes != null)
                part.mDecomposes.mRelatedObjects.Remove(part);
            // Parts join the first aggregation this object already leads. Only when there is none
            // is a new relationship made, and its constructor links both sides.
            IfcRelAggregates aggregates = mIsDecomposedBy.FirstOrDefault();
            if (aggregates == null)
                new IfcRelAggregates(this, part);
            else
            {
                aggregates.mRelatedObjects.Add(part);
                part.mDecomposes = aggregates;
            }
        }
        /// <summary>
        /// Leaves the relationships it takes part in; with children its aggregated parts go too.
        /// </summary>
        protected override bool DisposeWorker(bool children)
        {
            // Removes this object from every relationship that lists it. Among the definitions
            // only property relationships are handled here; the type relationship is left by
            // IfcObject.
            if (mDecomposes != null)
                mDecomposes.mRelatedObjects.Remove(this);
            foreach (IfcRelAssociates associates in mHasAssociations)
                associates.mRelatedObjects.Remove(this);
            foreach (IfcRelDefinesByProperties definition in mIsDefinedBy.OfType<IfcRelDefinesByProperties>())
                definition.mRelatedObjects.Remove(this);
            // Parts are disposed from a copy of the list, because each part's own dispose removes
            // it from this same list, which would break the enumeration.
            if (children)
                foreach (IfcRelAggregates aggregates in mIsDecomposedBy)
                    foreach (IfcObjectDefinition part in aggregates.mRelatedObjects.ToList())
                        part.Dispose(true);
            return base.DisposeWorker(children);
        }
        protected override List<T> Extract<T>(Type type)
        {
            // Adds what each defining relationship yields to what the base class finds.
            List<T> result = base.Extract<T>(type);
            foreach (IfcRelDefines definition in mIsDefinedBy)
                result.AddRange(definition.Extract<T>());
            return result;
        }
    }

    [Serializable]
    public abstract class IfcObject : IfcObjectDefinition
    {
        internal string mObjectType = null;
        /// <summary>
        /// The single type relationship this object belongs to; RelatingType reads through it.
        /// </summary>
        internal IfcRelDefinesByType mIsTypedBy = null;
        public string ObjectType { get { return mObjectType; } set { mObjectType = value; } }
        public IfcTypeObject RelatingType { get { return mIsTypedBy == null ? null : mIsTypedBy.mRelatingType; } }
        protected IfcObject() : base() { }
        protected IfcObject(DatabaseIfc db) : base(db) { }
        protected IfcObject(DatabaseIfc db, IfcObject e, DuplicateOptions options) : base(db, e, options)
        {
            // After the object type is copied, a copy into another database gets a type only with
            // DuplicateDownstream, and then as a duplicate in that database. Otherwise the copy
            // has no type.
            mObjectType = e.mObjectType;
            // A copy within the same database shares the type.
            if (e.RelatingType != null && (e.mDatabase == db || options.DuplicateDownstream))
                setRelatingType(e.mDatabase == db ? e.RelatingType : db.Factory.Duplicate(e.RelatingType, options));
        }

        /// <summary>
        /// Each type keeps one relationship that all its occurrences join.
        /// </summary>
        public void setRelatingType(IfcTypeObject type)
        {
            // Null and the current type are both ignored, so passing null never clears a type.
            if (type == null || RelatingType == type)
                return;
            // Leaves the old type's relationship before joining the new one, so the object is
            // listed under one type only.
            if (mIsTypedBy != null)
                mIsTypedBy.mRelatedObjects.Remove(this);
            // The first occurrence of a type creates its relationship, which registers itself on
            // both sides; later occurrences join that same one.
            if (type.mObjectTypeOf == null)
                new IfcRelDefinesByType(this, type);
            else
            {
                type.mObjectTypeOf.mRelatedObjects.Add(this);
                mIsTypedBy = type.mObjectTypeOf;
            }
        }

        protected override bool DisposeWorker(bool children)
        {
            // Leaves the type relationship before the base class handles the remaining
            // relationships.
            if (mIsTypedBy != null)
                mIsTypedBy.mRelatedObjects.Remove(this);
            return base.DisposeWorker(children);
        }
        /// <summary>
        /// ObjectType follows the four root attributes.
        /// </summary>
        protected override string BuildStringSTEP(ReleaseVersion release) { return base.BuildStringSTEP(release) + "," + ParserSTEP.StringToString(mObjectType); }
        internal override void ReadStepAttributes(string str, ref int pos, ReleaseVersion release, int len, ConcurrentDictionary<int, BaseClassIfc> dictionary)
        {
            base.ReadStepAttributes(str, ref pos, release, len, dictionary);
            mObjectType = ParserSTEP.StripString(str, ref pos, len);
        }
        internal override void ParseXml(XmlElement xml)
        {
            base.ParseXml(xml);
            mObjectType = xmlAttribute(xml, "ObjectType");
        }
        internal override void WriteXml(XmlElement xml, BaseClassIfc host, Dictionary<string, XmlElement> processed)
        {
            base.WriteXml(xml, host, processed);
            if (mObjectType != null)
                xml.SetAttribute("ObjectType", mObjectType);
        }
        internal override void ParseJSON(JObject obj)
        {
            base.ParseJSON(obj);
            mObjectType = jsonString(obj, "objectType");
        }
        protected override void setJSON(JObject obj, BaseClassIfc host, SetJsonOptions options)
        {
            base.setJSON(obj, host, options);
            if (mObjectType != null)
                obj["objectType"] = mObjectType;
        }
    }

    [Serializable]
    public abstract class IfcTypeObject : IfcObjectDefinition
    {
        internal string mApplicableOccurrence = null;
        /// <summary>
        /// The single type relationship that setRelatingType reuses for every occurrence of this
        /// type.
        /// </summary>
        internal IfcRelDefinesByType mObjectTypeOf = null;
        protected IfcTypeObject() : base() { }
        protected IfcTypeObject(DatabaseIfc db) : base(db) { }
        protected IfcTypeObject(DatabaseIfc db, IfcTypeObject e, DuplicateOptions options) : base(db, e, options) { mApplicableOccurrence = e.mApplicableOccurrence; }
        /// <summary>
        /// The attribute after ApplicableOccurrence is always written unset and is skipped on read.
        /// </summary>
        protected override string BuildStringSTEP(ReleaseVersion release) { return base.BuildStringSTEP(release) + "," + ParserSTEP.StringToString(mApplicableOccurrence) + ",$"; }
        internal override void ReadStepAttributes(string str, ref int pos, ReleaseVersion release, int len, ConcurrentDictionary<int, BaseClassIfc> dictionary)
        {
            base.ReadStepAttributes(str, ref pos, release, len, dictionary);
            mApplicableOccurrence = ParserSTEP.StripString(str, ref pos, len);
            ParserSTEP.StripField(str, ref pos, len);
        }
    }

    [Serializable]
    public abstract class IfcTypeProduct : IfcTypeObject
    {
        internal string mTag = null;
        public string Tag { get { return mTag; } set { mTag = value; } }
        protected IfcTypeProduct() : base() { }
        protected IfcTypeProduct(DatabaseIfc db) : base(db) { }
        protected IfcTypeProduct(DatabaseIfc db, IfcTypeProduct e, DuplicateOptions options) : base(db, e, options) { mTag = e.mTag; }

        /// <summary>
        /// The profile set associated with this type, directly or through a usage; null if none.
        /// </summary>
        public IfcMaterialProfileSet getMaterialProfileSet()
        {
            // Returns the first material association that yields a profile set, either the set
            // itself or the set a usage points to. A usage without a set is passed over and the
            // search continues.
            foreach (IfcRelAssociatesMaterial associates in mHasAssociations.OfType<IfcRelAssociatesMaterial>())
            {
                if (associates.RelatingMaterial is IfcMaterialProfileSet set)
                    return set;
                if (associates.RelatingMaterial is IfcMaterialProfileSetUsage usage && usage.ForProfileSet != null)
                    return usage.ForProfileSet;
            }
            return null;
        }
        /// <summary>
        /// Here too, the attribute before Tag is always written unset and is skipped on read.
        /// </summary>
        protected override string BuildStringSTEP(ReleaseVersion release) { return base.BuildStringSTEP(release) + ",$," + ParserSTEP.StringToString(mTag); }
        internal override void ReadStepAttributes(string str, ref int pos, ReleaseVersion release, int len, ConcurrentDictionary<int, BaseClassIfc> dictionary)
        {
            base.ReadStepAttributes(str, ref pos, release, len, dictionary);
            ParserSTEP.StripField(str, ref pos, len);
            mTag = ParserSTEP.StripString(str, ref pos, len);
        }
    }

    [Serializable]
    public abstract class IfcElementType : IfcTypeProduct
    {
        internal string mElementType = null;
        public string ElementType { get { return mElementType; } set { mElementType = value; } }
        protected IfcElementType() : base() { }
        protected IfcElementType(DatabaseIfc db) : base(db) { }
        protected IfcElementType(DatabaseIfc db, IfcElementType e, DuplicateOptions options) : base(db, e, options) { mElementType = e.mElementType; }
        /// <summary>
        /// The predefined type of the subtype as text, for the XML and JSON forms.
        /// </summary>
        protected virtual string PredefinedTypeText { get { return null; } set { } }
        /// <summary>
        /// ElementType follows the type product attributes.
        /// </summary>
        protected override string BuildStringSTEP(ReleaseVersion release) { return base.BuildStringSTEP(release) + "," + ParserSTEP.StringToString(mElementType); }
        internal override void ReadStepAttributes(string str, ref int pos, ReleaseVersion release, int len, ConcurrentDictionary<int, BaseClassIfc> dictionary)
        {
            base.ReadStepAttributes(str, ref pos, release, len, dictionary);
            mElementType = ParserSTEP.StripString(str, ref pos, len);
        }
        internal override void ParseXml(XmlElement xml)
        {
            base.ParseXml(xml);
            mElementType = xmlAttribute(xml, "ElementType");
            // A missing attribute is passed on as the empty string, never null, so a subtype
            // always receives text to parse.
            PredefinedTypeText = xmlAttribute(xml, "PredefinedType") ?? "";
        }
        internal override void WriteXml(XmlElement xml, BaseClassIfc host, Dictionary<string, XmlElement> processed)
        {
            base.WriteXml(xml, host, processed);
            if (mElementType != null)
                xml.SetAttribute("ElementType", mElementType);
            // Written only when the subtype supplies a value; the default null writes nothing.
            if (PredefinedTypeText != null)
                xml.SetAttribute("PredefinedType", PredefinedTypeText.ToLower());
        }
        internal override void ParseJSON(JObject obj)
        {
            base.ParseJSON(obj);
            mElementType = jsonString(obj, "elementType");
            PredefinedTypeText = jsonString(obj, "predefinedType") ?? "";
        }
        protected override void setJSON(JObject obj, BaseClassIfc host, SetJsonOptions options)
        {
            base.setJSON(obj, host, options);
            if (mElementType != null)
                obj["elementType"] = mElementType;
            if (PredefinedTypeText != null)
                obj["predefinedType"] = PredefinedTypeText;
        }
    }

    [Serializable]
    public class IfcRelAggregates : IfcRelationship
    {
        /// <summary>
        /// The whole and its parts. Parts point back through mDecomposes, and the whole lists this
        /// relationship in mIsDecomposedBy.
        /// </summary>
        internal IfcObjectDefinition mRelatingObject = null;
        internal List<IfcObjectDefinition> mRelatedObjects = new List<IfcObjectDefinition>();
        public IfcObjectDefinition RelatingObject { get { return mRelatingObject; } }
        public List<IfcObjectDefinition> RelatedObjects { get { return mRelatedObjects; } }
        internal IfcRelAggregates() : base() { }
        /// <summary>
        /// Sets all four links at once, so the new relationship is reachable from both the whole
        /// and its first part.
        /// </summary>
        internal IfcRelAggregates(IfcObjectDefinition relating, IfcObjectDefinition related) : base(relating.Database)
        {
            mRelatingObject = relating;
            relating.mIsDecomposedBy.Add(this);
            mRelatedObjects.Add(related);
            related.mDecomposes = this;
        }
        protected override string BuildStringSTEP(ReleaseVersion release)
        {
            // A relationship left with no parts, for example after every part is disposed or moved
            // elsewhere by AddAggregated, writes empty text.
            return mRelatedObjects.Count == 0 ? "" : base.BuildStringSTEP(release) + "," + ParserSTEP.LinkToString(mRelatingObject) + "," + ParserSTEP.ListLinksToString(mRelatedObjects);
        }
        internal override void ReadStepAttributes(string str, ref int pos, ReleaseVersion release, int len, ConcurrentDictionary<int, BaseClassIfc> dictionary)
        {
            base.ReadStepAttributes(str, ref pos, release, len, dictionary);
            // STEP order is the whole first, then the parts list, each resolved by id through the
            // dictionary.
            IfcObjectDefinition relating = Lookup<IfcObjectDefinition>(dictionary, ParserSTEP.StripLink(str, ref pos, len));
            setRelated(relating, Lookup<IfcObjectDefinition>(dictionary, ParserSTEP.StripListLink(str, ref pos, len)));
        }
        internal override void ParseXml(XmlElement xml)
        {
            base.ParseXml(xml);
            setRelated(xmlLink<IfcObjectDefinition>(xml, "RelatingObject"), xmlLinks<IfcObjectDefinition>(xml, "RelatedObjects"));
        }
        internal override void WriteXml(XmlElement xml, BaseClassIfc host, Dictionary<string, XmlElement> processed)
        {
            base.WriteXml(xml, host, processed);
            setXmlLink(xml, "RelatingObject", mRelatingObject, processed);
            setXmlLinks(xml, "RelatedObjects", mRelatedObjects, processed);
        }
        internal override void ParseJSON(JObject obj)
        {
            base.ParseJSON(obj);
            setRelated(jsonLink<IfcObjectDefinition>(obj, "relatingObject"), jsonLinks<IfcObjectDefinition>(obj, "relatedObjects"));
        }
        protected override void setJSON(JObject obj, BaseClassIfc host, SetJsonOptions options)
        {
            base.setJSON(obj, host, options);
            // Related lists are always written, as an empty array when there are no members.
            // Single links are written only when set.
            if (mRelatingObject != null)
                obj["relatingObject"] = mRelatingObject.getJson(this, options);
            obj["relatedObjects"] = jsonArray(mRelatedObjects, this, options);
        }
        /// <summary>
        /// Uses the given list itself as the parts list and points every part back here. A null
        /// whole is accepted and left unlinked. The whole gets this relationship appended even if
        /// it already leads another aggregation.
        /// </summary>
        private void setRelated(IfcObjectDefinition relating, List<IfcObjectDefinition> related)
        {
            mRelatingObject = relating;
            if (relating != null)
                relating.mIsDecomposedBy.Add(this);
            mRelatedObjects = related;
            foreach (IfcObjectDefinition o in related)
                o.mDecomposes = this;
        }
    }

    [Serializable]
    public class IfcRelContainedInSpatialStructure : IfcRelConnects
    {
        internal List<IfcProduct> mRelatedElements = new List<IfcProduct>();
        internal IfcSpatialStructureElement mRelatingStructure = null;
        public List<IfcProduct> RelatedElements { get { return mRelatedElements; } }
        public IfcSpatialStructureElement RelatingStructure { get { return mRelatingStructure; } }
        internal IfcRelContainedInSpatialStructure() : base() { }
        /// <summary>
        /// Registers on the structure with an empty element list, so nothing is written until
        /// elements are added.
        /// </summary>
        internal IfcRelContainedInSpatialStructure(IfcSpatialStructureElement structure) : base(structure.Database)
        {
            mRelatingStructure = structure;
            structure.mContainsElements.Add(this);
        }
        protected override string BuildStringSTEP(ReleaseVersion release)
        {
            // STEP order here is the elements first and then the structure, the reverse of the
            // aggregation's order.
            return mRelatedElements.Count == 0 ? "" : base.BuildStringSTEP(release) + "," + ParserSTEP.ListLinksToString(mRelatedElements) + "," + ParserSTEP.LinkToString(mRelatingStructure);
        }
        internal override void ReadStepAttributes(string str, ref int pos, ReleaseVersion release, int len, ConcurrentDictionary<int, BaseClassIfc> dictionary)
        {
            base.ReadStepAttributes(str, ref pos, release, len, dictionary);
            List<IfcProduct> related = Lookup<IfcProduct>(dictionary, ParserSTEP.StripListLink(str, ref pos, len));
            setRelated(related, Lookup<IfcSpatialStructureElement>(dictionary, ParserSTEP.StripLink(str, ref pos, len)));
        }
        internal override void ParseXml(XmlElement xml)
        {
            base.ParseXml(xml);
            setRelated(xmlLinks<IfcProduct>(xml, "RelatedElements"), xmlLink<IfcSpatialStructureElement>(xml, "RelatingStructure"));
        }
        internal override void WriteXml(XmlElement xml, BaseClassIfc host, Dictionary<string, XmlElement> processed)
        {
            base.WriteXml(xml, host, processed);
            setXmlLinks(xml, "RelatedElements", mRelatedElements, processed);
            setXmlLink(xml, "RelatingStructure", mRelatingStructure, processed);
        }
        internal override void ParseJSON(JObject obj)
        {
            base.ParseJSON(obj);
            setRelated(jsonLinks<IfcProduct>(obj, "relatedElements"), jsonLink<IfcSpatialStructureElement>(obj, "relatingStructure"));
        }
        protected override void setJSON(JObject obj, BaseClassIfc host, SetJsonOptions options)
        {
            base.setJSON(obj, host, options);
            obj["relatedElements"] = jsonArray(mRelatedElements, this, options);
            if (mRelatingStructure != null)
                obj["relatingStructure"] = mRelatingStructure.getJson(this, options);
        }
        private void setRelated(List<IfcProduct> related, IfcSpatialStructureElement relating)
        {
            // The list passed in becomes the element list, and each product records this
            // relationship as its container, replacing any earlier one.
            mRelatedElements = related;
            foreach (IfcProduct product in related)
                product.mContainedInStructure = this;
            mRelatingStructure = relating;
            if (relating != null)
                relating.mContainsElements.Add(this);
        }
    }

    [Serializable]
    public class IfcRelDefinesByType : IfcRelDefines
    {
        internal List<IfcObject> mRelatedObjects = new List<IfcObject>();
        internal IfcTypeObject mRelatingType = null;
        public List<IfcObject> RelatedObjects { get { return mRelatedObjects; } }
        public IfcTypeObject RelatingType { get { return mRelatingType; } }
        internal IfcRelDefinesByType() : base() { }
        /// <summary>
        /// Sets both sides: the first occurrence points to this relationship, and the type keeps it
        /// as its single relationship.
        /// </summary>
        internal IfcRelDefinesByType(IfcObject related, IfcTypeObject relating) : base(relating.Database)
        {
            mRelatedObjects.Add(related);
            related.mIsTypedBy = this;
            mRelatingType = relating;
            relating.mObjectTypeOf = this;
        }
        protected override string BuildStringSTEP(ReleaseVersion release)
        {
            // Occurrences come before the type in STEP order. With no occurrences, nothing is
            // written.
            return mRelatedObjects.Count == 0 ? "" : base.BuildStringSTEP(release) + "," + ParserSTEP.ListLinksToString(mRelatedObjects) + "," + ParserSTEP.LinkToString(mRelatingType);
        }
        internal override void ReadStepAttributes(string str, ref int pos, ReleaseVersion release, int len, ConcurrentDictionary<int, BaseClassIfc> dictionary)
        {
            base.ReadStepAttributes(str, ref pos, release, len, dictionary);
            List<IfcObject> related = Lookup<IfcObject>(dictionary, ParserSTEP.StripListLink(str, ref pos, len));
            setRelated(related, Lookup<IfcTypeObject>(dictionary, ParserSTEP.StripLink(str, ref pos, len)));
        }
        internal override void ParseXml(XmlElement xml)
        {
            base.ParseXml(xml);
            setRelated(xmlLinks<IfcObject>(xml, "RelatedObjects"), xmlLink<IfcTypeObject>(xml, "RelatingType"));
        }
        internal override void WriteXml(XmlElement xml, BaseClassIfc host, Dictionary<string, XmlElement> processed)
        {
            base.WriteXml(xml, host, processed);
            setXmlLinks(xml, "RelatedObjects", mRelatedObjects, processed);
            setXmlLink(xml, "RelatingType", mRelatingType, processed);
        }
        internal override void ParseJSON(JObject obj)
        {
            base.ParseJSON(obj);
            setRelated(jsonLinks<IfcObject>(obj, "relatedObjects"), jsonLink<IfcTypeObject>(obj, "relatingType"));
        }
        protected override void setJSON(JObject obj, BaseClassIfc host, SetJsonOptions options)
        {
            base.setJSON(obj, host, options);
            obj["relatedObjects"] = jsonArray(mRelatedObjects, this, options);
            if (mRelatingType != null)
                obj["relatingType"] = mRelatingType.getJson(this, options);
        }
        private void setRelated(List<IfcObject> related, IfcTypeObject relating)
        {
            mRelatedObjects = related;
            foreach (IfcObject o in related)
                o.mIsTypedBy = this;
            // The type's mObjectTypeOf is overwritten. If several relationships that are read name
            // the same type, the last one read is the one setRelatingType reuses.
            mRelatingType = relating;
            if (relating != null)
                relating.mObjectTypeOf = this;
        }
    }

    /// <summary>
    /// Exists from IFC4; nothing is written for earlier releases.
    /// </summary>
    [Serializable]
    public class IfcRelDeclares : IfcRelationship
    {
        internal IfcObjectDefinition mRelatingContext = null;
        internal List<IfcObjectDefinition> mRelatedDefinitions = new List<IfcObjectDefinition>();
        public IfcObjectDefinition RelatingContext { get { return mRelatingContext; } }
        public List<IfcObjectDefinition> RelatedDefinitions { get { return mRelatedDefinitions; } }
        internal IfcRelDeclares() : base() { }
        /// <summary>
        /// Starts with no definitions, so it writes nothing until some are added. The context gets
        /// no back link from this constructor.
        /// </summary>
        internal IfcRelDeclares(IfcObjectDefinition context) : base(context.Database) { mRelatingContext = context; }
        protected override string BuildStringSTEP(ReleaseVersion release)
        {
            // Before IFC4, or with no definitions, the entity writes empty text.
            if (release < ReleaseVersion.IFC4 || mRelatedDefinitions.Count == 0)
                return "";
            return base.BuildStringSTEP(release) + "," + ParserSTEP.LinkToString(mRelatingContext) + "," + ParserSTEP.ListLinksToString(mRelatedDefinitions);
        }
        internal override void ReadStepAttributes(string str, ref int pos, ReleaseVersion release, int len, ConcurrentDictionary<int, BaseClassIfc> dictionary)
        {
            base.ReadStepAttributes(str, ref pos, release, len, dictionary);
            IfcObjectDefinition relating = Lookup<IfcObjectDefinition>(dictionary, ParserSTEP.StripLink(str, ref pos, len));
            setRelated(relating, Lookup<IfcObjectDefinition>(dictionary, ParserSTEP.StripListLink(str, ref pos, len)));
        }
        internal override void ParseXml(XmlElement xml)
        {
            base.ParseXml(xml);
            setRelated(xmlLink<IfcObjectDefinition>(xml, "RelatingContext"), xmlLinks<IfcObjectDefinition>(xml, "RelatedDefinitions"));
        }
        internal override void WriteXml(XmlElement xml, BaseClassIfc host, Dictionary<string, XmlElement> processed)
        {
            base.WriteXml(xml, host, processed);
            setXmlLink(xml, "RelatingContext", mRelatingContext, processed);
            setXmlLinks(xml, "RelatedDefinitions", mRelatedDefinitions, processed);
        }
        internal override void ParseJSON(JObject obj)
        {
            base.ParseJSON(obj);
            setRelated(jsonLink<IfcObjectDefinition>(obj, "relatingContext"), jsonLinks<IfcObjectDefinition>(obj, "relatedDefinitions"));
        }
        protected override void setJSON(JObject obj, BaseClassIfc host, SetJsonOptions options)
        {
            base.setJSON(obj, host, options);
            if (mRelatingContext != null)
                obj["relatingContext"] = mRelatingContext.getJson(this, options);
            obj["relatedDefinitions"] = jsonArray(mRelatedDefinitions, this, options);
        }
        private void setRelated(IfcObjectDefinition relating, List<IfcObjectDefinition> related)
        {
            mRelatingContext = relating;
            mRelatedDefinitions = related;
            // Only a project keeps a back link to its declaring relationship; the declared
            // definitions get none.
            if (relating is IfcProject project)
                project.mDeclares = this;
        }
    }
}
