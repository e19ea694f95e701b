/*
 * Shared state and small containers of the structure model. StructureModel keeps one active model,
 * a catalogue shared by all models, and counters raised while parts are created.
 * StructSectionTable files sections by id, StructureArray is a list that grows when written to,
 * and readMappingCSV loads name mappings from a text file.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Rhino.DocObjects;
using Rhino.Geometry;

namespace ZenviNia.Structure
{
    public interface IStructObj
    {
        int ID { get; }
        string Name { get; }
        Guid Uuid { get; }
        bool Dummy { get; }
    }

    public interface IStructAxis
    {
        Plane Axis { get; }
    }

    public enum STRUCTAXISTYPE
    {
        GLOBAL,
        LOCAL
    }

    /// <summary>
    /// Flags can be combined; All is the three kinds together, value 7.
    /// </summary>
    [Flags]
    public enum PartKinds
    {
        Beams = 1,
        Columns = 2,
        Members = 4,
        All = Beams | Columns | Members
    }

    public class StructureModel
    {
        public static StructureModel msmActive = new StructureModel();
        internal static SectionCatalogue.StructCatalogueCollection mCatalogue = new SectionCatalogue.StructCatalogueCollection();
        /// <summary>
        /// Static counters shared by every model; CreateModelPart raises the first two when a part
        /// is filtered out or created.
        /// </summary>
        internal static int sCountFilteredComponents = 0;
        internal static int sCountModelEntities = 0;
        internal static int sCountFailedBoltGroups = 0;
        internal static int sCountBoltGroups = 0;
        internal StructSectionTable mStructProps = new StructSectionTable();
        internal ObjectAttributes mDrawModel = new ObjectAttributes();
    }

    /// <summary>
    /// The sections of a model by id, found again by profile name.
    /// </summary>
    internal class StructSectionTable
    {
        private Dictionary<int, Props.StructPropSec> mSections = new Dictionary<int, Props.StructPropSec>();

        internal Props.StructPropSec this[int sectionId]
        {
            get
            {
                Props.StructPropSec ps;
                // An unknown id gives null rather than throwing.
                return mSections.TryGetValue(sectionId, out ps) ? ps : null;
            }
        }
        /// <summary>
        /// A linear search that ignores case; when names repeat, the first match wins.
        /// </summary>
        internal Props.StructPropSec getByName(string profileString)
        {
            foreach (Props.StructPropSec ps in mSections.Values)
            {
                if (string.Compare(ps.mName, profileString, true) == 0)
                    return ps;
            }
            return null;
        }
        // The first free id from start on; 0 is never given, since it means "no section".
        internal int getHashGuid(int start)
        {
            // Example: with ids 1 and 2 taken and start 0, 0 is skipped and 3 is returned.
            int id = start;
            while (id == 0 || mSections.ContainsKey(id))
                id++;
            return id;
        }
        internal void Add(Props.StructPropSec ps)
        {
            // Keyed by the section's own mGuid, so a section with the same id replaces the earlier
            // one.
            mSections[ps.mGuid] = ps;
        }
    }

    public class StructureArray<T> where T : class
    {
        internal StructureModel mModel;
        private List<T> mItems;

        public StructureArray(StructureModel model, int capacity)
        {
            mModel = model;
            // A negative capacity is treated as zero.
            mItems = new List<T>(Math.Max(capacity, 0));
        }
        public T this[int index]
        {
            // Reading outside the list gives null instead of throwing.
            get { return index >= 0 && index < mItems.Count ? mItems[index] : null; }
            set
            {
                // Writing past the end first pads with nulls, so setting index 3 on an empty list
                // adds three nulls; a negative index throws ArgumentOutOfRangeException.
                while (mItems.Count <= index)
                    mItems.Add(null);
                mItems[index] = value;
            }
        }
    }

    public class StructureAnalysisModel
    {
        public StructureAnalysisModel()
        {
        }
        /// <summary>
        /// One mapping a line, "name;profile": the name used in the analysis model (a section or
        /// material name) and the name to adopt instead. Blank lines and lines without a second
        /// field are skipped; reverse maps the second field to the first.
        /// </summary>
        public static Dictionary<string, string> readMappingCSV(string fileName, bool reverse)
        {
            // Keys compare without regard to case, and a name that appears on several lines keeps
            // its last mapping; fields are trimmed and extra fields are ignored.
            Dictionary<string, string> mapping = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string line in File.ReadAllLines(fileName))
            {
                string[] fields = line.Split(';');
                if (fields.Length < 2)
                    continue;
                string from = fields[reverse ? 1 : 0].Trim(), to = fields[reverse ? 0 : 1].Trim();
                if (from.Length > 0 && to.Length > 0)
                    mapping[from] = to;
            }
            return mapping;
        }
    }
}
