/*
 * Adds a predefined type to an element component and carries it through STEP reading and writing,
 * release by release. The setter checks each value against the attached database's release, or
 * against IFC4X3 when there is no database. Writing leaves the attribute out before IFC4, and
 * reading skips it for IFC2x3.
 */
using System;
using System.Collections.Concurrent;
using ZenviNia.STEP;

namespace ZenviNia.Ifc
{
    [Serializable]
    public class IfcBuildingElementPart : IfcElementComponent
    {
        private IfcBuildingElementPartTypeEnum mPredefinedType;
        public IfcBuildingElementPartTypeEnum PredefinedType { get { return mPredefinedType; } set { mPredefinedType = validPredefinedType(value, (Database == null ? ReleaseVersion.IFC4X3 : Database.Release)); } }
        internal IfcBuildingElementPart() : base() { }
        /// <summary>
        /// The copy goes through the PredefinedType setter, so the value is checked against the
        /// target database's release.
        /// </summary>
        internal IfcBuildingElementPart(DatabaseIfc db, IfcBuildingElementPart e, DuplicateOptions options) : base(db, e, options) { PredefinedType = e.PredefinedType; }
        public IfcBuildingElementPart(IfcObjectDefinition host, IfcObjectPlacement placement, IfcProductDefinitionShape representation) : base(host, placement, representation) { }

        protected override string BuildStringSTEP(ReleaseVersion release)
        {
            // Example: before IFC4 nothing is appended; from IFC4 on, NOTDEFINED becomes ",$" and
            // any other value X becomes ",.X.".
            return base.BuildStringSTEP(release) + (release < ReleaseVersion.IFC4 ? "" : (mPredefinedType == IfcBuildingElementPartTypeEnum.NOTDEFINED ? ",$" : ",." + mPredefinedType.ToString() + "."));
        }
        internal override void ReadStepAttributes(string str, ref int ipos, ReleaseVersion release, int len, ConcurrentDictionary<int, BaseClassIfc> d)
        {
            base.ReadStepAttributes(str, ref ipos, release, len, d);
            if (release != ReleaseVersion.IFC2x3)
            {
                string field = ParserSTEP.StripField(str, ref ipos, len);
                // Only an enumeration field (starting with a dot) is parsed, with the dots
                // stripped and case ignored, and it is assigned straight to the field, bypassing
                // the setter's check; if TryParse fails, its out argument leaves the enum's
                // default value.
                if (field.StartsWith("."))
                    Enum.TryParse<IfcBuildingElementPartTypeEnum>(field.Replace(".", ""), true, out mPredefinedType);
            }
        }
    }
}
