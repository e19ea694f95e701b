using System;
using System.Collections.Generic;
using ZenviNia.Structure;

namespace ZenviNia.SectionCatalogue
{
    public partial class StructCatalogueCollection
    {
        #region Private Variables
        /// <summary>
        /// Null until fillCatalogueCollection runs; read through the catalogue property or call the
        /// filler first, since the field itself is never loaded lazily.
        /// </summary>
        private SortedDictionary<String, StructRegCollection> _catalogue;
        #endregion

        #region Friend Methods
        internal void man()
        {
        }
        #endregion

        #region Internal Properties
        internal SortedDictionary<String, StructRegCollection> catalogue
        {
            get
            {
                // Lazy load: the catalogue is filled only on first access, then the field is
                // returned.
                SortedDictionary<String, StructRegCollection> _Catalogue = this._catalogue;
                if (_Catalogue == null)
                {
                    fillCatalogueCollection();
                }
                return this._catalogue;
            }
        }
        #endregion

        /// <summary>
        /// The three-level title list is built, but the string is local and is lost on return.
        /// </summary>
        public void getTitles()
        {
            String str = "";
            if (_catalogue == null)
                fillCatalogueCollection();
            foreach (StructRegCollection cat in _catalogue.Values)
            {
                // Region titles sit flush left; family titles get three spaces and section titles
                // five.
                str += cat.mStrTitle + "\r\n";
                foreach (StructPropCollection pc in cat.profileList.Values)
                {
                    str += "   " + pc.mStrTitle + "\r\n";
                    foreach (Structure.Props.StructBaseProperties prop in pc.mSectLib.Values)
                        str += "     " + prop.Title + "\r\n";
                }
            }
        }
    }
}
