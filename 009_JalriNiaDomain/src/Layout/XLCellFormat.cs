/*
 * Describes one spreadsheet cell format as seven plain values and gives it value equality. Two
 * separately built formats with the same font, fill, border, number format, alignments and wrap
 * compare equal and hash alike, so they can serve as dictionary or set keys.
 */
using DocumentFormat.OpenXml;


namespace JalriNia.Domain.Layout
{
    public class XLCellFormat
    {
        public int fontId { get; set; } //'Font'
        public int fillId { get; set; } //'Cell Colour'
        public int borderId { get; set; } //'Border'
        public int numFormatId { get; set; } //Number Format
        public string hAlign { get; set; } //'Horizontal Alignment'
        public string vAlign { get; set; } //'Vertical Alignment'
        public bool wrap { get; set; } //'Wrap'

        public XLCellFormat() // Default to No Wrap to match JALVORO
        {
            this.wrap = false;
        }

        public override bool Equals(object obj)
        {
            //Check for null and compare run-time types.
            if (obj == null) return false;
            // `is` also accepts subclasses, so the `as` cast below never yields null.
            if (!(obj is XLCellFormat)) return false;

            XLCellFormat otherFormat = obj as XLCellFormat;
            //comparison
            return ((this.fontId == otherFormat.fontId) && (this.fillId == otherFormat.fillId) && (this.borderId == otherFormat.borderId)
                && (this.numFormatId == otherFormat.numFormatId) && (this.hAlign == otherFormat.hAlign) && (this.vAlign == otherFormat.vAlign)
                && (this.wrap == otherFormat.wrap));
        }

        public override int GetHashCode()
        {
            // Null alignments hash as 0. Swapped values such as fontId 1, fillId 2 versus fontId
            // 2, fillId 1 give the same hash, and Equals tells them apart.
            return this.fontId.GetHashCode() ^ this.fillId.GetHashCode() ^ this.borderId.GetHashCode() ^ this.numFormatId.GetHashCode()
                ^ (this.hAlign == null ? 0 : this.hAlign.GetHashCode()) ^ (this.vAlign == null ? 0 : this.vAlign.GetHashCode()) ^ this.wrap.GetHashCode();

        }
    }
}
