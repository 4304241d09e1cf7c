using System;
using System.Collections.Generic;
using log4net;
using System.Reflection;

namespace JalriNia.Helper
{
	/// <summary>Represents HTML CSS style.</summary>
	public class HTMLCSSStyle
	{
		/// <summary>Style rows list.</summary>
		private List<string> styleRows = new List<string>();
		/// <summary>The style name.</summary>
		private string styleName = string.Empty;

		/// <summary>Gets the log. </summary>
		private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		/// <summary>Initializes a new instance of the HTMLCSSStyle class. </summary>
		/// <param name="styleName">The Style Name.</param>
		public HTMLCSSStyle(string styleName)
		{
			this.styleName = styleName;
		}

		/// <summary>Add a style to this CSS style.</summary>
		/// <param name="style">The style row string.</param>
		public void Add(string style)
		{
			// Null, empty and whitespace-only rows are dropped. Kept rows are stored untrimmed.
			if (style != null && style.Trim().Length > 0)
			{
				this.styleRows.Add(style);
			}
		}

		/// <summary>Gets the Style Rows.</summary>
		/// <returns>The styles list.</returns>
		public List<string> GetStyleRows()
		{
			// Returns the live list, so rows added through it skip the blank check in Add.
			return this.styleRows;
		}

		/// <summary>Gets the style name.</summary>
		/// <returns>Name of the style.</returns>
		public string GetName()
		{
			return this.styleName;
		}

		/// <summary>Creates the style element content.</summary>
		/// <returns>The style element contents.</returns>
		public string CreateStyleElementContent()
		{
			System.Text.StringBuilder styleString = new System.Text.StringBuilder();
			// Style "hdr" with row "color:red" gives ".hdr{", "color:red;", "}", each followed by
			// HTMLHelper.newLine. A ';' is appended, so rows should not end with one.
			styleString.Append("." + this.styleName + "{").Append(HTMLHelper.newLine);
			foreach (string s in this.styleRows)
			{
				styleString.Append(s).Append(";").Append(HTMLHelper.newLine);
			}
			styleString.Append("}").Append(HTMLHelper.newLine);
			return styleString.ToString();
		}
        /// <summary>
        /// Compares the style rows of this style with those of the given style.
        /// There is no member checking before usage
        /// </summary>
        /// <param name="htmlCssClass">The style to compare with.</param>
        /// <returns>true if both styles have the same rows in the same order.</returns>
		public bool Equals(HTMLCSSStyle htmlCssClass)
		{
			// The name is ignored; rows are compared in order and case-sensitively. A null
			// argument throws NullReferenceException.
			if (htmlCssClass.GetStyleRows().Count != this.styleRows.Count)
				return false;
			for (int i = 0; i < this.styleRows.Count; i++)
			{
				if (!this.styleRows[i].Equals(htmlCssClass.GetStyleRows()[i]))
					return false;
			}
			return true;
		}
	}
}
