/*
 * Base for every IFC entity: it holds the owning database and step id, and provides shared helpers
 * for STEP records, ifcXML and ifcJSON. It also handles disposal, replacement within the database
 * and release checks on enumeration values. Subclasses override the virtual read and write hooks.
 * The XML and JSON writers pass one processed set through the whole walk, so each entity is
 * written in full once and referenced after that. An entity made without a database keeps step id
 * 0.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Xml;
using Newtonsoft.Json.Linq;

namespace ZenviNia.Ifc
{
    [Serializable]
    public abstract class BaseClassIfc
    {
        internal DatabaseIfc mDatabase = null;
        internal int mStepId = 0;
        public DatabaseIfc Database { get { return mDatabase; } }
        public int StepId { get { return mStepId; } }

        protected BaseClassIfc() { }
        /// <summary>
        /// Passing a database registers the entity, which sets its database and gives it the next
        /// step id.
        /// </summary>
        protected BaseClassIfc(DatabaseIfc db) { if (db != null) db.AddEntity(this); }
        protected BaseClassIfc(DatabaseIfc db, BaseClassIfc e) : this(db) { }

        #region STEP
        /// <summary>
        /// The default record name is the class name in capitals, so IfcFace writes IFCFACE.
        /// </summary>
        protected virtual string StepClassName(ReleaseVersion release) { return GetType().Name.ToUpper(); }
        protected virtual string BuildStringSTEP(ReleaseVersion release) { return ""; }
        internal virtual void ReadStepAttributes(string str, ref int pos, ReleaseVersion release, int len, ConcurrentDictionary<int, BaseClassIfc> dictionary) { }
        internal string StepName(ReleaseVersion release) { return StepClassName(release); }
        /// <summary>
        /// The whole record, or "" when the entity writes nothing for this release.
        /// </summary>
        internal string StringSTEP(ReleaseVersion release)
        {
            string attributes = BuildStringSTEP(release);
            if (string.IsNullOrEmpty(attributes))
                return "";
            // An IfcFace with step id 12 and attributes "'a',$" writes #12=IFCFACE('a',$);.
            return "#" + mStepId + "=" + StepClassName(release) + "(" + attributes + ");";
        }
        internal static T Lookup<T>(ConcurrentDictionary<int, BaseClassIfc> dictionary, int id) where T : class
        {
            BaseClassIfc result;
            // An id of zero or less, an id missing from the dictionary, or an entity of another
            // type gives null.
            return id > 0 && dictionary.TryGetValue(id, out result) ? result as T : null;
        }
        internal static List<T> Lookup<T>(ConcurrentDictionary<int, BaseClassIfc> dictionary, List<int> ids) where T : class
        {
            // Unresolved ids are dropped, so the list can be shorter than ids.
            return ids.Select(x => Lookup<T>(dictionary, x)).Where(x => x != null).ToList();
        }
        internal static string EnumToString<T>(T value, bool notDefinedAsUnset) where T : struct
        {
            string s = value.ToString();
            // ADDED writes .ADDED.; NOTDEFINED writes $ when notDefinedAsUnset is set.
            return notDefinedAsUnset && s == "NOTDEFINED" ? "$" : "." + s + ".";
        }
        internal static T ParseEnum<T>(string field, T unset) where T : struct
        {
            T result;
            // Dots are stripped and case is ignored, so ".added." parses as ADDED. Anything that
            // does not parse gives unset.
            return Enum.TryParse<T>(field.Replace(".", "").Trim(), true, out result) ? result : unset;
        }
        #endregion

        #region XML
        internal virtual void ParseXml(XmlElement xml) { }
        internal virtual void WriteXml(XmlElement xml, BaseClassIfc host, Dictionary<string, XmlElement> processed) { }
        /// <summary>
        /// An entity met before is written as a reference to its id.
        /// </summary>
        internal XmlElement getXML(XmlDocument doc, string name, BaseClassIfc host, Dictionary<string, XmlElement> processed)
        {
            // Without a database, the IFC4 namespace is used.
            string ns = mDatabase == null ? DatabaseIfc.XmlNamespace(ReleaseVersion.IFC4) : mDatabase.mXmlNamespace;
            XmlElement element = doc.CreateElement(string.IsNullOrEmpty(name) ? GetType().Name : name, ns);
            if (!string.IsNullOrEmpty(name))
                element.SetAttribute("type", GetType().Name);
            // Ids are "i" followed by the step id, the same form the database writer checks before
            // writing an entity at top level.
            string id = "i" + mStepId;
            if (processed.ContainsKey(id))
            {
                element.SetAttribute("ref", id);
                return element;
            }
            element.SetAttribute("id", id);
            // The element is registered before its content is written, so a cycle leading back to
            // this entity ends in a reference.
            processed[id] = element;
            WriteXml(element, host, processed);
            return element;
        }
        internal void setXmlLink(XmlElement xml, string name, BaseClassIfc link, Dictionary<string, XmlElement> processed)
        {
            if (link != null)
                setXmlLinks(xml, name, new BaseClassIfc[] { link }, processed);
        }
        internal void setXmlLinks(XmlElement xml, string name, IEnumerable<BaseClassIfc> links, Dictionary<string, XmlElement> processed)
        {
            // Uses the database's namespace, so the entity must belong to a database. The wrapper
            // is appended only when at least one link was written.
            XmlElement wrapper = xml.OwnerDocument.CreateElement(name, mDatabase.mXmlNamespace);
            foreach (BaseClassIfc link in links)
                if (link != null)
                    wrapper.AppendChild(link.getXML(xml.OwnerDocument, "", this, processed));
            if (wrapper.HasChildNodes)
                xml.AppendChild(wrapper);
        }
        internal List<T> xmlLinks<T>(XmlElement xml, string name) where T : BaseClassIfc
        {
            List<T> result = new List<T>();
            foreach (XmlNode child in xml.ChildNodes)
            {
                // Wrapper names match without regard to case. Each child element is resolved
                // through the database, which reuses entities already parsed for the same id or
                // ref.
                if (child is XmlElement element && string.Compare(element.LocalName, name, true) == 0)
                {
                    foreach (XmlNode node in element.ChildNodes)
                    {
                        T item = mDatabase.ParseXml<T>(node as XmlElement);
                        if (item != null)
                            result.Add(item);
                    }
                }
            }
            return result;
        }
        internal T xmlLink<T>(XmlElement xml, string name) where T : BaseClassIfc { return xmlLinks<T>(xml, name).FirstOrDefault(); }
        internal static string xmlAttribute(XmlElement xml, string name)
        {
            foreach (XmlAttribute a in xml.Attributes)
                if (string.Compare(a.LocalName, name, true) == 0)
                    return a.Value;
            return null;
        }
        #endregion

        #region JSON
        [Serializable]
        public class SetJsonOptions
        {
            internal HashSet<int> mProcessed = new HashSet<int>();
            public SetJsonOptions() { }
        }
        internal virtual void ParseJSON(JObject obj) { }
        protected virtual void setJSON(JObject obj, BaseClassIfc host, SetJsonOptions options) { }
        /// <summary>
        /// An entity written before is given as a reference to its id.
        /// </summary>
        public JObject getJson(BaseClassIfc host, SetJsonOptions options)
        {
            JObject obj = new JObject();
            obj["type"] = GetType().Name;
            if (options.mProcessed.Contains(mStepId))
            {
                obj["ref"] = mStepId;
                return obj;
            }
            // As in getXML, the id is recorded before setJSON runs, so a cycle ends in a ref.
            options.mProcessed.Add(mStepId);
            obj["id"] = mStepId;
            setJSON(obj, host, options);
            return obj;
        }
        internal static string jsonString(JObject obj, string name)
        {
            JToken token = obj.GetValue(name, StringComparison.InvariantCultureIgnoreCase);
            // A missing or null token gives null; any other token, a number included, comes back
            // as its text.
            return token == null || token.Type == JTokenType.Null ? null : token.ToString();
        }
        internal T jsonLink<T>(JObject obj, string name) where T : BaseClassIfc
        {
            return mDatabase.ParseJObject<T>(obj.GetValue(name, StringComparison.InvariantCultureIgnoreCase) as JObject);
        }
        internal List<T> jsonLinks<T>(JObject obj, string name) where T : BaseClassIfc
        {
            return mDatabase.ExtractJArray<T>(obj.GetValue(name, StringComparison.InvariantCultureIgnoreCase) as JArray).ToList();
        }
        internal static JArray jsonArray(IEnumerable<BaseClassIfc> items, BaseClassIfc host, SetJsonOptions options)
        {
            return new JArray(items.Where(x => x != null).Select(x => x.getJson(host, options)));
        }
        #endregion

        /// <summary>
        /// The base test only compares runtime types.
        /// </summary>
        internal virtual bool IsEquivalentTo(BaseClassIfc other, double tolerance) { return other != null && other.GetType() == GetType(); }

        public List<T> Extract<T>() { return Extract<T>(typeof(T)); }
        protected virtual List<T> Extract<T>(Type type)
        {
            List<T> result = new List<T>();
            // The base result holds this entity when it is a T, and is empty otherwise.
            if (this is T t)
                result.Add(t);
            return result;
        }

        public bool Dispose(bool children) { return DisposeWorker(children); }
        protected virtual bool DisposeWorker(bool children)
        {
            // Clearing the slot leaves a null hole, so other step ids stay where they are; the
            // base always returns true.
            if (mDatabase != null)
                mDatabase.RemoveEntity(this);
            return true;
        }

        /// <summary>
        /// The replacement takes this entity's step id and its place in the database and in any
        /// shape representation holding this item; links to this entity then write the replacement.
        /// </summary>
        internal void ReplaceDatabase(BaseClassIfc replacement)
        {
            if (replacement == null || replacement == this || mDatabase == null)
                return;
            DatabaseIfc db = mDatabase;
            // The replacement leaves any database it was in, then takes this entity's database,
            // step id and slot. This entity keeps its step id but no longer fills the slot.
            if (replacement.mDatabase != null)
                replacement.mDatabase.RemoveEntity(replacement);
            replacement.mDatabase = db;
            replacement.mStepId = mStepId;
            db.SetEntity(mStepId, replacement);
            IfcRepresentationItem item = this as IfcRepresentationItem, other = replacement as IfcRepresentationItem;
            if (item != null && other != null)
            {
                // Each shape holding this item gets the replacement at the same position and is
                // added to the replacement's representations. This item is then left with no
                // representations.
                foreach (IfcShapeModel shape in item.Representations.ToList())
                {
                    int index = shape.Items.IndexOf(item);
                    if (index >= 0)
                        shape.Items[index] = other;
                    other.Representations.Add(shape);
                }
                item.Representations.Clear();
            }
        }

        /// <summary>
        /// NOTDEFINED when the value is marked as added in a later release than the one given.
        /// </summary>
        internal T validPredefinedType<T>(T value, ReleaseVersion release) where T : struct
        {
            // The attribute is read from the enum field named by the value; a value without the
            // attribute is always kept.
            FieldInfo field = typeof(T).GetField(value.ToString());
            IfcReleaseAttribute attribute = field == null ? null : field.GetCustomAttribute<IfcReleaseAttribute>();
            // For a value marked IFC4X3 and release IFC4, the result is NOTDEFINED when the enum
            // has that member, and the value unchanged otherwise.
            if (attribute != null && release < attribute.Release)
            {
                T notDefined;
                if (Enum.TryParse<T>("NOTDEFINED", out notDefined))
                    return notDefined;
            }
            return value;
        }
    }

    /// <summary>
    /// Marks an enumeration value as added in the given release.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class IfcReleaseAttribute : Attribute
    {
        /// <summary>
        /// validPredefinedType compares this against the target release using the ReleaseVersion
        /// order.
        /// </summary>
        public ReleaseVersion Release { get; }
        public IfcReleaseAttribute(ReleaseVersion release) { Release = release; }
    }

    [Serializable]
    public class DuplicateOptions
    {
        /// <summary>
        /// The default is replaced by the value passed to the constructor.
        /// </summary>
        internal double mTolerance = 0.0001;
        public IfcOwnerHistory OwnerHistory { get; set; } = null;
        public bool DuplicateDownstream { get; set; } = true;
        public bool DuplicatePresentationStyling { get; set; } = true;
        public DuplicateOptions(double tolerance) { mTolerance = tolerance; }
    }

    [Serializable]
    public class Triple<T>
    {
        public T X { get; set; }
        public T Y { get; set; }
        public T Z { get; set; }
        public Triple(T x, T y, T z) { X = x; Y = y; Z = z; }
    }
}
