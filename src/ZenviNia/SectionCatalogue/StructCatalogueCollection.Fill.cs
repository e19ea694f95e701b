/*
 * Builds the section catalogue from text held in an embedded resource. Each line is split on
 * semicolons, createSection turns the shape code and millimetre values into a section object in
 * metres, and the result is filed by region, then family, then designation. findSection later
 * searches that tree by designation.
 */
using System;
using System.Collections.Generic;
using System.IO;

using ZenviNia.Structure.Props;

namespace ZenviNia.SectionCatalogue
{
    public partial class StructCatalogueCollection
    {
        /// <summary>
        /// Name of the embedded manifest resource; if it is absent, GetManifestResourceStream
        /// returns null and the StreamReader constructor throws.
        /// </summary>
        private const string sResourceName = "ZenviNia.SectionCatalogue.SectionCatalogue.csv";

        /// <summary>
        /// Reads the shipped catalogue: one section a line, "region;family;designation;shape;
        /// dimensions" in millimetres, lines starting with '#' skipped. Both backing fields get the
        /// same dictionary.
        /// </summary>
        internal void fillCatalogueCollection()
        {
            SortedDictionary<string, StructRegCollection> regions = new SortedDictionary<string, StructRegCollection>();
            using (Stream stream = typeof(StructCatalogueCollection).Assembly.GetManifestResourceStream(sResourceName))
            using (StreamReader reader = new StreamReader(stream))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    if (line.Trim().Length == 0 || line.StartsWith("#"))
                        continue;
                    string[] fields = line.Split(';');
                    StructBaseProperties section = createSection(fields);
                    if (section == null)
                    {
                        // A rejected line is reported and skipped, and reading carries on with the
                        // next one.
                        ggBasic.printMessage("Unknown catalogue section: " + line);
                        continue;
                    }
                    StructRegCollection region;
                    // A region or family is made the first time its name appears.
                    if (!regions.TryGetValue(fields[0], out region))
                        regions[fields[0]] = region = new StructRegCollection(fields[0]);
                    StructPropCollection family;
                    if (!region.profileList.TryGetValue(fields[1], out family))
                        region.profileList[fields[1]] = family = new StructPropCollection(fields[1]);
                    // A designation repeated within a family replaces the earlier section.
                    family.mSectLib[section.Title] = section;
                }
            }
            // The fields are assigned only after the whole resource is read, so an exception while
            // reading leaves both as they were.
            mSectionDictionary = _catalogue = regions;
        }

        private static StructBaseProperties createSection(string[] fields)
        {
            // Six fields guarantee at least two dimensions, which the CHS case relies on.
            if (fields.Length < 6)
                return null;
            double[] mm = new double[fields.Length - 4];
            for (int i = 0; i < mm.Length; i++)
            {
                if (!double.TryParse(fields[i + 4], System.Globalization.NumberStyles.Float, ggBasic.ni, out mm[i]))
                    return null;
                mm[i] *= 0.001;
            }
            switch (fields[3])
            {
                case "I":
                    return mm.Length < 5 ? null : new StructIProperties(fields[2], mm[0], mm[1], mm[2], mm[3], mm[4]);
                case "U":
                    return mm.Length < 4 ? null : new StructChannelProperties(fields[2], mm[0], mm[1], mm[2], mm[3]);
                case "RHS":
                    return mm.Length < 3 ? null : new StructRHSProperties(fields[2], mm[0], mm[1], mm[2]);
                case "CHS":
                    return new StructCHSProperties(fields[2], mm[0], mm[1]);
            }
            return null;
        }

        // Found by designation, ignoring case and spaces ("ipe 200" finds IPE200); null when absent.
        internal StructBaseProperties findSection(string sectionName)
        {
            if (string.IsNullOrEmpty(sectionName))
                return null;
            // Only spaces in the query are removed; titles are compared as stored, ignoring case.
            string key = sectionName.Replace(" ", "");
            // The first match wins, in the order the dictionaries enumerate.
            foreach (StructRegCollection region in Registers.Values)
            {
                foreach (StructPropCollection family in region.profileList.Values)
                {
                    foreach (StructBaseProperties section in family.mSectLib.Values)
                    {
                        if (string.Compare(section.Title, key, true) == 0)
                            return section;
                    }
                }
            }
            return null;
        }
    }

    /// <summary>
    /// A region, holding its families by name.
    /// </summary>
    public class StructRegCollection
    {
        internal string mStrTitle;
        internal Dictionary<string, StructPropCollection> profileList = new Dictionary<string, StructPropCollection>();
        internal StructRegCollection(string title)
        {
            mStrTitle = title;
        }
    }

    /// <summary>
    /// A family, holding its sections by designation.
    /// </summary>
    public class StructPropCollection
    {
        internal string mStrTitle;
        internal Dictionary<string, StructBaseProperties> mSectLib = new Dictionary<string, StructBaseProperties>();
        internal StructPropCollection(string title)
        {
            mStrTitle = title;
        }
    }
}
