using System;
using System.Collections.Generic;
using System.Linq;
using JalriNia.Domain.Layout;
using JalriNia.Utility;

namespace JalriNia.Domain.RD
{
    /// <summary>
    /// puesdo abstract class for layouts of DRAROVIOText, VRSTOC and DRAROVIOGrid 
    /// </summary>
    [Serializable()]
    abstract public class DRAROVIOComponentStyle : RDObject
    {
        /// <summary>
        /// -1 marks a final size as not set. The Final properties then fall back to the matching
        /// non-final field.
        /// </summary>
        private double _componentFinalAvailableWidthTwips = -1;
        private double _componentFinalActualWidthTwips = -1;
        private double _componentFinalAvailableHeightTwips = -1;
        private double _componentFinalActualHeightTwips = -1;

        /// <summary>
        /// Top lavel tag
        /// </summary>
        private const string TOP_TAG = "Style";
        /// <summary>
        /// Collection o colours
        /// </summary>
        private Dictionary<string, DRAROVIOColour> _colours = null;
        /// <summary>
        /// Collection of line
        /// </summary>
        private Dictionary<string, DRAROVIOLine> _borders = null;
        /// <summary>
        /// Collection of font faces
        /// </summary>
        private Dictionary<string, DRAROVIOFont2> _fontFaces = null;
        /// <summary>
        /// Collection of font styles, but it actually stores font sizes not font styles
        /// </summary>
        private Dictionary<string, DRAROVIOFont2> _fontStyles = null;

        // cached value

        /// <summary>
        /// Heading preceding this VRSTOC, DRAROVIOText or DRAROVIOGrid
        /// </summary>
        public DRAROVIOHeading PrecedingHeading;
        /// <summary>
        /// Caption following this VRSTOC, DRAROVIOText or DRAROVIOGrid
        /// </summary>
        public DRAROVIOCaption Caption;
        /// <summary>
        /// Message indicating there is no data after applying filter
        /// </summary>
        public DRAROVIONoData NoData;
        /// <summary>
        /// Indicator of this component to setup ToC
        /// </summary>
        public TOCEntry TOCEntry;
        /// <summary>
        /// -1 is the unset value for these sizes. Indents start at 0 and alignment at "left".
        /// </summary>
        public double ComponentActualWidthTwips = -1.0;
        public double PHWidthTwips = -1.0;
        public double ComponentAvailableWidthTwips = -1.0;
        public double ComponentAvailableHeightTwips = -1.0;
        public double ComponentActualHeightTwips = -1.0;
        public double ComponentLIndTwips = 0;
        public double ComponentRIndTwips = 0;
        public string ComponentAlignment = "left";
        public string TOCText = "";
        public bool DoneCalcWidth = false;
        public SideBySide SideBySideContainer = null;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="parent">owning component</param>
        public DRAROVIOComponentStyle(DRAROVIOComponent parent): base(parent, TOP_TAG)
        {
        }

        #region Theme loading from parser

        /// <summary>
        /// Setup up colour collection during parser
        /// </summary>
        /// <param name="colours"></param>
        protected void SetColours(Dictionary<string, DRAROVIOColour> colours)
        {
            // Only the reference is stored, so later changes to the passed dictionary show here
            // too.
            _colours = colours;
        }
        /// <summary>
        /// Setup up border collection during parser
        /// </summary>
        /// <param name="borders"></param>
        protected void SetBorders(Dictionary<string, DRAROVIOLine> borders)
        {
            _borders = borders;
        }
        /// <summary>
        /// Setup up font face collection during parser
        /// </summary>
        /// <param name="fontFaces"></param>
        protected void SetFontFaces(Dictionary<string, DRAROVIOFont2> fontFaces)
        {
            _fontFaces = fontFaces;
        }
        /// <summary>
        /// Setup up font style/size collection during parser
        /// </summary>
        /// <param name="fontStyles"></param>
        protected void SetFontStyles(Dictionary<string, DRAROVIOFont2> fontStyles)
        {
            _fontStyles = fontStyles;
        }
        #endregion

        /// <summary>
        /// Get DRAROVIOColour object by ID
        /// </summary>
        /// <param name="id">colour ID</param>
        /// <returns>DRAROVIOColour object</returns>
        public DRAROVIOColour GetColourById(string id)
        {
            // An unknown id throws KeyNotFoundException. Lookups also fail while no colour
            // collection has been set.
            return _colours[id];
        }

        /// <summary>
        /// Get DRAROVIOLine object by ID
        /// </summary>
        /// <param name="id">border ID</param>
        /// <returns>DRAROVIOLine object</returns>
        public DRAROVIOLine GetLineById(string id)
        {
            return _borders[id];
        }

        /// <summary>
        /// Get DRAROVIOFont object by font do DRAROVIOFont object
        /// </summary>
        /// <param name="font">DRAROVIOFont object blank</param>
        /// <param name="faceId">font face ID</param>
        /// <param name="styleId">font The ID has nothing to do with style(Bold, italic..), it's font size</param>
        /// <param name="fgId">colour ID for foreground</param>
        /// <param name="bgId">ID for background</param>
        /// <returns>DRAROVIOFont object that user Blank DRAROVIOFont object passed</returns>
        public DRAROVIOFont GetFontById(DRAROVIOFont font, string faceId, string styleId, string fgId, string bgId)
        {
            // Fills the caller's object and returns that same object. The face name comes from
            // faceId and every style flag from styleId. An unknown id in either throws.
            font.FontName = _fontFaces[faceId].FntNm;
            font.FontBold = _fontStyles[styleId].FntBold;
            font.FontItalic = _fontStyles[styleId].FntItl;
            font.FontUnderline = _fontStyles[styleId].FntUl;
            font.FontStrike = _fontStyles[styleId].FntStrk;
            font.FontSuperscript = _fontStyles[styleId].FntSup;
            font.FontSubscript = _fontStyles[styleId].FntSub;
            font.FontShadow = _fontStyles[styleId].FntShd;
            // A null colour id leaves the font's existing colour untouched.
            if (fgId != null) { font.FontFore = _colours[fgId]; }
            if (bgId != null) { font.FontBG = _colours[bgId]; }
            return font;
        }
        /// <summary>
        /// Say ComponentActualWidthTwips is 5000 and no final width is set: this returns 5000.
        /// After setting 4800 it returns 4800. Setting -1 brings back the fallback. The other three
        /// Final properties follow the same rule.
        /// </summary>
        public double ComponentFinalActualWidthTwips {
            get {
                if (_componentFinalActualWidthTwips != -1) {
                    return _componentFinalActualWidthTwips;
                }
                else {
                    return ComponentActualWidthTwips;
                }
            }
            set {
                _componentFinalActualWidthTwips = value;
            }
        }
        public double ComponentFinalAvailableWidthTwips {
            get {
                if (_componentFinalAvailableWidthTwips != -1) {
                    return _componentFinalAvailableWidthTwips;
                }
                else {
                    return ComponentAvailableWidthTwips;
                }
            }
            set {
                _componentFinalAvailableWidthTwips = value;
            }
        }
        public double ComponentFinalActualHeightTwips {
            get {
                if (_componentFinalActualHeightTwips != -1) {
                    return _componentFinalActualHeightTwips;
                }
                else {
                    return ComponentActualHeightTwips;
                }
            }
            set {
                _componentFinalActualHeightTwips = value;
            }
        }
        public double ComponentFinalAvailableHeightTwips {
            get {
                if (_componentFinalAvailableHeightTwips != -1) {
                    return _componentFinalAvailableHeightTwips;
                }
                else {
                    return ComponentAvailableHeightTwips;
                }
            }
            set {
                _componentFinalAvailableHeightTwips = value;
            }
        }
    }
}
