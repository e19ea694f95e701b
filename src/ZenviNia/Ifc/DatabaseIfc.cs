/*
 * Holds a model's entities in a list indexed by step id, and reads or writes the whole model as
 * STEP text, ifcXML or ifcJSON, chosen by file extension. Entities enter through AddEntity or
 * SetEntity and leave through RemoveEntity, which leaves gaps that the writers skip. STEP reading
 * creates every entity first and fills in attributes in a second pass, so references can point
 * forward. XML and JSON reading resolve ids and refs on demand and cache each parsed object. Class
 * lookup by name uses reflection over this assembly, cached once, with STEP names per release.
 * FactoryIfc makes shared items on first use and copies entities.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Rhino.Geometry;
using ZenviNia.STEP;

namespace ZenviNia.Ifc
{
    public class DatabaseIfc
    {
        /// <summary>
        /// Slot 0 is a null placeholder, so the first added entity gets step id 1 and every step id
        /// equals its list index.
        /// </summary>
        private List<BaseClassIfc> mEntities = new List<BaseClassIfc>() { null };
        private ReleaseVersion mRelease = ReleaseVersion.IFC4;
        private ModelView mModelView = ModelView.Ifc4NotAssigned;
        private FactoryIfc mFactory;
        private IfcProject mProject = null;
        private string mOriginatingSystem = null;
        internal string mXmlNamespace;
        internal bool mGenericProfiles = false;
        internal SectionList mSections = new SectionList();
        private Dictionary<string, XmlElement> mXmlIds = new Dictionary<string, XmlElement>();
        private Dictionary<string, BaseClassIfc> mXmlParsed = new Dictionary<string, BaseClassIfc>();
        private Dictionary<int, JObject> mJsonIds = new Dictionary<int, JObject>();
        private Dictionary<int, BaseClassIfc> mJsonParsed = new Dictionary<int, BaseClassIfc>();

        public ReleaseVersion Release { get { return mRelease; } }
        public ModelView ModelView { get { return mModelView; } }
        public double Tolerance { get; set; } = 0.0001;
        /// <summary>
        /// PI / 1800 radians is a tenth of a degree.
        /// </summary>
        internal const double DefaultToleranceAngleRadians = Math.PI / 1800;
        public double ToleranceAngleRadians { get; set; } = DefaultToleranceAngleRadians;
        public double ScaleSI { get; set; } = 1;
        public FactoryIfc Factory { get { return mFactory; } }
        public IfcProject Project { get { return mProject; } internal set { mProject = value; } }
        public string OriginatingSystem { get { return mOriginatingSystem; } }
        /// <summary>
        /// Id 0, negative ids, ids past the end and removed slots all give null.
        /// </summary>
        public BaseClassIfc this[int stepId] { get { return stepId > 0 && stepId < mEntities.Count ? mEntities[stepId] : null; } }

        /// <summary>
        /// With generate set, new roots share an owner history created on first use.
        /// </summary>
        public DatabaseIfc(bool generate, ReleaseVersion release)
        {
            mRelease = release;
            // Releases before IFC4 default to the 2x3 coordination view, and later ones to not
            // assigned.
            mModelView = release < ReleaseVersion.IFC4 ? ModelView.Ifc2x3Coordination : ModelView.Ifc4NotAssigned;
            mXmlNamespace = XmlNamespace(release);
            mFactory = new FactoryIfc(this, generate);
            AssemblyName assembly = typeof(DatabaseIfc).Assembly.GetName();
            // The originating system is this assembly's name and version, and is written into file
            // headers.
            mOriginatingSystem = assembly.Name + " " + assembly.Version;
        }

        internal static string XmlNamespace(ReleaseVersion release)
        {
            return "http://www.buildingsmart-tech.org/ifcXML/" + SchemaName(release) + "/final";
        }
        internal static string SchemaName(ReleaseVersion release)
        {
            // Releases before IFC4 write IFC2X3, and releases from IFC4 up to but not including
            // IFC4X1 write IFC4. Later ones use the enum name in capitals, so IFC4X3 gives
            // "IFC4X3".
            if (release < ReleaseVersion.IFC4)
                return "IFC2X3";
            if (release < ReleaseVersion.IFC4X1)
                return "IFC4";
            return release.ToString().ToUpper();
        }
        private static ReleaseVersion ParseSchema(string schema)
        {
            // Matching is by substring in upper case; null, or anything unmatched, reads as IFC4.
            schema = (schema ?? "").ToUpper();
            if (schema.Contains("IFC2X3"))
                return ReleaseVersion.IFC2x3;
            foreach (ReleaseVersion release in new ReleaseVersion[] { ReleaseVersion.IFC4X3, ReleaseVersion.IFC4X2, ReleaseVersion.IFC4X1 })
                if (schema.Contains(release.ToString().ToUpper()))
                    return release;
            return ReleaseVersion.IFC4;
        }

        #region Entities
        internal void AddEntity(BaseClassIfc entity)
        {
            entity.mDatabase = this;
            // The new step id is the current count, one past the last slot.
            entity.mStepId = mEntities.Count;
            mEntities.Add(entity);
        }
        internal void SetEntity(int stepId, BaseClassIfc entity)
        {
            // Pads with empty slots, so a file's step ids can be used as given, even with gaps.
            // Setting id 10 on a list of 3 adds slots 3 to 10, with 3 to 9 left null.
            while (mEntities.Count <= stepId)
                mEntities.Add(null);
            mEntities[stepId] = entity;
        }
        internal void RemoveEntity(BaseClassIfc entity)
        {
            // The slot is cleared only while it still holds this entity, so a replacement already
            // set under the same id is not removed.
            if (entity.mStepId > 0 && entity.mStepId < mEntities.Count && mEntities[entity.mStepId] == entity)
                mEntities[entity.mStepId] = null;
        }
        /// <summary>
        /// Entities come in step id order, with empty slots skipped.
        /// </summary>
        internal IEnumerable<BaseClassIfc> Entities { get { return mEntities.Where(x => x != null); } }
        #endregion

        #region Writing
        /// <summary>
        /// Asks for a file name; a cancelled dialog writes nothing.
        /// </summary>
        public bool WriteFile()
        {
            Rhino.UI.SaveFileDialog dialog = new Rhino.UI.SaveFileDialog();
            dialog.Filter = "IFC File (*.ifc)|*.ifc|ifcXML File (*.ifcxml)|*.ifcxml|ifcJSON File (*.ifcjson)|*.ifcjson";
            dialog.DefaultExt = "ifc";
            if (!dialog.ShowSaveDialog() || string.IsNullOrEmpty(dialog.FileName))
                return false;
            return WriteFile(dialog.FileName);
        }
        public bool WriteFile(string fileName)
        {
            string extension = Path.GetExtension(fileName).ToLower();
            // The extension picks the format; anything other than .ifcxml or .ifcjson is written
            // as STEP.
            if (extension == ".ifcxml")
                XmlDocument().Save(fileName);
            else if (extension == ".ifcjson")
                File.WriteAllText(fileName, JsonDocument().ToString(Newtonsoft.Json.Formatting.Indented));
            else
                File.WriteAllText(fileName, StepText(Path.GetFileName(fileName)));
            return true;
        }
        internal string StepText(string fileName)
        {
            // Maps the model view to the view definition name written into FILE_DESCRIPTION.
            string view = mModelView == ModelView.Ifc2x3Coordination ? "CoordinationView_V2.0" : (mModelView == ModelView.Ifc4Reference ? "ReferenceView_V1.2" : (mModelView == ModelView.Ifc4DesignTransfer ? "DesignTransferView_V1.0" : "NotAssigned"));
            StringBuilder sb = new StringBuilder();
            sb.Append("ISO-10303-21;\r\nHEADER;\r\n");
            sb.Append("FILE_DESCRIPTION(('ViewDefinition [" + view + "]'),'2;1');\r\n");
            // The originating system fills FILE_NAME fields 4 and 5, and ReadStep reads it back
            // from field 5. The time is formatted with the invariant culture.
            sb.Append("FILE_NAME(" + ParserSTEP.StringToString(fileName) + ",'" + DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture) + "',(''),(''),"
                + ParserSTEP.StringToString(mOriginatingSystem) + "," + ParserSTEP.StringToString(mOriginatingSystem) + ",'');\r\n");
            sb.Append("FILE_SCHEMA(('" + SchemaName(mRelease) + "'));\r\nENDSEC;\r\n\r\nDATA;\r\n");
            foreach (BaseClassIfc entity in Entities)
            {
                string line = entity.StringSTEP(mRelease);
                // Entities whose StringSTEP is empty are left out of the data section.
                if (!string.IsNullOrEmpty(line))
                    sb.Append(line).Append("\r\n");
            }
            sb.Append("ENDSEC;\r\n\r\nEND-ISO-10303-21;\r\n");
            return sb.ToString();
        }
        internal XmlDocument XmlDocument()
        {
            XmlDocument doc = new XmlDocument();
            doc.AppendChild(doc.CreateXmlDeclaration("1.0", "UTF-8", null));
            XmlElement root = doc.CreateElement("ifcXML", mXmlNamespace);
            doc.AppendChild(root);
            Dictionary<string, XmlElement> processed = new Dictionary<string, XmlElement>();
            // Walks a snapshot of the entity list. An entity already written inside another one is
            // not repeated at the top level.
            foreach (BaseClassIfc entity in Entities.ToList())
                if (!processed.ContainsKey("i" + entity.StepId))
                    root.AppendChild(entity.getXML(doc, "", null, processed));
            return doc;
        }
        internal JObject JsonDocument()
        {
            JObject obj = new JObject();
            obj["type"] = "ifcJSON";
            obj["version"] = "0.0.1";
            obj["schemaIdentifier"] = SchemaName(mRelease);
            obj["originatingSystem"] = mOriginatingSystem;
            obj["timeStamp"] = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
            BaseClassIfc.SetJsonOptions options = new BaseClassIfc.SetJsonOptions();
            JArray data = new JArray();
            // As in the XML writer, one options object spans the whole write. An entity already
            // nested inside another is skipped at the top level, and later links to it become
            // refs.
            foreach (BaseClassIfc entity in Entities.ToList())
                if (!options.mProcessed.Contains(entity.StepId))
                    data.Add(entity.getJson(null, options));
            obj["data"] = data;
            return obj;
        }
        #endregion

        #region Reading
        public static DatabaseIfc ReadFile(string fileName)
        {
            string extension = Path.GetExtension(fileName).ToLower();
            // Also accepts .xml and .json; every other extension is read as STEP.
            if (extension == ".ifcxml" || extension == ".xml")
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(fileName);
                return ReadXml(doc);
            }
            if (extension == ".ifcjson" || extension == ".json")
                return ReadJson(JObject.Parse(File.ReadAllText(fileName)));
            return ReadStep(File.ReadAllText(fileName));
        }

        private static Dictionary<string, Type> mClassTypes = null;
        private static Dictionary<ReleaseVersion, Dictionary<string, Type>> mStepTypes = new Dictionary<ReleaseVersion, Dictionary<string, Type>>();
        private static Dictionary<string, Type> ClassTypes()
        {
            if (mClassTypes != null)
                return mClassTypes;
            Type[] types;
            // When some types fail to load, the ones that did load are used.
            try { types = typeof(BaseClassIfc).Assembly.GetTypes(); }
            catch (ReflectionTypeLoadException e) { types = e.Types.Where(x => x != null).ToArray(); }
            Dictionary<string, Type> result = new Dictionary<string, Type>(StringComparer.InvariantCultureIgnoreCase);
            foreach (Type type in types)
            {
                // Keeps concrete, non-generic subclasses of BaseClassIfc in its own namespace that
                // have a parameterless constructor of any access. They are keyed by class name
                // without regard to case.
                if (type.IsAbstract || type.IsGenericTypeDefinition || !type.IsSubclassOf(typeof(BaseClassIfc)) || type.Namespace != typeof(BaseClassIfc).Namespace)
                    continue;
                if (type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null)
                    result[type.Name] = type;
            }
            return mClassTypes = result;
        }
        /// <summary>
        /// A class named as the entity wins; otherwise the class whose name for the release matches.
        /// </summary>
        private static Type StepType(string name, ReleaseVersion release)
        {
            // The map for each release is built once, under the lock, and reused after that.
            lock (mStepTypes)
            {
                Dictionary<string, Type> names;
                if (!mStepTypes.TryGetValue(release, out names))
                {
                    names = new Dictionary<string, Type>(StringComparer.InvariantCultureIgnoreCase);
                    // Class names go in first so they take priority. Each class's STEP name for
                    // the release is then added only when no class already has that name. Building
                    // the map creates one temporary instance of every class through its
                    // parameterless constructor.
                    foreach (Type type in ClassTypes().Values)
                        names[type.Name] = type;
                    foreach (Type type in ClassTypes().Values)
                    {
                        string stepName = Create(type).StepName(release);
                        if (!names.ContainsKey(stepName))
                            names[stepName] = type;
                    }
                    mStepTypes[release] = names;
                }
                Type result;
                return names.TryGetValue(name, out result) ? result : null;
            }
        }
        /// <summary>
        /// The true argument lets non-public parameterless constructors be used.
        /// </summary>
        private static BaseClassIfc Create(Type type) { return Activator.CreateInstance(type, true) as BaseClassIfc; }

        internal static DatabaseIfc ReadStep(string text)
        {
            List<string> records = new List<string>();
            StringBuilder current = new StringBuilder();
            bool quoted = false;
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (!quoted && c == '/' && i + 1 < text.Length && text[i + 1] == '*')
                {
                    int end = text.IndexOf("*/", i + 2, StringComparison.Ordinal);
                    i = end < 0 ? text.Length : end + 1;
                    continue;
                }
                // Each apostrophe toggles the quoted state; a doubled apostrophe inside a string
                // toggles twice and leaves the state unchanged.
                if (c == '\'')
                    quoted = !quoted;
                // A semicolon outside quotes ends a record, so 'a;b' stays within one record. Line
                // breaks outside quotes are dropped, so a record may span several lines.
                if (c == ';' && !quoted)
                {
                    records.Add(current.ToString().Trim());
                    current.Clear();
                }
                else if (quoted || (c != '\r' && c != '\n'))
                    current.Append(c);
            }
            string schema = records.FirstOrDefault(x => x.StartsWith("FILE_SCHEMA", StringComparison.InvariantCultureIgnoreCase));
            DatabaseIfc db = new DatabaseIfc(false, ParseSchema(schema));
            string fileName = records.FirstOrDefault(x => x.StartsWith("FILE_NAME", StringComparison.InvariantCultureIgnoreCase));
            if (fileName != null)
            {
                // The list is parsed from the opening parenthesis; field 5, the sixth, is where
                // StepText writes the originating system.
                List<string> fields = ParserSTEP.SplitList(fileName.Substring(fileName.IndexOf('(')));
                if (fields.Count > 5)
                    db.mOriginatingSystem = ParserSTEP.ParseString(fields[5]);
            }
            ConcurrentDictionary<int, BaseClassIfc> dictionary = new ConcurrentDictionary<int, BaseClassIfc>();
            List<Tuple<BaseClassIfc, string>> parsed = new List<Tuple<BaseClassIfc, string>>();
            // For "#12=IFCFACE(...)", the groups are 12, IFCFACE and the text inside the outer
            // parentheses. Header records do not start with # and are skipped.
            Regex record = new Regex(@"^#(\d+)\s*=\s*([A-Za-z0-9_]+)\s*\((.*)\)$", RegexOptions.Singleline);
            foreach (string line in records)
            {
                Match match = record.Match(line);
                if (!match.Success)
                    continue;
                Type type = StepType(match.Groups[2].Value, db.mRelease);
                // Records whose type name matches no class are dropped.
                if (type == null)
                    continue;
                BaseClassIfc entity = Create(type);
                int id = int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
                entity.mStepId = id;
                entity.mDatabase = db;
                // The first pass only creates and registers entities under their file ids, so
                // every referenced entity exists before any attributes are read.
                db.SetEntity(id, entity);
                dictionary[id] = entity;
                parsed.Add(new Tuple<BaseClassIfc, string>(entity, match.Groups[3].Value));
            }
            foreach (Tuple<BaseClassIfc, string> item in parsed)
            {
                int pos = 0;
                // A record that fails to parse is reported and keeps whatever it had read; the
                // rest of the file is still read.
                try
                {
                    item.Item1.ReadStepAttributes(item.Item2, ref pos, db.mRelease, item.Item2.Length, dictionary);
                }
                catch (Exception e)
                {
                    ggBasic.printMessage("#" + item.Item1.StepId + " " + item.Item1.GetType().Name + ": " + e.Message);
                }
            }
            db.FindProject();
            return db;
        }
        private void FindProject()
        {
            // When none was set, the project is the first IfcProject in step id order.
            if (mProject == null)
                mProject = Entities.OfType<IfcProject>().FirstOrDefault();
        }

        internal static DatabaseIfc ReadXml(XmlDocument doc)
        {
            XmlElement root = doc.DocumentElement;
            DatabaseIfc db = new DatabaseIfc(false, ParseSchema(root.NamespaceURI));
            // Keeps the file's namespace, so XML written from this database uses the same one.
            if (!string.IsNullOrEmpty(root.NamespaceURI))
                db.mXmlNamespace = root.NamespaceURI;
            // Every element with an id anywhere in the document is indexed first, so a ref can be
            // resolved before the element it names has been reached.
            foreach (XmlNode node in root.SelectNodes("//*[@id]"))
                db.mXmlIds[((XmlElement)node).GetAttribute("id")] = (XmlElement)node;
            foreach (XmlNode node in root.ChildNodes)
                db.ParseXml<BaseClassIfc>(node as XmlElement);
            db.FindProject();
            return db;
        }
        public T ParseXml<T>(XmlElement xml) where T : BaseClassIfc
        {
            if (xml == null)
                return null;
            string id = xml.GetAttribute("id"), reference = xml.GetAttribute("ref");
            BaseClassIfc result;
            if (!string.IsNullOrEmpty(reference))
            {
                if (mXmlParsed.TryGetValue(reference, out result))
                    return result as T;
                XmlElement element;
                // A ref with no indexed target, or one naming the element itself, gives null.
                if (!mXmlIds.TryGetValue(reference, out element) || element == xml)
                    return null;
                return ParseXml<T>(element);
            }
            if (!string.IsNullOrEmpty(id) && mXmlParsed.TryGetValue(id, out result))
                return result as T;
            Type type;
            // The class comes from the element name or, failing that, from its type attribute.
            if (!ClassTypes().TryGetValue(xml.LocalName, out type) && !ClassTypes().TryGetValue(xml.GetAttribute("type"), out type))
                return null;
            result = Create(type);
            // Parsed entities get new step ids in parse order; the file's ids are only used to
            // match references.
            AddEntity(result);
            if (!string.IsNullOrEmpty(id))
                mXmlParsed[id] = result;
            result.ParseXml(xml);
            return result as T;
        }

        internal static DatabaseIfc ReadJson(JObject obj)
        {
            DatabaseIfc db = new DatabaseIfc(false, ParseSchema(BaseClassIfc.jsonString(obj, "schemaIdentifier")));
            string system = BaseClassIfc.jsonString(obj, "originatingSystem");
            if (system != null)
                db.mOriginatingSystem = system;
            JArray data = obj.GetValue("data", StringComparison.InvariantCultureIgnoreCase) as JArray;
            if (data == null)
                return db;
            // Indexes every object that has an integer id and a type, whether nested or at the top
            // level. Top-level objects come from both parts of the sequence and simply overwrite
            // their own entry.
            foreach (JObject item in data.Descendants().OfType<JObject>().Concat(data.OfType<JObject>()))
            {
                JToken id = item.GetValue("id");
                if (id != null && id.Type == JTokenType.Integer && item.GetValue("type") != null)
                    db.mJsonIds[(int)id] = item;
            }
            // Parses each top-level object into the database; the returned list is not kept.
            db.ExtractJArray<BaseClassIfc>(data).ToList();
            db.FindProject();
            return db;
        }
        public IEnumerable<T> ExtractJArray<T>(JArray array) where T : BaseClassIfc
        {
            List<T> result = new List<T>();
            if (array == null)
                return result;
            foreach (JToken token in array)
            {
                T item = ParseJObject<T>(token as JObject);
                if (item != null)
                    result.Add(item);
            }
            return result;
        }
        public T ParseJObject<T>(JObject obj) where T : BaseClassIfc
        {
            if (obj == null)
                return null;
            BaseClassIfc result;
            JToken reference = obj.GetValue("ref"), id = obj.GetValue("id");
            if (reference != null && reference.Type == JTokenType.Integer)
            {
                if (mJsonParsed.TryGetValue((int)reference, out result))
                    return result as T;
                JObject target;
                if (!mJsonIds.TryGetValue((int)reference, out target) || target == obj)
                    return null;
                return ParseJObject<T>(target);
            }
            // An object without an integer id gets key 0 and is not cached, so each time it occurs
            // a new entity is made.
            int key = id != null && id.Type == JTokenType.Integer ? (int)id : 0;
            if (key > 0 && mJsonParsed.TryGetValue(key, out result))
                return result as T;
            Type type;
            if (!ClassTypes().TryGetValue(BaseClassIfc.jsonString(obj, "type") ?? "", out type))
                return null;
            result = Create(type);
            AddEntity(result);
            if (key > 0)
                mJsonParsed[key] = result;
            result.ParseJSON(obj);
            return result as T;
        }
        #endregion

        internal class SectionList : List<ZenviNia.Structure.Props.StructPropSec>
        {
            /// <summary>
            /// Null for an index outside the list.
            /// </summary>
            public new ZenviNia.Structure.Props.StructPropSec this[int index] { get { return index >= 0 && index < Count ? base[index] : null; } }
        }
    }

    public class FactoryIfc
    {
        private DatabaseIfc mDatabase;
        private bool mGenerate;
        private IfcOwnerHistory mOwnerHistoryAdded = null;
        private IfcAxis2Placement3D mXYPlanePlacement = null;
        private IfcGeometricRepresentationContext mContext = null;
        private IfcSIUnit mSILength = null, mSIArea = null, mSIVolume = null;
        /// <summary>
        /// Maps each source entity to its copy. A later Duplicate call with the same source returns
        /// that copy, whatever options it is given.
        /// </summary>
        private Dictionary<BaseClassIfc, BaseClassIfc> mDuplicated = new Dictionary<BaseClassIfc, BaseClassIfc>();

        internal FactoryIfc(DatabaseIfc db, bool generate) { mDatabase = db; mGenerate = generate; }

        /// <summary>
        /// The owner history given to new roots, or null when the database was not generated.
        /// </summary>
        internal IfcOwnerHistory OwnerHistoryAdded
        {
            get
            {
                // The history is made on first read and then shared by every caller.
                if (mOwnerHistoryAdded == null && mGenerate)
                    mOwnerHistoryAdded = new IfcOwnerHistory(mDatabase, IfcChangeActionEnum.ADDED, DateTime.Now);
                return mOwnerHistoryAdded;
            }
        }
        /// <summary>
        /// A new history with the change action; the creation date comes from the root's history
        /// when it has one, and the modification date is the one given or now.
        /// </summary>
        public IfcOwnerHistory OwnerHistory(IfcChangeActionEnum changeAction, IfcRoot root, DateTime? modified)
        {
            IfcOwnerHistory history = new IfcOwnerHistory(mDatabase, changeAction, modified ?? DateTime.Now);
            // Only the creation date is carried over from the root's history.
            if (root != null && root.OwnerHistory != null)
                history.mCreationDate = root.OwnerHistory.mCreationDate;
            return history;
        }

        public IfcAxis2Placement3D XYPlanePlacement
        {
            get
            {
                if (mXYPlanePlacement == null)
                    mXYPlanePlacement = new IfcAxis2Placement3D(mDatabase, Plane.WorldXY);
                return mXYPlanePlacement;
            }
        }
        /// <summary>
        /// True only for the placement and context this factory has already made.
        /// </summary>
        internal bool IsShared(BaseClassIfc entity) { return entity != null && (entity == mXYPlanePlacement || entity == mContext); }
        internal IfcGeometricRepresentationContext GeometricContext
        {
            get
            {
                // The context is three-dimensional and placed on the shared XY plane placement,
                // which is also made here if needed.
                if (mContext == null)
                    mContext = new IfcGeometricRepresentationContext(mDatabase, 3, XYPlanePlacement);
                return mContext;
            }
        }

        /// <summary>
        /// Each unit is made on first use, and the same instance is returned after that.
        /// </summary>
        public IfcSIUnit SILength { get { return mSILength ?? (mSILength = new IfcSIUnit(mDatabase, IfcUnitEnum.LENGTHUNIT, IfcSIPrefix.NONE, IfcSIUnitName.METRE)); } }
        public IfcSIUnit SIArea { get { return mSIArea ?? (mSIArea = new IfcSIUnit(mDatabase, IfcUnitEnum.AREAUNIT, IfcSIPrefix.NONE, IfcSIUnitName.SQUARE_METRE)); } }
        public IfcSIUnit SIVolume { get { return mSIVolume ?? (mSIVolume = new IfcSIUnit(mDatabase, IfcUnitEnum.VOLUMEUNIT, IfcSIPrefix.NONE, IfcSIUnitName.CUBIC_METRE)); } }

        public IfcBoundaryNodeCondition FindOrCreateBoundaryNodeCondition(bool support, Triple<IfcTranslationalStiffnessSelect> translation, Triple<IfcRotationalStiffnessSelect> rotation)
        {
            return IfcBoundaryNodeCondition.FindOrCreate(mDatabase, support, translation.X, translation.Y, translation.Z, rotation.X, rotation.Y, rotation.Z);
        }
        /// <summary>
        /// True fixes a degree of freedom rigidly, false leaves it free.
        /// </summary>
        public IfcBoundaryNodeCondition FindOrCreateBoundaryNodeCondition(bool support, bool x, bool y, bool z, bool rx, bool ry, bool rz)
        {
            // Each flag is wrapped in its stiffness select, in the order X, Y, Z translation then
            // X, Y, Z rotation.
            return IfcBoundaryNodeCondition.FindOrCreate(mDatabase, support, new IfcTranslationalStiffnessSelect(x), new IfcTranslationalStiffnessSelect(y), new IfcTranslationalStiffnessSelect(z),
                new IfcRotationalStiffnessSelect(rx), new IfcRotationalStiffnessSelect(ry), new IfcRotationalStiffnessSelect(rz));
        }

        /// <summary>
        /// Uses new options at the database's tolerance, so the copy gets the other defaults: no
        /// owner history, with downstream and styling duplication on.
        /// </summary>
        public T Duplicate<T>(T entity) where T : BaseClassIfc { return Duplicate(entity, new DuplicateOptions(mDatabase.Tolerance)); }
        /// <summary>
        /// Copies through the class's (database, entity, options) constructor; an entity is copied
        /// once into this database and its copy reused after that.
        /// </summary>
        public T Duplicate<T>(T entity, DuplicateOptions options) where T : BaseClassIfc
        {
            if (entity == null)
                return null;
            BaseClassIfc result;
            if (mDuplicated.TryGetValue(entity, out result))
                return result as T;
            Type type = entity.GetType();
            ConstructorInfo constructor = null;
            // The entity parameter type starts at the entity's own class and walks up its base
            // classes until a constructor matches. For an IfcFace it tries (DatabaseIfc, IfcFace,
            // DuplicateOptions) first, then the same with each base class in turn.
            for (Type t = type; t != null && constructor == null; t = t.BaseType)
                constructor = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new Type[] { typeof(DatabaseIfc), t, typeof(DuplicateOptions) }, null);
            if (constructor == null)
            {
                // Within one database an entity that cannot be copied is shared.
                if (entity.mDatabase == mDatabase)
                    return entity;
                throw new Exception("No duplicate constructor for " + type.Name);
            }
            try
            {
                result = constructor.Invoke(new object[] { mDatabase, entity, options }) as BaseClassIfc;
            }
            catch (TargetInvocationException e)
            {
                // Reflection wraps the constructor's exception, so its inner exception is rethrown
                // and callers see the original one.
                throw e.InnerException ?? e;
            }
            mDuplicated[entity] = result;
            return result as T;
        }
    }
}
