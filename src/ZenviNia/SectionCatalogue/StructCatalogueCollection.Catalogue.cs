/*
 * Exposes a string-keyed, sorted catalogue of StructRegCollection entries that is filled lazily on
 * its first read.
 */
using System;
using System.Collections.Generic;
using ZenviNia.Structure;

namespace ZenviNia.SectionCatalogue
{
    public partial class StructCatalogueCollection
    {
        #region Private Variables
        /// <summary>
        /// Enumeration follows key order under the default string comparer.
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
                // The fill runs on first access, and runs again on any later access while the
                // field is still null.
                if (this._catalogue == null)
                {
                    fillCatalogueCollection();
                }
                return this._catalogue;
            }
        }
        #endregion
    }
}
