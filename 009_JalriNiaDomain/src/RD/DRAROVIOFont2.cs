/*
 * Receives font settings from a tag-by-tag parse. Style flags are true only for "1" or "Y". The
 * name goes through the FntNm setter, which records the original and, under a DRAROVIOReport, asks
 * the report for a swapped name and cuts it at the first '['. HasAdvancedSettings compares those
 * two names.
 */
using System;
using System.Xml.Serialization;
using System.Linq;

namespace JalriNia.Domain.RD
{
    [Serializable]
    public class DRAROVIOFont2 : RDObject
    {
        /// <summary>
        /// Stays null until a report swap runs in the FntNm setter.
        /// </summary>
        private string _fontName;
        /// <summary>
        /// The last value given to FntNm, before any swap or trim.
        /// </summary>
        private string _fontOrigName;

        public bool FntBold;
        public bool FntItl;
        public bool FntUl;
        public bool FntStrk;
        public bool FntSup;
        public bool FntSub;
        public bool FntShd;

        public DRAROVIOFont2(RDObject parent, string topTag)
            : base(parent, topTag)
        {
        }

        /// <summary>
        /// Null or empty values are skipped, so earlier values and defaults remain.
        /// </summary>
        public override void ValueTag(string value)
        {
            if (value != null && value.Length > 0)
            {
                switch (_currentTag)
                {
                    // Routed through the property setter so the original name is kept and the swap
                    // logic runs.
                    case "FntNm": this.FntNm = value; break;
                    // Exact, case-sensitive match: only "1" or "Y" set a flag.
                    case "FntBold": this.FntBold = (value.Equals("1") || value.Equals("Y")); break;
                    case "FntItl": this.FntItl = (value.Equals("1") || value.Equals("Y")); break;
                    case "FntUl": this.FntUl = (value.Equals("1") || value.Equals("Y")); break;
                    case "FntStrk": this.FntStrk = (value.Equals("1") || value.Equals("Y")); break;
                    case "FntSup": this.FntSup = (value.Equals("1") || value.Equals("Y")); break;
                    case "FntSub": this.FntSub = (value.Equals("1") || value.Equals("Y")); break;
                    case "FntShd": this.FntShd = (value.Equals("1") || value.Equals("Y")); break;
                }
            }
        }

        public string FntNm
        {
            get
            {
                return _fontName;
            }
            set
            {
                _fontOrigName = value;
                // The name is swapped only when the top object is a DRAROVIOReport. Otherwise the
                // original name is recorded but _fontName stays as it was.
                if (this._topObject != null && this._topObject is DRAROVIOReport)
                {
                    DRAROVIOReport topObj = this._topObject as DRAROVIOReport;
                    _fontName = topObj.SwapFont(_fontOrigName);
                    // fix trim [FE]
                    if (_fontName.Contains('['))
                    {
                        // Drops everything from the first '[' and trims the rest; for example
                        // "Name [A]" becomes "Name".
                        _fontName = _fontName.Remove(_fontName.IndexOf('[')).Trim();
                    }
                }
            }
        }

        /// <summary>
        /// Returns the name as it was given, before any swap or trim.
        /// </summary>
        public string OriginalFontName
        {
            get { return _fontOrigName; }
        }

        public bool HasAdvancedSettings
        {
            // True when swapping or trimming changed the name. Also true when no DRAROVIOReport swap
            // ran, because _fontName then differs from the recorded original.
            get { return _fontOrigName != _fontName; }
        }
    }
}
