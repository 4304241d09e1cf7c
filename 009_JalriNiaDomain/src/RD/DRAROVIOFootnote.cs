using System;
using System.Linq;
using System.Collections.Generic;
using System.Globalization;
using JalriNia.Utility;
using JalriNia.Settings;

namespace JalriNia.Domain.RD
{
	/// <summary>
	/// A footnote read from report-definition markup. It holds text, symbol type, symbol and
	/// position. Its font face, style and foreground colour may arrive as ids, which Font()
	/// resolves later against the component style.
	/// </summary>
	[Serializable]
	public class DRAROVIOFootnote : RDObject
	{
		private const string TOP_TAG  = "Footnote";
		
		public string FnTxt;
		public string SymType;
		public string Symbol;
		public string Pos;

		private DRAROVIOFont _font;
		//My variable holding the referece that will be input in the string below.
        private string _fontFaceId;
		//For LT3, other style attrubutes will be stored as a string for the moment and calculated when needed
		private string _fontStyleId;
		private string _fontFGColourId;
        private string _fnSymbolToUse;

		public string CellRow;
		public string Row { get { return CellRow; } }
		/// <summary>1-based place among the grid's footnotes, as @Footnote(n) names it; 0 outside a grid.</summary>
		public int Index { get { DRAROVIOGridStyle grid = _parent as DRAROVIOGridStyle; return grid == null ? 0 : grid.Footnotes.IndexOf(this) + 1; } }
		public string CellCol;			//can be a number, "ML" or "Col#ML"
		public bool RowColsIdxIsML;
		public uint UID;			//used to attach footnotes to cell, it is unique to the cell
		public double CompLeftIndentTwips; //used to help footnotes flow from their parent object left indent

		//FOR TEMPLATE DATA
			
		public DRAROVIOFont Font()
		{
			//To be called from COMPONENT GRID CELL, TEXT STYLE
			if (_fontFaceId != null)
			{
				//This bit below gets the style object from the component and calcllates based on the reference, if it exists
                if (_parent is DRAROVIOHeading || _parent is DRAROVIOCaption)
				{
					// For headings and captions the component style is the grandparent, so the
					// lookup goes one level further up.
					_font = (_parent._parent as DRAROVIOComponentStyle).GetFontById(_font, _fontFaceId, _fontStyleId, _fontFGColourId, null);
				}
				else
				{
                    // Every other parent must be a DRAROVIOComponentStyle for this lookup.
                    _font = (_parent as DRAROVIOComponentStyle).GetFontById(_font, _fontFaceId, _fontStyleId, _fontFGColourId, null);
				}

				//Once calculated, we don't want to do it again
				_fontFaceId = null;
			}

			return _font;
		}

		public string CompAlign = "left";

		/// <summary>
		/// Cell footnotes: the row and column name the cell. The font is bound to the report only
		/// when _topObject is a DRAROVIOReport, so only then are font names swapped.
		/// </summary>
		public DRAROVIOFootnote(RDObject parent, string cellRow, string cellCol, bool rowColsIdxIsML) : base(parent, TOP_TAG)
		{
			this.CellRow = cellRow;
			this.CellCol = cellCol;
			this.RowColsIdxIsML = rowColsIdxIsML;
			_font = new DRAROVIOFont(_topObject as DRAROVIOReport);
		}

		//For Template Data
		public DRAROVIOFootnote(RDObject parent) : base(parent, TOP_TAG)
		{
			// Template data footnotes: DRAROVIOFont keeps _topObject only if it is a DRAROVIOReport.
			_font = new DRAROVIOFont(_topObject);
		}

		/// <summary>
		/// Returns the object that receives the following tags. Colour tags hand off to a new
		/// DRAROVIOColour; empty tags create nothing.
		/// </summary>
		public override RDObject StartTag(string tag, bool isEmptyTag, Dictionary<string, string> attributes)
		{
			//return reference:
			RDObject rc = this;

			//Stop LT3 blank tags doing nasty things!
			if (!isEmptyTag)
			{
				switch (tag)
				{
					case "FontFore":
						_font.FontFore = new DRAROVIOColour(this, "Color");
						rc = _font.FontFore;
						break;
                    case "FnFntFGC":   //Template Data styles - has to be handled here as we pass in a null component parent!
                        if (_parent == null) //If null, this is being called from Template Data
                        {   //this can also be handled in DRAROVIOColour - DRAROVIOColour can reset the tag (_currentTag) to FntFntFGC
                            // With a component parent, FnFntFGC is handled as a value tag, and
                            // ValueTag stores its text as _fontFGColourId.
                            _font.FontFore = new DRAROVIOColour(this, "Color");
                            rc = _font.FontFore;
                        }
                        break;
					case "FontBG":
						_font.FontBG = new DRAROVIOColour(this, "Color");
						rc = _font.FontBG;
						break;
				} //switch
			}
			// Set even for empty tags, so ValueTag routes the next text by this tag.
			_currentTag = tag;
			return rc;
		}

		public override void ValueTag(string value)
		{
			// Empty text leaves the field unchanged.
			if (value == null || value.Length <= 0)
			{
				return;
			}

			switch (_currentTag)
			{
                case "FnTxt":
					FnTxt = value.Trim();
					break;
				case "FnSymTyp":
				case "SymType": //This is to handle the work around needed where LTDS refers to itself in the <Caption/>
					SymType = value;
					break;
				case "FnSym":
				case "Symbol":
					Symbol = value.Trim();
					break;
				case "FnPos":
				case "Pos":
					Pos = value;
					break;
				case "FontName":
				case "FntNm":
					_font.FontName = value;
					break;
                case "FnFntFace": //for Template Data
                    _fontFaceId = value.Trim();
                    break;
				case "FontCase":
					_font.FontCase = value;
					break;
				case "FnFntSz":
				case "FontSize":
					_font.FontSize = double.Parse(value, CultureInfo.InvariantCulture);
					break;
				case "FnFntFGC":
				//For LT3 other style attrubutes will be stored as a string for the moment and calculated when needed
					_fontFGColourId = value.Trim();
					break;
				case "FnFntStyl":
					_fontStyleId = value.Trim();
					break;
				case "FontBold":
				case "FntBold":
					// Only "1" or "Y" count as true; "y", "true" and anything else set false.
					_font.FontBold = (value.Equals("1") || value.Equals("Y")) ? true : false;
					break;
				case "FontItalic":
				case "FntItl":
					_font.FontItalic = (value.Equals("1") || value.Equals("Y")) ? true : false;
					break;
				case "FontUnderline":
				case "FntUl":
					_font.FontUnderline = (value.Equals("1") || value.Equals("Y")) ? true : false;
					break;
				case "FontStrike":
				case "FntStrk":
					_font.FontStrike = (value.Equals("1") || value.Equals("Y")) ? true : false;
					break;
				case "FontSuperscript":
				case "FntSup":
					_font.FontSuperscript = (value.Equals("1") || value.Equals("Y")) ? true : false;
					break;
				case "FontSubscript":
				case "FntSub":
					_font.FontSubscript = (value.Equals("1") || value.Equals("Y")) ? true : false;
					break;
				case "FontShadow":
				case "FntShd":
					_font.FontShadow = (value.Equals("1") || value.Equals("Y")) ? true : false;
					break;
				case "FontBackground":
					_font.FontBackground = value;
					break;
			}
		}
		
		/// <summary>
		/// Null until SetFootnoteSymbol has run; AddFootnote relies on this to number a footnote
		/// only once.
		/// </summary>
		public string GetFootnoteSymbol()
		{
			return _fnSymbolToUse;
		}

        //See DRAROVIOChart, AddFootnoteSequenceValues for making Pie Chart reference values from footnotes
        public string SetFootnoteSymbol(long id)
        {
            // The first call fixes the symbol. Later calls ignore id and return the same value, so
            // a footnote keeps its number when added again.
            if (_fnSymbolToUse == null) //if there isn't already a set seqeuence value
            {
                switch (SymType)
                {
                    case "Sequence":
                        switch (Symbol)
                        {
                            case "1":
                                _fnSymbolToUse = id.ToString();
                                break;
                            case "A":
                                // NumberToLetter is given a zero-based index, so id 1 is passed as
                                // 0.
                                _fnSymbolToUse = NumericConverter.NumberToLetter(id - 1, false);
                                break;
                            case "a":
                                _fnSymbolToUse = NumericConverter.NumberToLetter(id - 1, true);
                                break;
                            case "i":
                                // The long id is cast to int; the upper-case form below is this
                                // same string upper-cased.
                                _fnSymbolToUse = NumericConverter.ConvertToRomanNumerals((int)id);
                                break;
                            case "I":
                                _fnSymbolToUse = NumericConverter.ConvertToRomanNumerals((int)id).ToUpper();
                                break;
                            case null:
                            case "": //this is what we get with no tag, so probably should be normal number. Zero indexed starts at zero
                                _fnSymbolToUse = id.ToString();
                                break;
                            default: //Any other sequence format is not supported
                                // An unknown sequence format stops processing rather than falling
                                // back to plain numbers.
                                throw new MidalinFatalException("Unsupported NumberFormatValues: " + Symbol);
                        }
                        break;
                    default: //anything else is a character symbol
                        // id is not used here; AddFootnote passes -1 for these footnotes.
                        _fnSymbolToUse = Symbol;
                        break;
                }
            }
            return _fnSymbolToUse;
        }

		/// <summary>
		/// Template data footnotes, which have no parent, are equal when position, symbol, symbol
		/// type and text match, so the caches' Contains check keeps one of each. All others compare
		/// by hash code.
		/// </summary>
		public override bool Equals(object obj)
		{
			if (obj == null)
				return false;
			
			if (!(obj is DRAROVIOFootnote))
				return false;

			DRAROVIOFootnote fnObj = obj as DRAROVIOFootnote;

			if (_parent == null && fnObj._parent == null)
			{
				//For Template Data Component footnotes, compare on their content to avoid duplication
                return (Pos == fnObj.Pos && Symbol == fnObj.Symbol && SymType == fnObj.SymType && FnTxt == fnObj.FnTxt);
			}

			return GetHashCode() == fnObj.GetHashCode();
		}    

		public override int GetHashCode()
		{
			//For Template Data Component footnotes, the hash code is based on their content
			if (_parent == null)
			{
                // Matches the content comparison in Equals, so equal template footnotes hash
                // alike. A missing field hashes as an empty one.
                return ((Pos ?? "").GetHashCode() ^ (Symbol ?? "").GetHashCode() ^ (SymType ?? "").GetHashCode() ^ (FnTxt ?? "").GetHashCode());
			}

			return base.GetHashCode();
		}
	}
}
