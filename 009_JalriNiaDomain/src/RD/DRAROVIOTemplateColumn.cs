/*
 * Plain serializable record of a template column's name, tag and format strings, without
 * behaviour.
 */
using System;
using JalriNia.Utility;

namespace JalriNia.Domain
{
    namespace RD 
	{
        [Serializable]
        public class DRAROVIOTemplateColumn
        {
            public string Name;
            public string Tag;
            public string Format;
        }
    }
}
