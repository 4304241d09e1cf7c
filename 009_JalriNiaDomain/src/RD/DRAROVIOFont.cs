using System;
using System.Linq;

namespace JalriNia.Domain.RD
{
	/// <summary>
	/// Font settings parsed from markup. When bound to a report, names pass through the report's
	/// font swap, and the name as given is kept separately.
	/// </summary>
	[Serializable]
	public class DRAROVIOFont
	{
		private DRAROVIOReport _drarovioReport; //need to make sure this doesn't throw a cast exception
		private string _fontName = "";
		private string _fontOrigName;

		public double FontSize;
		public bool   FontBold;
		public bool   FontItalic;
		public bool   FontUnderline;
		public bool   FontStrike;
		public bool   FontSuperscript; //XL Only
		public bool   FontSubscript;
		public bool   FontShadow;
		public string FontCase = "";
		public DRAROVIOColour FontFore;
		public DRAROVIOColour FontBG;
		public string FontBackground = "";

		/// <summary>
		/// Any object that is not a DRAROVIOReport leaves the font unbound, so names are kept as given.
		/// </summary>
		public DRAROVIOFont(object drarovioReport)
		{
			if (drarovioReport is DRAROVIOReport)
			{
				_drarovioReport = (DRAROVIOReport)drarovioReport;
			}
		}

		//Needed by Advanced settings in ed to update font name while holiding a copy of the original font name
		public DRAROVIOFont(DRAROVIOFont font, object drarovioReport)
		{
			if (drarovioReport is DRAROVIOReport)
			{
				_drarovioReport = (DRAROVIOReport)drarovioReport;
			}

			// Copies from the original name, so the new font runs the swap again instead of
			// keeping the swapped name.
			FontName = font.OriginalFontName;
			FontCase = font.FontCase;
			FontSize = font.FontSize;
			FontBold = font.FontBold;
			FontItalic = font.FontItalic;
			FontUnderline = font.FontUnderline;
			FontStrike = font.FontStrike;
			FontSuperscript = font.FontSuperscript;
			FontSubscript = font.FontSubscript;
			FontShadow = font.FontShadow;
			if (font.FontFore != null)
			{
				FontFore = new DRAROVIOColour(font.FontFore);
			}
			if (font.FontBG != null)
			{
				FontBG = new DRAROVIOColour(font.FontBG);
			}
			FontBackground = font.FontBackground;
		}

		public string FontName
		{
			get
			{
				return _fontName;
			}
			set
			{
				//Store the original in case it needs to be reset by the GUI
				_fontOrigName = _fontName = value;
 
				if (_drarovioReport != null)
				{
					// The swapped name is cut at its first '[' and trimmed, so "Arial [x]" becomes
					// "Arial".
					_fontName = _drarovioReport.SwapFont(_fontOrigName);
                    //check for length then for an actual bit and get rid of murshed ones:
                    if (_fontName.Contains('['))                                                
					{
                        _fontName = _fontName.Remove(_fontName.IndexOf('['));
                        _fontName = _fontName.Trim();
                    }
				}
			}
		}

		public string OriginalFontName
		{
			get
			{
				return _fontOrigName;
			}
		}

		public bool HasAdvancedSettings
		{
			get
			{
				// True whenever the stored name differs from the given one, including when only a
				// bracketed suffix was removed.
				return  (_fontOrigName != _fontName);
			}
		}

		public object TopObject
		{
			get
			{
				return _drarovioReport;
			}
		}
	}
}
