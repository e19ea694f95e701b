/*
 * Represents a generic built element whose kind is given by a predefined type, and carries that
 * type through STEP and XML. The Name override stores "NONE" in place of a null or empty name.
 * Before IFC4 only COMPLEX, ELEMENT and PARTIAL are written, in both formats; other values become
 * $ in STEP or are left out of XML. An extra constructor copies any built element into a proxy and
 * records a MODIFIED owner history for the source.
 */
using Rhino.Geometry;
using ZenviNia.Geometry;
using ZenviNia.STEP;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Xml;
using ZenviNia.Structure;

namespace ZenviNia.Ifc
{
    [Serializable]
    public class IfcBuildingElementProxy : IfcBuiltElement
    {
        private IfcBuildingElementProxyTypeEnum mPredefinedType;
        public IfcBuildingElementProxyTypeEnum PredefinedType { get { return mPredefinedType; } set { mPredefinedType = validPredefinedType(value, (Database == null ? ReleaseVersion.IFC4X3 : Database.Release)); } }
        /// <summary>
        /// A null or empty name is stored as "NONE", so this setter never passes an empty name to
        /// the base.
        /// </summary>
        public override string Name
        {
            get { return base.Name; }
            set { base.Name = (string.IsNullOrEmpty(value) ? "NONE" : value); }
        }
        internal IfcBuildingElementProxy() : base() { }
        internal IfcBuildingElementProxy(DatabaseIfc db, IfcBuildingElementProxy e, DuplicateOptions options) : base(db, e, options) { PredefinedType = e.PredefinedType; }
        /// <summary>
        /// Name is set to the text "$", which is neither null nor empty, so it is kept rather than
        /// turned into "NONE".
        /// </summary>
        public IfcBuildingElementProxy(IfcObjectDefinition host, IfcObjectPlacement p, IfcProductDefinitionShape r) : base(host, p, r) { Name = "$"; }
        public IfcBuildingElementProxy(IfcProduct host, IfcMaterialProfileSetUsage profile, IfcAxis2Placement3D placement, double length) : base(host, profile, placement, length) { }
        protected override string BuildStringSTEP(ReleaseVersion release)
        {
            string predef = mPredefinedType == IfcBuildingElementProxyTypeEnum.NOTDEFINED ? ",$" : (",." + mPredefinedType.ToString() + ".");
            // Example: release IFC2x3 with ELEMENT writes ",.ELEMENT."; with any other value it
            // writes ",$".
            if (release < ReleaseVersion.IFC4 && mPredefinedType != IfcBuildingElementProxyTypeEnum.COMPLEX && mPredefinedType != IfcBuildingElementProxyTypeEnum.ELEMENT && mPredefinedType != IfcBuildingElementProxyTypeEnum.PARTIAL)
                predef = ",$";
            return base.BuildStringSTEP(release) + predef;
        }
        internal override void ReadStepAttributes(string str, ref int ipos, ReleaseVersion release, int len, ConcurrentDictionary<int, BaseClassIfc> d)
        {
            base.ReadStepAttributes(str, ref ipos, release, len, d);
            // Unlike the part class, the field is read for every release, IFC2x3 included; a
            // failed TryParse leaves the enum's default value in mPredefinedType.
            string field = ParserSTEP.StripField(str, ref ipos, len);
            if (field.StartsWith("."))
                Enum.TryParse<IfcBuildingElementProxyTypeEnum>(field.Replace(".", ""), true, out mPredefinedType);
        }
        internal override void ParseXml(XmlElement n)
        {
            base.ParseXml(n);
             // Either attribute casing is accepted, the capitalised one first; the lower-case
             // values written below are parsed ignoring case.
             if (n.HasAttribute("PredefinedType"))
                Enum.TryParse<IfcBuildingElementProxyTypeEnum>(n.Attributes["PredefinedType"].Value, true, out mPredefinedType);
            else if(n.HasAttribute("predefinedType"))
                Enum.TryParse<IfcBuildingElementProxyTypeEnum>(n.Attributes["predefinedType"].Value, true, out mPredefinedType);
        }
        internal override void WriteXml(System.Xml.XmlElement n, BaseClassIfc b, Dictionary<string, XmlElement> xd)
        {
            base.WriteXml(n, b, xd);
			// NOTDEFINED writes no attribute at all.
			if (mPredefinedType != IfcBuildingElementProxyTypeEnum.NOTDEFINED)
			{
				// IFC4 or later writes the lower-case name under "predefinedType"; earlier
				// releases write only the three pre-IFC4 values, under "PredefinedType". ParseXml
				// reads both spellings.
				if (Database.Release >= ReleaseVersion.IFC4)
					n.SetAttribute("predefinedType", mPredefinedType.ToString().ToLower());
				else if (mPredefinedType == IfcBuildingElementProxyTypeEnum.COMPLEX || mPredefinedType == IfcBuildingElementProxyTypeEnum.ELEMENT || mPredefinedType == IfcBuildingElementProxyTypeEnum.PARTIAL)
					n.SetAttribute("PredefinedType", mPredefinedType.ToString().ToLower());
			}
		}
        /// <summary>
        /// Copies e with DuplicateDownstream enabled and an owner history marked MODIFIED for e;
        /// PredefinedType is not copied and keeps its default.
        /// </summary>
        internal IfcBuildingElementProxy(DatabaseIfc db, IfcBuiltElement e) : base(db, e, new DuplicateOptions(db.Tolerance) { OwnerHistory = db.Factory.OwnerHistory(IfcChangeActionEnum.MODIFIED, e, null), DuplicateDownstream = true })
        {
        }
    }
}
