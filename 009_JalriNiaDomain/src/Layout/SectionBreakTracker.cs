/*
 * Holds the state for one section break as public fields: its type, its Open XML section
 * properties, its column count and the gap between columns in twips.
 */
using System;
using JalriNia.Utility;
using JalriNia.Settings;

using JalriNia.Domain.RD;

namespace JalriNia.Domain
{
	namespace Layout
	{
        public class SectionBreakTracker
        {
            #region -- properties --
            #endregion
            #region -- private variables --
            #endregion
            #region -- public variables --
            public CommonConstants.SectionBreakType Type;
            public DocumentFormat.OpenXml.Wordprocessing.SectionProperties SecProps;
            /// <summary>
            /// NoCols starts at 1 and ColGapTwips at -1 until a caller sets them.
            /// </summary>
            public int NoCols = 1;
            public double ColGapTwips = -1;

            #endregion
            #region -- constructors --
            public SectionBreakTracker()
            {

            }
            #endregion
            #region -- methods --
            #endregion
        }
    }
}
