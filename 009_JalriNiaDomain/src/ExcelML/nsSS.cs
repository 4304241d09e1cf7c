/*
 * Holds the XML names used to read or write the ExcelML spreadsheet format: attribute names
 * qualified with the office spreadsheet namespace, and element names built from plain strings.
 * Each name is created once by the static initializers and shared by all callers.
 */
using System.Xml.Linq;

namespace JalriNia.Domain.ExcelML {
	public static class nsSS {

		// Spreadsheet
		public static XNamespace nsss = "urn:schemas-microsoft-com:office:spreadsheet";
		/// <summary>
		/// Each attribute name is the namespace plus a local name, so it matches only attributes in
		/// that namespace, such as a prefixed StyleID whose prefix is bound to the spreadsheet
		/// namespace.
		/// </summary>
		public static XName ID = nsss + "ID";
		public static XName Horizontal = nsss + "Horizontal";
		public static XName Vertical = nsss + "Vertical";
		public static XName Name = nsss + "Name";
		public static XName FontName = nsss + "FontName";
		public static XName Size = nsss + "Size";
		public static XName Color = nsss + "Color";
		public static XName Bold = nsss + "Bold";
		public static XName Italic = nsss + "Italic";
		public static XName Underline = nsss + "Underline";
		public static XName StrikeThrough = nsss + "StrikeThrough";
		/// <summary>
		/// Subscript and Superscript are made from plain strings, so unlike their neighbours they
		/// have an empty namespace and match only unqualified names.
		/// </summary>
		public static XName Subscript = "Subscript";
		public static XName Superscript = "Superscript";
		public static XName Pattern = nsss + "Pattern";
		public static XName Format = nsss + "Format";
		public static XName Position = nsss + "Position";
		public static XName LineStyle = nsss + "LineStyle";
		public static XName Weight = nsss + "Weight";
		public static XName WrapText = nsss + "WrapText";
		public static XName ExpandedColumnCount = nsss + "ExpandedColumnCount";
		public static XName ExpandedRowCount = nsss + "ExpandedRowCount";
		public static XName AutoFitHeight = nsss + "AutoFitHeight";
		public static XName AutoFitWidth = nsss + "AutoFitWidth";
		public static XName Height = nsss + "Height";
		public static XName Width = nsss + "Width";
		public static XName StyleID = nsss + "StyleID";
		public static XName MergeAcross = nsss + "MergeAcross";
		public static XName Type = nsss + "Type";
		public static XName Index = nsss + "Index";

		/// <summary>
		/// These element names carry no namespace; XName equality compares both namespace and local
		/// name, so they match only elements whose namespace is empty.
		/// </summary>
		public static XName Styles = "Styles";
		public static XName Style = "Style";
		public static XName Alignment = "Alignment";
		public static XName Font = "Font";
		public static XName Interior = "Interior";
		public static XName NumberFormat = "NumberFormat";
		public static XName Borders = "Borders";
		public static XName Border = "Border";
		public static XName Worksheet = "Worksheet";
		public static XName Table = "Table";
		public static XName Column = "Column";
		public static XName Row = "Row";
		public static XName Cell = "Cell";
		public static XName Data = "Data";
	}
}
