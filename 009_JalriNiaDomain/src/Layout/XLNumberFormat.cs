namespace JalriNia.Domain.Layout {
	/// <summary>
	/// Represents a cell number format within the entire workbook in the ExcelML
	/// </summary>
	public class XLNumberFormat {

		public string NumberFormat {
			get;
			set;
		}

		/// <summary>
		/// Index of the number format
		/// </summary>
		public int ID {
			get;
			set;
		}

		/// <summary>
		/// Two formats are equal when their format strings match. ID is ignored, so a lookup finds
		/// an existing entry whatever its index.
		/// </summary>
		public override bool Equals( object obj ) {
			if ( obj == null ) return false;
			if( !( obj is XLNumberFormat ) ) return false;

			XLNumberFormat fmt = obj as XLNumberFormat;
			return ( this.NumberFormat == fmt.NumberFormat );
		}

		/// <summary>
		/// The hash uses only the format string, to match Equals.
		/// </summary>
		public override int GetHashCode() {
			return NumberFormat.GetHashCode();
		}

	}
}
