/*
 * Builds a table-of-contents list: each added entry goes to TOCEntries in call order, and the
 * levels those entries use are kept once each in a private list. The string overload of
 * AddNewEntry finds or registers the level before creating the entry; the overload taking a
 * TOCEntry appends it without touching the level list.
 */
using System;
using System.Collections.Generic;
using JalriNia.Utility;

using JalriNia.Domain.RD;

namespace JalriNia.Domain
{
	namespace Layout
	{
        public class TOCProperties
        {
            #region -- properties --
            public List<TOCEntry> TOCEntries { get { return _tocEntries; } }
            #endregion

            #region -- private variables --
            private List<TOCEntry> _tocEntries = new List<TOCEntry>();
            private List<TOCLevel> _tocLevels = new List<TOCLevel>();
            #endregion

            #region -- public variables --
            #endregion

            #region -- constructors --
            #endregion

            #region -- methods --
            public TOCEntry AddNewEntry(string tocString, uint id, DRAROVIOComponent drarovioComp)
            {
                TOCEntry te;
                TOCLevel tl = new TOCLevel(tocString);
                TOCLevel oldTL = GetTOCLevel(tl);

                if (oldTL == null) {
                    oldTL = tl;
                    // Ids follow first-seen order: the first distinct level gets 1, the second 2,
                    // and a string matching an existing level reuses that level.
                    oldTL.Id = _tocLevels.Count + 1;
                    _tocLevels.Add(oldTL);
                }

                te = new TOCEntry(tocString, oldTL, id, drarovioComp);
                _tocEntries.Add(te);

                return te;
            }
            public TOCEntry AddNewEntry(TOCEntry tocEntry)
            {
                _tocEntries.Add(tocEntry);

                return tocEntry;
            }

            private TOCLevel GetTOCLevel(TOCLevel lvlToFind)
            {
                TOCLevel ret = null;
                // Linear search using TOCLevel.Equals; the first match wins.
                foreach (TOCLevel tl in _tocLevels) {
                    if (lvlToFind.Equals(tl)) {
                        ret = tl;
                        break;
                    }
                }
                return ret;
            }
            #endregion
        }
    }

}
