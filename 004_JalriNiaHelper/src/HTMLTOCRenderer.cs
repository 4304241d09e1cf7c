/*
 * Renders a report's table of contents as HTML. RenderTOC walks the TOC entries from the report
 * details, emits one bookmark chunk before the first entry, then calls CreateHyperlink once per
 * entry. CreateHyperlink builds a CSS class from the TOC default style plus per-level overrides
 * and applies the font-case rule. It then splits the entry text at the $ts$ marker into a
 * fixed-width leading span and the rest, and adds a chunk with a link to the entry's bookmark on
 * whichever page holds it. The style list created in RenderTOC is shared by all entries, so equal
 * styles are emitted once.
 */
using System.Text.RegularExpressions;
using JalriNia.Domain;
using JalriNia.Domain.Layout;
using JalriNia.Domain.RD;
using JalriNia.Utility;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Threading;
using System.Web;

namespace JalriNia.Helper
{
	public class HTMLTOCRenderer
	{
		/// <summary>
		/// Entries are rendered in list order. With an empty entry list nothing is added, not even
		/// the bookmark, and passing doneToc as true skips the bookmark entirely.
		/// </summary>
		public static void RenderTOC(HTMLReport htmlReport, DRAROVIOComponent drarovioTOCComp, ReportDetails reportDetails, bool doneToc)
		{
			HTMLPage htmlPage = htmlReport.CurrentHTMLPage();

			List<TOCEntry> tEList = reportDetails.TOCProperties.TOCEntries;
			VRSTOCStyle drarovioTOCStyle = (VRSTOCStyle) drarovioTOCComp.ComponentStyle;

			// Shared by every CreateHyperlink call in this run, so an entry whose computed style
			// equals an earlier one reuses that class and adds no new style element.
			List<HTMLCSSStyle> htmlCSSStyleList = new List<HTMLCSSStyle>();

			for (int i = 0; i < tEList.Count; i++)
			{
				TOCEntry tEntry = tEList[i];
				TOCLevel toLevel = tEntry.Level;
				// Only the first entry triggers the bookmark chunk because doneToc is set right
				// after, so the bookmark precedes every hyperlink chunk on the page.
				if (!doneToc)
				{
					string toc = HTMLHelper.BookmarkTOC(htmlPage, drarovioTOCStyle.TOCEntry);
					htmlPage.addHTMLChunk(new HTMLChunk(toc));
					doneToc = true;
				}

				CreateHyperlink(htmlReport, toLevel, drarovioTOCStyle.Default, tEntry, htmlCSSStyleList);
			}
		}

		/// <summary>
		/// Each call adds exactly one chunk to the current page, carrying the tab-span style when
		/// tab overrides exist, the entry style when it is new, and the anchor markup.
		/// </summary>
		private static void CreateHyperlink(HTMLReport htmlReport, TOCLevel toLevel, VRSTOCDefault drarovioTOCDefault, TOCEntry tocEntry, List<HTMLCSSStyle> htmlCSSStyleList)
		{
			StringBuilder allContent = new StringBuilder();
			HTMLPage htmlPage = htmlReport.CurrentHTMLPage();

			// Encoding happens before the marker check and the case conversion; the $ts$ marker
			// contains no HTML special characters, so it survives encoding unchanged.
			string content = EncodeText(tocEntry.TOCTextOutput);

			HTMLChunk chunk = new HTMLChunk(string.Empty);

			string withPreTab1 = string.Empty;
			string postTab = string.Empty;
			string pageNum1 = string.Empty;
			string delimiter1 = @"\$ts\$";
			bool found = false;
			string tabSpanClass = null;
			// The text before $ts$ goes to pageNum1 and the text after it to postTab; only the
			// first two pieces of the split are read.
			if (content.Contains("$ts$"))
			{
				found = true;
				string[] lines = Regex.Split(content, delimiter1);
				pageNum1 = lines[0];
				postTab = lines[1];
			}

			// The summed tab overrides, in twips, become the width of an inline-block span that
			// holds the text before the marker; for example, overrides 720 and 720 give 1440
			// twips, which is passed to TwipsToPoints.
			if (toLevel.tabOverrides.Count > 0)
			{
				double tabWidth = 0.0;
				foreach (double value in toLevel.tabOverrides)
				{
					double d = (double)value;
					tabWidth += d;
				}

				// The class name is only set here, so the later null check chooses between plain
				// and span-wrapped leading text.
				tabSpanClass = "tabSpanClass" + htmlPage.NextClassId();

				# region TabConfigSpan
				HTMLCSSStyle tabSpanStyle = new HTMLCSSStyle(tabSpanClass);
				tabSpanStyle.Add("overflow:hidden");

					tabSpanStyle.Add("display:inline-block");
					tabSpanStyle.Add("width:" + MeasureConverter.TwipsToPoints(tabWidth) + "pt");

				// This style goes into the chunk on every call, unlike the entry style, because
				// each call gets a fresh class id.
				chunk.AddStyle(tabSpanStyle.CreateStyleElementContent());
				#endregion
			}

			// Per-entry class name; it is replaced by an earlier style's name when the shared list
			// already holds an equal style.
			string sDLine = "tocP" + htmlPage.NextClassId();
			# region TextStyle
			TOCLevel lEntry = tocEntry.Level;

			HTMLCSSStyle tocStyle = new HTMLCSSStyle(sDLine);

			//Margins
			double rIndTwips = drarovioTOCDefault.RIndTwips;
			// Indents and spacing are truncated to whole points after conversion.
			var rightIndent = (int)MeasureConverter.TwipsToPoints(rIndTwips);
			var marginDirectionR = "margin-right:" + rightIndent + "pt";

			tocStyle.Add(marginDirectionR);

			double lIndTwips = drarovioTOCDefault.LIndTwips;
			// Level overrides are stored as strings and parsed with double.Parse under the current
			// culture, so a non-numeric value throws.
			if (toLevel.overrides.ContainsKey(TOCLevel.LeftIndTwips))
			{
				lIndTwips = double.Parse(toLevel.overrides[TOCLevel.LeftIndTwips]);
			}
			var leftIndent = (int)MeasureConverter.TwipsToPoints(lIndTwips);
			var marginDirectionL = "margin-left:" + leftIndent + "pt";
			tocStyle.Add(marginDirectionL);

			var textAlign = HTMLHelper.AlignTextValue(drarovioTOCDefault.Align);
			tocStyle.Add("text-align:" + textAlign.ToLower());

			double spaceBetween = drarovioTOCDefault.SpBfrTwips;
			double spaceAfter = drarovioTOCDefault.SpAftTwips;

			// Space above and below fall back to the default style's values unless the level
			// overrides them.
			if (toLevel.overrides.ContainsKey(TOCLevel.SPAboveTwips))
			{
				spaceBetween = Double.Parse(toLevel.overrides[TOCLevel.SPAboveTwips]);
			}
			if (toLevel.overrides.ContainsKey(TOCLevel.SPBelowTwips))
			{
				spaceAfter = Double.Parse(toLevel.overrides[TOCLevel.SPBelowTwips]);
			}

			var sp = (int)MeasureConverter.TwipsToPoints(spaceBetween);
			tocStyle.Add("margin-top:" + sp + "pt");

			var sa = (int)MeasureConverter.TwipsToPoints(spaceAfter);
			tocStyle.Add("margin-bottom:" + sa + "pt");

			//Font
			double fontSize = drarovioTOCDefault.Font.FontSize;
			// lEntry is tocEntry.Level, the same object RenderTOC passed in as toLevel, so these
			// overrides come from the same level.
			if (lEntry.overrides.ContainsKey(TOCLevel.FontSize))
			{
				fontSize = double.Parse(lEntry.overrides[TOCLevel.FontSize]);
			}
			string fs = "font-size:" + fontSize + "pt";
			tocStyle.Add(fs);

			string fontFamilyTOC = "font-family:" + drarovioTOCDefault.Font.FontName;
			tocStyle.Add(fontFamilyTOC);

			bool fontBold = drarovioTOCDefault.Font.FontBold;
			bool fontItalic = drarovioTOCDefault.Font.FontItalic;
			bool fontUnderline = drarovioTOCDefault.Font.FontUnderline;
			bool fontSuperscript = drarovioTOCDefault.Font.FontSuperscript;
			bool fontSubscript = drarovioTOCDefault.Font.FontSubscript;
			bool fontStrike = drarovioTOCDefault.Font.FontStrike;
			string fontFore = drarovioTOCDefault.Font.FontFore.GetRGB();


			//Now check for overrides based on the current level setup
			if (lEntry.overrides.ContainsKey(TOCLevel.Bold))
			{
				fontBold = true;
			}
			if (lEntry.overrides.ContainsKey(TOCLevel.Italic))
			{
				fontItalic = true;
			}
			if (lEntry.overrides.ContainsKey(TOCLevel.Underline))
			{
				fontUnderline = true;
			}
			if (lEntry.overrides.ContainsKey(TOCLevel.Superscript))
			{
				fontSuperscript = true;
			}
			if (lEntry.overrides.ContainsKey(TOCLevel.Subscript))
			{
				fontSubscript = true;
			}
			if (lEntry.overrides.ContainsKey(TOCLevel.Strike))
			{
				fontStrike = true;
			}
			if (lEntry.overrides.ContainsKey(TOCLevel.RGB))
			{
				fontFore = lEntry.overrides[TOCLevel.RGB];
			}

			if (fontBold)
			{
				tocStyle.Add("font-weight:" + "bold");
			}
			if (fontItalic)
			{
				tocStyle.Add("font-style:" + "italic");
			}
			if (fontUnderline)
			{
				tocStyle.Add("text-decoration:" + "underline");
			}
			// Superscript wins; subscript is only emitted when superscript is off.
			if (fontSuperscript)
			{
				tocStyle.Add("vertical-align:" + "super");
			}
			else if (fontSubscript)
			{
				tocStyle.Add("vertical-align:" + "sub");
			}
			if (fontStrike)
			{
				tocStyle.Add("text-decoration:" + "line-through");
			}
			// The level's RGB override is only written when this check on the default FontFore
			// passes.
			if (!drarovioTOCDefault.Font.FontFore.A)
			{
				string frgnd = "color:#" + fontFore;
				tocStyle.Add(frgnd);
			}
			if (!drarovioTOCDefault.Font.FontBG.A)
			{
				string bgnd = "background-color:#" + drarovioTOCDefault.Font.FontBG.GetRGB();
				tocStyle.Add(bgnd);
			}

			if (drarovioTOCDefault.Font.FontShadow)
			{
				string fontShadow = "text-shadow:0.1em 0.1em #333";
				tocStyle.Add(fontShadow);
			}

			// Case rules work on the already encoded text, before the final marker split;
			// SmallCaps changes only the CSS, not the text.
			if (drarovioTOCDefault.Font.FontCase.Equals("UpperCase"))
			{
				content = content.ToUpper();
			}
			else if (drarovioTOCDefault.Font.FontCase.Equals("LowerCase"))
			{
				if (!string.IsNullOrEmpty(content))
					content = content.ToLower();
			}
			else if (drarovioTOCDefault.Font.FontCase.Equals("SentenceCase"))
			{
				if (!string.IsNullOrEmpty(content))
					content = content.ConvertToSentenceCase();
			}
			else if (drarovioTOCDefault.Font.FontCase.Equals("SmallCaps"))
			{
				tocStyle.Add("font-variant:small-caps");
			}
			else if (drarovioTOCDefault.Font.FontCase.Equals("TitleCase") || drarovioTOCDefault.Font.FontCase.Equals("TitleCaseSmallCaps"))
			{
				// ToTitleCase follows the current thread's culture rules.
				TextInfo txtInfo = Thread.CurrentThread.CurrentCulture.TextInfo;
				if (!string.IsNullOrEmpty(content))
					content = txtInfo.ToTitleCase(content);
			
				if (drarovioTOCDefault.Font.FontCase.Equals("TitleCaseSmallCaps"))
				{
					tocStyle.Add("font-variant:small-caps");
				}
			}

			#endregion
			// The case-converted text is split again for the final pieces. Without a tab span the
			// leading piece is joined back directly; otherwise it is wrapped in the span and
			// followed by a non-breaking space.
			if (found)
			{
				// the case conversion above may change the marker's case
				string[] parts = Regex.Split(content, delimiter1, RegexOptions.IgnoreCase);
				pageNum1 = parts[0];
				postTab = parts[1];
				if (tabSpanClass == null)
				{
					withPreTab1 = pageNum1;
				}
				else
				{
					withPreTab1 = "<span class=\"" + tabSpanClass + "\">" + pageNum1 + "&#160;" +
					              "</span>";
				}
				content = withPreTab1 + postTab;
			}
			bool styleExists = false;
			// Matching uses HTMLCSSStyle's own Equals; on a match the earlier object's class name
			// goes into the link.
			foreach (HTMLCSSStyle style in htmlCSSStyleList)
			{
				if (tocStyle.Equals(style))
				{
					tocStyle = style;
					styleExists = true;
				}
			}
			if (!styleExists)
			{
				htmlCSSStyleList.Add(tocStyle);
				chunk.AddStyle(tocStyle.CreateStyleElementContent());
			}

			// The href joins the page holding the entry with bookmark_toc_ plus the entry id; for
			// example, id 7 links to that page's #bookmark_toc_7.
			string link = "<a href=\"" +htmlReport.GetPageForTocEntryId(tocEntry.Id) + "#bookmark_toc_" + tocEntry.Id + "\"><p class=\"" + tocStyle.GetName() + "\" >" + content + "</p></a>";

			allContent.Append(link);
			chunk.AddHTML(allContent.ToString());

			htmlPage.addHTMLChunk(chunk);
		}

		/// <summary>
		/// Returns null for null input; otherwise it HTML-encodes and then rewrites the named
		/// entities for less-than, greater-than, quote and ampersand as numeric ones.
		/// </summary>
		private static string EncodeText(string text)
		{
			if (text == null)
			{
				return null;
			}
			// numeric references keep their meaning under the case conversions applied below
			return HttpUtility.HtmlEncode(text)
				.Replace("&lt;", "&#60;")
				.Replace("&gt;", "&#62;")
				.Replace("&quot;", "&#34;")
				.Replace("&amp;", "&#38;");
		}
	}
}
