/*
 * Ties representation items to presentation styles and groups layered items under named layers,
 * keeping a back-link on each item that points to its style or layer. IfcStyledItem sets the
 * item's mStyledByItem when the item is assigned. IfcPresentationLayerAssignment routes every
 * addition and removal through ItemSet, so the item's mLayerAssignment stays in step with the
 * list. In STEP both classes write links to their items and styles. In JSON and XML they carry
 * only their text attributes.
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
    public class IfcStyledItem : IfcRepresentationItem
    {
        /// <summary>
        /// The styled representation item; assign it through Item so the item's mStyledByItem
        /// back-link is kept.
        /// </summary>
        internal IfcRepresentationItem mItem;
        /// <summary>
        /// Order is significant: IsEquivalentTo compares styles position by position.
        /// </summary>
        internal List<BaseClassIfc> mStyles = new List<BaseClassIfc>();
        internal string mName = "";
        // Setting the item also links it back to this style.
        public IfcRepresentationItem Item
        {
            get { return mItem; }
            set
            {
                // The old item's link is cleared only if it still points here, so a link another
                // styled item has since taken over is left alone.
                if (mItem != null && mItem.mStyledByItem == this)
                    mItem.mStyledByItem = null;
                mItem = value;
                if (value != null)
                    value.mStyledByItem = this;
            }
        }
        public List<BaseClassIfc> Styles { get { return mStyles; } }
        public string Name { get { return mName; } set { mName = value; } }
        internal IfcStyledItem() : base() { }
        internal IfcStyledItem(DatabaseIfc db, IfcStyledItem s, DuplicateOptions options) : base(db, s, options)
        {
            mName = s.mName;
            // Styles are duplicated into the target database. The item is not copied here, so a
            // duplicate starts without one until Item is set.
            mStyles.AddRange(s.mStyles.ConvertAll(x => db.Factory.Duplicate(x)));
        }
        public IfcStyledItem(IfcRepresentationItem item, IEnumerable<BaseClassIfc> styles) : base(item.Database)
        {
            Item = item;
            mStyles.AddRange(styles);
        }
        internal override bool IsEquivalentTo(BaseClassIfc item, double tolerance)
        {
            IfcStyledItem s = item as IfcStyledItem;
            // string.Compare is case-sensitive, so names differing only in letter case make the
            // styled items differ.
            if (s == null || string.Compare(s.mName, mName) != 0 || s.mStyles.Count != mStyles.Count)
                return false;
            for (int i = 0; i < mStyles.Count; i++)
            {
                // A shared style reference is accepted without a deeper check. Otherwise the pair
                // must be equivalent within the tolerance, so the same styles in another order
                // fail.
                if (mStyles[i] != s.mStyles[i] && !mStyles[i].IsEquivalentTo(s.mStyles[i], tolerance))
                    return false;
            }
            return base.IsEquivalentTo(item, tolerance);
        }
        protected override string BuildStringSTEP(ReleaseVersion release)
        {
            // The attribute order here must match the order ReadStepAttributes strips them: item,
            // styles, name.
            return ParserSTEP.LinkToString(mItem) + "," + ParserSTEP.ListLinksToString(mStyles) + "," + ParserSTEP.StringToString(mName);
        }
        internal override void ReadStepAttributes(string str, ref int pos, ReleaseVersion release, int len, ConcurrentDictionary<int, BaseClassIfc> dictionary)
        {
            base.ReadStepAttributes(str, ref pos, release, len, dictionary);
            // Goes through the Item setter so parsing also sets the item's back-link to this
            // styled item.
            Item = Lookup<IfcRepresentationItem>(dictionary, ParserSTEP.StripLink(str, ref pos, len));
            mStyles.AddRange(Lookup<BaseClassIfc>(dictionary, ParserSTEP.StripListLink(str, ref pos, len)));
            // A missing STEP string becomes an empty name, which setJSON and WriteXml then leave
            // out.
            mName = ParserSTEP.StripString(str, ref pos, len) ?? "";
        }
        internal override void ParseJSON(JObject obj)
        {
            base.ParseJSON(obj);
            JToken name = obj.GetValue("Name", StringComparison.InvariantCultureIgnoreCase);
            if (name != null)
                mName = name.Value<string>();
        }
        protected override void setJSON(JObject obj, BaseClassIfc host, SetJsonOptions options)
        {
            base.setJSON(obj, host, options);
            // Empty names are left out, so reading the output back keeps the default empty name.
            if (!string.IsNullOrEmpty(mName))
                obj["Name"] = mName;
        }
        internal override void ParseXml(XmlElement xml)
        {
            base.ParseXml(xml);
            if (xml.HasAttribute("Name"))
                mName = xml.GetAttribute("Name");
        }
        internal override void WriteXml(XmlElement xml, BaseClassIfc host, Dictionary<string, XmlElement> processed)
        {
            base.WriteXml(xml, host, processed);
            if (!string.IsNullOrEmpty(mName))
                xml.SetAttribute("Name", mName);
        }
        internal class StyleOverrides { }
    }
    [Serializable]
    public class IfcPresentationLayerAssignment : BaseClassIfc
    {
        // Adding an item links it back to this layer; removing it clears that link.
        [Serializable]
        public class ItemSet : List<IfcLayeredItem>
        {
            /// <summary>
            /// The owning layer, written into each added representation item's mLayerAssignment.
            /// </summary>
            private IfcPresentationLayerAssignment mLayer;
            internal ItemSet(IfcPresentationLayerAssignment layer) { mLayer = layer; }
            /// <summary>
            /// These methods hide List members rather than override them, so the back-link is kept
            /// only when calls go through an ItemSet reference. Calls through a
            /// List&lt;IfcLayeredItem&gt; reference skip it.
            /// </summary>
            public new void Add(IfcLayeredItem item)
            {
                // Null and already-present items are ignored, so the list never holds duplicates.
                // Contains costs a linear scan per add.
                if (item == null || Contains(item))
                    return;
                base.Add(item);
                // Only representation items carry a layer back-link. Other layered items are
                // listed without one.
                if (item is IfcRepresentationItem representationItem)
                    representationItem.mLayerAssignment = mLayer;
            }
            public new void AddRange(IEnumerable<IfcLayeredItem> items)
            {
                foreach (IfcLayeredItem item in items)
                    Add(item);
            }
            public new bool Remove(IfcLayeredItem item)
            {
                // The link is cleared only if it still names this layer, so an item already moved
                // to another layer keeps its new link.
                if (item is IfcRepresentationItem representationItem && representationItem.mLayerAssignment == mLayer)
                    representationItem.mLayerAssignment = null;
                return base.Remove(item);
            }
        }
        internal string mName = "", mDescription = "", mIdentifier = "";
        /// <summary>
        /// Created in every constructor with this layer as owner, so it is never null.
        /// </summary>
        internal ItemSet mAssignedItems;
        public string Name { get { return mName; } set { mName = value; } }
        public string Description { get { return mDescription; } set { mDescription = value; } }
        public string Identifier { get { return mIdentifier; } set { mIdentifier = value; } }
        public ItemSet AssignedItems { get { return mAssignedItems; } }
        internal IfcPresentationLayerAssignment() : base() { mAssignedItems = new ItemSet(this); }
        internal IfcPresentationLayerAssignment(DatabaseIfc db, IfcPresentationLayerAssignment l, DuplicateOptions options) : base(db, l)
        {
            // The duplicate starts with an empty item set; only the three text attributes are
            // copied.
            mAssignedItems = new ItemSet(this);
            mName = l.mName;
            mDescription = l.mDescription;
            mIdentifier = l.mIdentifier;
        }
        public IfcPresentationLayerAssignment(DatabaseIfc db, string name) : base(db) { mAssignedItems = new ItemSet(this); mName = name; }
        protected override string BuildStringSTEP(ReleaseVersion release)
        {
            // OfType drops any assigned item that is not a BaseClassIfc, so such items are not
            // written to STEP.
            return ParserSTEP.StringToString(mName) + "," + ParserSTEP.StringToString(mDescription) + "," + ParserSTEP.ListLinksToString(mAssignedItems.OfType<BaseClassIfc>()) + "," + ParserSTEP.StringToString(mIdentifier);
        }
        internal override void ReadStepAttributes(string str, ref int pos, ReleaseVersion release, int len, ConcurrentDictionary<int, BaseClassIfc> dictionary)
        {
            base.ReadStepAttributes(str, ref pos, release, len, dictionary);
            mName = ParserSTEP.StripString(str, ref pos, len) ?? "";
            mDescription = ParserSTEP.StripString(str, ref pos, len) ?? "";
            // AddRange goes through ItemSet.Add, so parsed items get their back-link and repeated
            // links in the file are collapsed.
            mAssignedItems.AddRange(Lookup<IfcLayeredItem>(dictionary, ParserSTEP.StripListLink(str, ref pos, len)));
            mIdentifier = ParserSTEP.StripString(str, ref pos, len) ?? "";
        }
        // Items hold their layer, so the assigned items are not repeated in JSON and XML.
        internal override void ParseJSON(JObject obj)
        {
            base.ParseJSON(obj);
            // A missing key keeps the current value, which is an empty string for a new layer.
            mName = obj.GetValue("Name", StringComparison.InvariantCultureIgnoreCase)?.Value<string>() ?? mName;
            mDescription = obj.GetValue("Description", StringComparison.InvariantCultureIgnoreCase)?.Value<string>() ?? mDescription;
            mIdentifier = obj.GetValue("Identifier", StringComparison.InvariantCultureIgnoreCase)?.Value<string>() ?? mIdentifier;
        }
        protected override void setJSON(JObject obj, BaseClassIfc host, SetJsonOptions options)
        {
            base.setJSON(obj, host, options);
            // Name is always written, even when empty, while description and identifier are left
            // out when empty.
            obj["Name"] = mName;
            if (!string.IsNullOrEmpty(mDescription))
                obj["Description"] = mDescription;
            if (!string.IsNullOrEmpty(mIdentifier))
                obj["Identifier"] = mIdentifier;
        }
        internal override void ParseXml(XmlElement xml)
        {
            base.ParseXml(xml);
            if (xml.HasAttribute("Name"))
                mName = xml.GetAttribute("Name");
            if (xml.HasAttribute("Description"))
                mDescription = xml.GetAttribute("Description");
            if (xml.HasAttribute("Identifier"))
                mIdentifier = xml.GetAttribute("Identifier");
        }
        internal override void WriteXml(XmlElement xml, BaseClassIfc host, Dictionary<string, XmlElement> processed)
        {
            base.WriteXml(xml, host, processed);
            // As in JSON, Name is written even when empty.
            xml.SetAttribute("Name", mName);
            if (!string.IsNullOrEmpty(mDescription))
                xml.SetAttribute("Description", mDescription);
            if (!string.IsNullOrEmpty(mIdentifier))
                xml.SetAttribute("Identifier", mIdentifier);
        }
    }
}
