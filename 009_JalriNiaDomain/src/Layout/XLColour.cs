/*
 * Compares colours by their Colour string with ordinal, case-sensitive ==, so "FF0000" and
 * "ff0000" are different colours, while equal strings give equal objects that also hash alike.
 */
namespace JalriNia.Domain.Layout
{
	public class XLColour
	{
		public string Colour { get; set; } // Tag="Color" & Property="RGB" -> Calculated it in Calcualetion layer!

        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;
            
            if (!(obj is XLColour))
                return false;

            XLColour colourObj = obj as XLColour;

            return (Colour == colourObj.Colour);
        }

        public override int GetHashCode()
        {
            return Colour.GetHashCode();
        }
	}
}
