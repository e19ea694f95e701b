/*
 * Represents a building element part type whose predefined type is checked by validPredefinedType
 * on every assignment through the property, against the database release or IFC4X3 when there is
 * no database. The copy constructor and the named constructor both assign through that setter.
 * STEP output appends the value as an enumeration for every release, and reading consumes exactly
 * one field and parses it only when it starts with a dot.
 */
using System;
using System.Collections.Concurrent;
using ZenviNia.STEP;

namespace ZenviNia.Ifc
{
    [Serializable]
    public class IfcBuildingElementPartType : IfcElementComponentType
    {
        /// <summary>
        /// Reading STEP writes this field directly, so parsed values skip the setter's validation.
        /// </summary>
        private IfcBuildingElementPartTypeEnum mPredefinedType;
        public IfcBuildingElementPartTypeEnum PredefinedType { get { return mPredefinedType; } set { mPredefinedType = validPredefinedType(value, (Database == null ? ReleaseVersion.IFC4X3 : Database.Release)); } }
        internal IfcBuildingElementPartType() : base() { }
        internal IfcBuildingElementPartType(DatabaseIfc db, IfcBuildingElementPartType e, DuplicateOptions options) : base(db, e, options) { PredefinedType = e.PredefinedType; }
        public IfcBuildingElementPartType(DatabaseIfc db, string name, IfcBuildingElementPartTypeEnum type) : base(db)
        { Name = name; PredefinedType = type; }
        /// <summary>
        /// Always written, NOTDEFINED included, for every release.
        /// </summary>
        protected override string BuildStringSTEP(ReleaseVersion release) { return base.BuildStringSTEP(release) + ",." + mPredefinedType.ToString() + "."; }
        internal override void ReadStepAttributes(string str, ref int ipos, ReleaseVersion release, int len, ConcurrentDictionary<int, BaseClassIfc> d)
        {
            base.ReadStepAttributes(str, ref ipos, release, len, d);
            // Read for every release, unlike the element part.
            string field = ParserSTEP.StripField(str, ref ipos, len);
            // A field not starting with "." such as $ leaves the current value. An unparsable
            // enumeration name makes TryParse reset it to the enum's default.
            if (field.StartsWith("."))
                Enum.TryParse<IfcBuildingElementPartTypeEnum>(field.Replace(".", ""), true, out mPredefinedType);
        }
    }
}
