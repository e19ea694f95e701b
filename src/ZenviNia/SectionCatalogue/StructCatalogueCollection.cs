/*
 * Keeps a string-keyed, sorted map of section register collections, filled on first use, and walks
 * its sections, profiles and properties by title.
 */
using System.Collections.Generic;

namespace ZenviNia.SectionCatalogue
{
    public partial class StructCatalogueCollection
    {
        /// <summary>
        /// Stays null until Registers or getTitles calls fillCatalogueCollection.
        /// </summary>
        SortedDictionary<string, StructRegCollection> mSectionDictionary;
        internal void Reset()
        {
        }
        /// <summary>
        /// The null check keeps fillCatalogueCollection from running once the field is set.
        /// </summary>
        internal SortedDictionary<string, StructRegCollection> Registers { get { if (mSectionDictionary == null) fillCatalogueCollection(); return mSectionDictionary; } }
        public void getTitles()
        {
            string strXML = "";
            if (mSectionDictionary == null)
                fillCatalogueCollection();
            // Builds an indented outline: section titles at column zero, profile titles three
            // spaces in, property titles six, each line ending in CRLF.
            foreach (StructRegCollection src in mSectionDictionary.Values)
            {
                strXML += src.mStrTitle + "\r\n";
                foreach (StructPropCollection spc in src.profileList.Values)
                {
                    strXML += "   " + spc.mStrTitle + "\r\n";
                    foreach (ZenviNia.Structure.Props.StructBaseProperties sp in spc.mSectLib.Values)
                        strXML += "      " + sp.Title + "\r\n";
                }
            }
        }
    }
}
