/*
 * Describes a font for spreadsheet output as plain settable properties. Equals and GetHashCode let
 * two separately built fonts with identical settings count as one, for example as the same key in
 * a dictionary.
 */
namespace JalriNia.Domain.Layout
{
	public class XLFont
	{
		public string FontName { get; set; }  // Tag="FntNm"
		public double FontSize { get; set; } // Tag="FntSz"
		public bool FontBold { get; set; }   // Tag="FntBold"
		public bool FontItalic { get; set; } // Tag="FntItl"
		public bool FontUnderline{ get; set; } // Tag="FntUl"
		public bool FontStrike{ get; set; }  // Tag="FntStrk"
		public bool FontSuperscript{ get; set; }
		public bool FontSubscript{ get; set; } // Tag="FntSub"
		public bool FontShadow{ get; set; }  // Tag="FntShd"
		public string Colour { get; set; } // Tag="Color" & Property="RGB" -> Calculated it in Calcualetion layer!

		public override bool Equals(object obj)
		{
			if (obj == null)
				return false;
			
			if (!(obj is XLFont))
				return false;

			XLFont xlFontObj = obj as XLFont;

            // Compares all ten properties. The names and colours use ordinal string comparison,
            // and FontSize is compared exactly, so 10.0 and 10.0000001 differ.
            return (FontName == xlFontObj.FontName &&
                  FontSize == xlFontObj.FontSize &&
                  FontBold == xlFontObj.FontBold &&
                  FontItalic == xlFontObj.FontItalic &&
                  FontUnderline == xlFontObj.FontUnderline &&
                  FontStrike == xlFontObj.FontStrike &&
                  FontSubscript == xlFontObj.FontSubscript &&
                  FontSuperscript == xlFontObj.FontSuperscript &&
                  FontShadow == xlFontObj.FontShadow &&
                  Colour == xlFontObj.Colour);

		}

		public override int GetHashCode()
		{
			// XOR keeps equal fonts hashing alike but lets some different fonts collide. For
			// example, a bold-only font and an italic-only font with the same name, size and
			// colour get the same hash, and Equals then tells them apart.
			return (FontName.GetHashCode() ^
                    FontSize.GetHashCode() ^
                    FontBold.GetHashCode() ^
                    FontItalic.GetHashCode() ^
                    FontUnderline.GetHashCode() ^
                    FontStrike.GetHashCode() ^
                    FontSuperscript.GetHashCode() ^
                    FontSubscript.GetHashCode() ^
                    FontShadow.GetHashCode() ^
                    Colour.GetHashCode());
		}
	}
}
