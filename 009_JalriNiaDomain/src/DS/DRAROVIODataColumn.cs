/*
 * Serializable holder for a data column's name and data-type string; it has no behaviour, and both
 * properties stay null until a caller sets them.
 */
using System;

namespace JalriNia.Domain
{
	namespace DS
	{
        [Serializable]
        public class DRAROVIODataColumn
        {
            #region -- properties --
            public string DataType { get; set; }
            public string Name { get; set; }
            
            #endregion
            #region -- private variables --
            #endregion
            #region -- public variables --

            #endregion
            #region -- constructors --
            public DRAROVIODataColumn()
            {

            }
            #endregion
            #region -- methods --
            #endregion
        }
    }
}
