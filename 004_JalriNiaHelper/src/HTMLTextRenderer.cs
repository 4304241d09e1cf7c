/*
 * Renders a text component as an HTML table with one row per data row, written into the current
 * page. RenderText picks the data column named by DMSrVal, resolves system variables in each
 * value, and builds the table, data-cell, span, paragraph and bullet-cell styles once, on the
 * first row. Each row gets an optional bullet cell from CreateImageRowElement and a data cell.
 * That cell holds either encoded plain text or HTML rewritten by InsertHTML and ProcessHTML, which
 * retarget external links, restyle paragraphs and replace or drop marker images. All markup and
 * the collected style strings go into a single chunk at the end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using log4net;
using System.Reflection;
using HtmlAgilityPack;
using JalriNia.Domain;
using JalriNia.Domain.DS;
using JalriNia.Domain.RD;
using JalriNia.FTP;
using JalriNia.Settings;
using JalriNia.Utility;
using System.IO;
using System.Web;
using JalriNia.DAO;
using JalriNia.Helper.OfficeAutomation;

namespace JalriNia.Helper
{
	class HTMLTextRenderer
	{
		private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		/// <summary>
		/// Adds one chunk holding the whole component, or nothing when the data set is empty.
		/// </summary>
		public static void RenderText(HTMLReport htmlReport, DRAROVIOComponent drarovioTextComp,
			ReportDetails reportDetails, List<string> resourceCache, bool doneToc,
			OfficeApps msApps, GeneralDAO dao)
		{
			HTMLPage htmlPage = htmlReport.CurrentHTMLPage();

			// Get the component style to use
			DRAROVIOTextStyle drarovioTextStyle = (DRAROVIOTextStyle) drarovioTextComp.ComponentStyle;

			// An empty data set adds nothing to the page, not even the TOC bookmark.
			if (drarovioTextComp.ComponentData.RowList.Count == 0)
			{
				return;
			}

			//find the data item that matches the 'variable' name in the component parameters
			DRAROVIODataColumn drarovioDataCol = drarovioTextComp.ComponentData.ColumnList.Where(c => c.Name.ToLower() == drarovioTextComp.DMSrVal.ToLower()).First();
			int colIndex = drarovioTextComp.ComponentData.ColumnList.IndexOf(drarovioDataCol);
			string colDataType = drarovioDataCol.DataType;

			StringBuilder builderText = new StringBuilder();
			DRAROVIODataRow drarovioDataRow;
			List<string> styles = new List<string>();

			string dRowStyle = null;
			string spanStyle = null;
			string paraStyle = null;

			string imageRowStyle = null;
			string tableStyle = null;

			// All class ids are reserved before any row, so they are consumed even when a style
			// such as the bullet cell's is never built.
			string dRowClass = "textDRow" + htmlPage.NextClassId();
			string spanClass = "textSpan" + htmlPage.NextClassId();
			string paraClass = "textParagraph" + htmlPage.NextClassId();

			string imageRowClass = "imageDRow" + htmlPage.NextClassId();
			string tableClass = "textComponentT" + htmlPage.NextClassId();
			string bulletSpanStyleC = "bulletSpanC" + htmlPage.NextClassId();

			// The bookmark comes first in this component's markup, ahead of the wrapping div.
			if (!doneToc)
			{
				builderText.Append(HTMLHelper.BookmarkTOC(htmlPage, drarovioTextStyle.TOCEntry));
				doneToc = true;
			}
			var alVar = HTMLHelper.AlignComponentValue(drarovioTextStyle.Default.Align);
			builderText.Append(HTMLHelper.DivOpenTag(alVar));

			builderText.Append(HTMLHelper.TableOpenTag(tableClass));

			bool calculatedStyles = false;
			bool isFirstBullet = false;

			for (int row = 0; row < drarovioTextComp.ComponentData.RowList.Count; row++)
			{
				drarovioDataRow = drarovioTextComp.ComponentData.RowList[row];
				// The cell value passes through SortableValue with the default font case before
				// being turned into a string.
				var sortable = drarovioDataRow.SortableValue(colIndex, colDataType, drarovioTextStyle.Default.Font.FontCase);
				var item = sortable.ToString();

				// Resolve system variables in the data text
				item = HTMLHelper.ResolveSystemVariables(htmlReport, item, dao, reportDetails);

				// Styles depend only on the component style, not on the row, so they are built
				// once, on the first row.
				if (!calculatedStyles)
				{

					tableStyle = CreateTableStyle(reportDetails, htmlPage, resourceCache, drarovioTextStyle, tableClass);
					if (drarovioTextStyle.Lists.List != "None")
					{
						imageRowStyle = CreateImageRowStyle(reportDetails,htmlPage, resourceCache, drarovioTextStyle, imageRowClass);
					}

					dRowStyle = CreateDataRowStyle(drarovioTextStyle, dRowClass);
					spanStyle = CreateSpanStyle(drarovioTextStyle, spanClass);
					paraStyle = CreateParagraphStyle(drarovioTextStyle, paraClass);

					calculatedStyles = true;
				}

				builderText.Append(HTMLHelper.OpenTableRow());

				// Any List value other than None adds a bullet cell before the data cell; row + 1
				// makes numbering start at 1.
				if (drarovioTextStyle.Lists.List != "None")
				{
					builderText.Append(HTMLHelper.OpenTableCell(imageRowClass));
					builderText.Append(CreateImageRowElement(reportDetails, htmlReport, resourceCache, drarovioTextStyle,
						row + 1, spanClass, paraClass, styles, isFirstBullet, bulletSpanStyleC));
					// After the first bullet this flag stops CreateImageRowElement from adding the
					// character-bullet style again.
					isFirstBullet = true;
					builderText.Append(HTMLHelper.CloseTableCell());
				}
				// A column typed html, or a value starting with <html> in any case, is inserted as
				// markup; everything else is HTML-encoded and wrapped in the shared span and
				// paragraph classes.
				if (colDataType == "html" || item.StartsWith("<html>", StringComparison.CurrentCultureIgnoreCase))
				{
					builderText.Append(HTMLHelper.OpenTableCell(dRowClass));
					builderText.Append(InsertHTML(htmlPage, item, drarovioTextStyle, reportDetails, resourceCache, msApps));
				}
				else
				{
					builderText.Append(HTMLHelper.OpenTableCell(dRowClass));
					item = HttpUtility.HtmlEncode(item);
					string ts1 = HTMLHelper.CreateSpan(item, spanClass);
					string tp = HTMLHelper.CreateParagraph(ts1, paraClass);
					builderText.Append(tp);
				}
				builderText.Append(HTMLHelper.CloseTableCell());
				builderText.Append(HTMLHelper.CloseTableRow());

			}

			builderText.Append(HTMLHelper.TableCloseTag());
			builderText.Append(HTMLHelper.DivCloseTag());

			// imageRowStyle stays null when no list is used and is added as is. Any bullet-span
			// style that CreateImageRowElement added already sits ahead of these five.
			styles.Add(dRowStyle);
			styles.Add(spanStyle);
			styles.Add(paraStyle);
			styles.Add(imageRowStyle);
			styles.Add(tableStyle);
			htmlPage.addHTMLChunk(new HTMLChunk(builderText.ToString(), styles));

		}

		/// <summary>
		/// Builds the outer table class: auto width, no padding or border spacing, alignment and
		/// side indents from the default style (truncated to whole points), zero top and bottom
		/// margins, and the default font size.
		/// </summary>
		public static string CreateTableStyle(ReportDetails reportDetails, HTMLPage htmlPage, List<string> resourceCache, DRAROVIOTextStyle drarovioTextStyle, string className)
		{
			HTMLCSSStyle htmlCSSStyle = new HTMLCSSStyle(className);

			string width = "width:auto";
			htmlCSSStyle.Add(width);

			string padding = "padding:0pt";
			htmlCSSStyle.Add(padding);

			var hl = HTMLHelper.AlignTextValue(drarovioTextStyle.Default.Align);
			htmlCSSStyle.Add("text-align:" + hl.ToLower());

			var right = (int)MeasureConverter.TwipsToPoints(drarovioTextStyle.Default.RIndTwips);
			var mr = "margin-right:" + right + "pt";
			htmlCSSStyle.Add(mr);

			var left = (int)MeasureConverter.TwipsToPoints(drarovioTextStyle.Default.LIndTwips);
			var ml = "margin-left:" + left + "pt";
			htmlCSSStyle.Add(ml);
			htmlCSSStyle.Add("margin-top:0pt");
			htmlCSSStyle.Add("margin-bottom:0pt");

			htmlCSSStyle.Add("border-spacing:0pt");
			if (!drarovioTextStyle.Default.Font.FontBG.A)
			{
				var bgnd = "background-color:#" + drarovioTextStyle.Default.Font.FontBG.GetRGB();
				htmlCSSStyle.Add(bgnd);
			}

			string fontsize = "font-size:" + drarovioTextStyle.Default.Font.FontSize + "pt";
			htmlCSSStyle.Add(fontsize);

			return htmlCSSStyle.CreateStyleElementContent();
		}

		/// <summary>
		/// Carries only the background colour, so the class has no rules when the FontBG check
		/// fails.
		/// </summary>
		public static string CreateSpanStyle(DRAROVIOTextStyle drarovioTextStyle, string className)
		{
			HTMLCSSStyle htmlCSSStyle = new HTMLCSSStyle(className);

			DRAROVIOTextDefault drarovioTextDefault = drarovioTextStyle.Default;

			if (!drarovioTextDefault.Font.FontBG.A)
			{
				var bgnd = "background-color:#" + drarovioTextDefault.Font.FontBG.GetRGB();
				htmlCSSStyle.Add(bgnd);
			}

			return htmlCSSStyle.CreateStyleElementContent();
		}

		/// <summary>
		/// Unlike the table indents, space before and after are not truncated, so fractional point
		/// values can appear.
		/// </summary>
		public static string CreateParagraphStyle(DRAROVIOTextStyle drarovioTextStyle, string className)
		{
			HTMLCSSStyle htmlCSSStyle = new HTMLCSSStyle(className);

			DRAROVIOTextDefault drarovioTextDefault = drarovioTextStyle.Default;

			//Margins

			var sp = MeasureConverter.TwipsToPoints(drarovioTextDefault.SpBfrTwips);
			htmlCSSStyle.Add("margin-top:" + sp + "pt");

			var sa = MeasureConverter.TwipsToPoints(drarovioTextDefault.SpAftTwips);
			htmlCSSStyle.Add("margin-bottom:" + sa + "pt");

			htmlCSSStyle.Add("margin-left:0pt");
			htmlCSSStyle.Add("margin-right:0pt");
			
			double gap = 0;
			// The gap is ignored for Single. A line-height is set only when the gap exceeds 1.312
			// times the font size; for example, a 12pt font needs a gap above 15.744pt.
			if (drarovioTextStyle.Default.GapTyp != "Single")
			{
				gap = MeasureConverter.TwipsToPoints(drarovioTextStyle.Default.GapTwips);
			}

			if (gap > drarovioTextStyle.Default.Font.FontSize*1.312)
			{
				htmlCSSStyle.Add("line-height:" + gap + "pt");
			}

			return htmlCSSStyle.CreateStyleElementContent();
		}

		/// <summary>
		/// Font family, size, weight, style, decoration, vertical alignment, shadow and colour for
		/// the data cell, plus letter spacing only when kerning is positive.
		/// </summary>
		public static string CreateDataRowStyle(DRAROVIOTextStyle drarovioTextStyle, string className)
		{
			HTMLCSSStyle htmlCSSStyle = new HTMLCSSStyle(className);

			DRAROVIOTextDefault drarovioTextDefault = drarovioTextStyle.Default;
			//Font
			var ff = "font-family:" + drarovioTextDefault.Font.FontName;
			htmlCSSStyle.Add(ff);
			var fs = "font-size:" + drarovioTextDefault.Font.FontSize + "pt";
			htmlCSSStyle.Add(fs);

			if (drarovioTextDefault.Font.FontBold)
			{
				htmlCSSStyle.Add("font-weight:" + "bold");
			}

			if (drarovioTextDefault.Font.FontItalic)
			{
				htmlCSSStyle.Add("font-style:" + "italic");
			}
			if (drarovioTextDefault.Font.FontUnderline)
			{
				htmlCSSStyle.Add("text-decoration:" + "underline");
			}
			if (drarovioTextDefault.Font.FontStrike)
			{
				htmlCSSStyle.Add("text-decoration:" + "line-through");
			}

			#region FontSupSubNormal
			if (drarovioTextDefault.Font.FontSuperscript)
			{
				htmlCSSStyle.Add("vertical-align:" + "super");
			}
			if (drarovioTextDefault.Font.FontSubscript)
			{
				htmlCSSStyle.Add("vertical-align:" + "sub");
			}
			#endregion

			#region FontShadow
			if (drarovioTextDefault.Font.FontShadow)
			{
				string fontShadow = "text-shadow:0.1em 0.1em #333";
				htmlCSSStyle.Add(fontShadow);
			}
			#endregion

			if (!drarovioTextDefault.Font.FontFore.A)
			{
				var frgnd = "color:#" + drarovioTextDefault.Font.FontFore.GetRGB();
				htmlCSSStyle.Add(frgnd);
			}
			htmlCSSStyle.Add("padding:0pt");
			htmlCSSStyle.Add("margin:0pt");

			#region FontKerning
			if (drarovioTextDefault.Kerning > 0.0)
			{
				var ls = "letter-spacing:" + drarovioTextDefault.Kerning + "pt";
				htmlCSSStyle.Add(ls);
			}
			#endregion
			return htmlCSSStyle.CreateStyleElementContent();
		}


		# region BulletImage
		/// <summary>
		/// The bullet cell is top- and left-aligned with no padding, and its width is the bullet
		/// indent from CommonConstants converted to points.
		/// </summary>
		public static string CreateImageRowStyle(ReportDetails reportDetails, HTMLPage htmlPage, List<string> resourceCache, DRAROVIOTextStyle drarovioTextStyle,string className)
		{
			HTMLCSSStyle htmlCSSStyle = new HTMLCSSStyle(className);
			string imgWidth = "width:" + MeasureConverter.TwipsToPoints(CommonConstants.BULLET_INDENT_TWIPS) + "pt";

			htmlCSSStyle.Add("vertical-align:top");
 			htmlCSSStyle.Add("text-align:left");
			htmlCSSStyle.Add("padding:0pt");
			htmlCSSStyle.Add("margin:0pt");
			htmlCSSStyle.Add(imgWidth);

			return htmlCSSStyle.CreateStyleElementContent();
		}

		/// <summary>
		/// Returns the bullet markup for one row: Sequential numbering from seq, a picture bullet
		/// when IsPic is set, or otherwise a character bullet.
		/// </summary>
		public static string CreateImageRowElement(ReportDetails reportDetails, HTMLReport htmlReport, List<string> resourceCache, DRAROVIOTextStyle drarovioTextStyle, long seq,
			string spanClass, string pClass, List<string> styles, bool doneBulletStyle, string bulletSpanClass)
		{
			HTMLPage htmlPage = htmlReport.CurrentHTMLPage();
			string img = string.Empty;
			string imgElement;
			string extraStyles = "";

			// Numbered bullets reuse the data span and paragraph classes, so the number gets the
			// same styling as the text.
			if (drarovioTextStyle.Lists.List == "Sequential")
			{
				//sequential bullet
				string bulletText = HTMLHelper.CreateListNumbering(seq,drarovioTextStyle.Lists);
				return HTMLHelper.CreateParagraph(HTMLHelper.CreateSpan(bulletText, spanClass), pClass);
			}
			else if (drarovioTextStyle.Lists.IsPic)
			{
				//image bullet
				img = HTMLHelper.EmbedHTMLBullet(reportDetails, htmlPage, drarovioTextStyle.Lists.U, resourceCache);
				// The picture gets an inline margin-top equal to the text's space before, matching
				// the paragraph's top margin.
				var sp = MeasureConverter.TwipsToPoints(drarovioTextStyle.Default.SpBfrTwips);
				extraStyles = "style=\"margin-top:" + sp + "pt;\"";
			}
			else
			{
				//must be character bullet
				if (!doneBulletStyle)
				{
					HTMLCSSStyle htmlCSSStyle = new HTMLCSSStyle(bulletSpanClass);
					string ff = "font-family:" + drarovioTextStyle.Lists.Font;
					htmlCSSStyle.Add(ff);
					string fs = "font-size:" + drarovioTextStyle.Lists.Size + "pt";
					htmlCSSStyle.Add(fs);
					string frgnd =  "color:#" + drarovioTextStyle.Lists.GetRGB();
					htmlCSSStyle.Add(frgnd);
					styles.Add(htmlCSSStyle.CreateStyleElementContent());
				}
				// Lists.Char is cast directly to a char to give the bullet glyph.
				char c = (char) drarovioTextStyle.Lists.Char;
				return HTMLHelper.CreateSpan(c.ToString(), bulletSpanClass);
			}

			imgElement = "<img " + extraStyles + " src=\"" + img + "\" />";
			return imgElement;
		}

		#endregion

		# region ProcessHTML
		/// <summary>
		/// Wraps the fragment into one html root and serialises it as XML through HtmlAgilityPack
		/// so LINQ to XML can load it. It then rewrites the markup with ProcessHTML and passes the
		/// result through HTMLHelper.StripHTMLTags.
		/// </summary>
		private static string InsertHTML(HTMLPage htmlPage, string htmlText, DRAROVIOTextStyle drarovioTextStyle, ReportDetails reportDetails,
											List<string> resourceCache, OfficeApps msApps)
		{
			// &nbsp; is not a predefined XML entity, so it is swapped for HTMLHelper.whiteSpace
			// before the XML round-trip.
			htmlText = htmlText.Replace("&nbsp;", HTMLHelper.whiteSpace);
			htmlText = htmlText.Trim();

			// Text without a leading <html> is wrapped, so the document has a single root element.
			if (!htmlText.StartsWith("<html>", StringComparison.CurrentCultureIgnoreCase))
			{
				htmlText = "<html>" + htmlText + "</html>";
			}
			var document = new HtmlDocument();
			document.LoadHtml(htmlText);
			// The flag is set before either Save, so both saved copies are XML; xhtml1 is the copy
			// that ProcessHTML parses.
			document.OptionOutputAsXml = true;

			using (var memoryStream = new MemoryStream())
			{
				using (var xmlWriter = XmlWriter.Create(memoryStream))
				{
					StringWriter writer1 = new StringWriter();
					document.Save(writer1);
					string xhtml1 = (writer1.GetStringBuilder().ToString());
					document.Save(xmlWriter);
					memoryStream.Position = 0;

					string content = ProcessHTML(htmlPage, xhtml1, reportDetails, resourceCache, drarovioTextStyle, msApps);
					content = HTMLHelper.StripHTMLTags(content);

					return content;
				}
			}
		}

		/// <summary>
		/// Parses the XML text into an XDocument, makes three passes over links, paragraphs and
		/// images, and returns the serialised document.
		/// </summary>
		private static string ProcessHTML(HTMLPage htmlPage, string xhtml1, ReportDetails reportDetails, List<string> resourceCache,
			DRAROVIOTextStyle drarovioTextStyle, OfficeApps msApps)
		{
			XDocument doc = new XDocument();
			using (StringReader reader = new StringReader(xhtml1))
			{
				doc = XDocument.Load(XmlReader.Create(reader));
			}

			var links = from e in doc.Descendants()
						where e.Name.LocalName.ToLower() == "a"
						select e;

			foreach (XElement e in links)
			{
				XName anchorName = "href";
				if (e.Attribute(anchorName) != null)
				{
					XName targetName = "target";
					// Links containing #bookmark_ stay in the same window; all other links get
					// target _blank.
					if (!e.Attribute(anchorName).Value.Contains("#bookmark_"))
					{
						e.SetAttributeValue(targetName, "_blank");
					}
				}
			}

			var parags = from e in doc.Descendants()
						 where e.Name.LocalName.ToLower() == "p"
						 select e;

			double spaceBefore = MeasureConverter.TwipsToPoints(drarovioTextStyle.Default.SpBfrTwips);
			string p1 = "margin-top:" + spaceBefore + "pt";

			double spaceAfter = MeasureConverter.TwipsToPoints(drarovioTextStyle.Default.SpAftTwips);
			string p2 = "margin-bottom:" + spaceAfter + "pt";

			string p3 = "margin-left:0pt";
			string p4 = "margin-right:0pt";

			double gap = 0;
			if (drarovioTextStyle.Default.GapTyp != "Single")
			{
				gap = MeasureConverter.TwipsToPoints(drarovioTextStyle.Default.GapTwips);
			}

			// Any existing inline style is kept and the spacing rules are appended after it. For
			// example, style color:red; with 12pt before and 6pt after becomes
			// color:red;margin-bottom:6pt;margin-top:12pt;margin-left:0pt;margin-right:0pt;.
			foreach (XElement e in parags)
			{
				XName styleName = "style";

				string newStyle = string.Empty;
				if (e.Attribute(styleName) != null)
				{
					newStyle = e.Attribute(styleName).Value;
				}
				if (gap > drarovioTextStyle.Default.Font.FontSize*1.312)
				{
					newStyle += "line-height:" + gap + "pt;";
				}
				newStyle += p2 + ";" + p1 + ";" + p3 + ";" + p4 + ";";
				e.SetAttributeValue(styleName, newStyle);
			}

			var imgs = doc.Descendants().Where(e => e.Name.LocalName.ToLower() == "img").ToList();
			// Walking the materialised list backwards lets images be replaced or removed from the
			// tree while the loop runs.
			for (int i = imgs.Count() - 1; i >= 0; i--)
			{
				XElement e = imgs[i];

				if (e.HasAttributes)
				{
					var attrs = e.Attributes();
					foreach (var attr in attrs)
					{
						if (attr.Name.LocalName.ToLower() == "src")
						{
							string s = attr.Value.Trim();

							// Only the file name after the last slash or backslash is compared,
							// unescaped and lowercased, so folders and case do not affect the
							// match.
							int x = s.LastIndexOfAny(new char[] { '\\', '/' });
							string altSrc = x == -1 ? s : s.Substring(x + 1);
							altSrc = Uri.UnescapeDataString(altSrc).ToLower();

							// The alt text is the footnote body. It is wrapped in a Footnote
							// element, parsed into a footnote object, and the image is replaced by
							// a span holding the marker.
							if (altSrc == "vrsfootnote.gif")
							{
								//handle footnote marker
								XName xname = "alt";
								string v = e.Attribute(xname).Value;

								//create footnote object
								MemoryStream footstream = new MemoryStream(Encoding.UTF8.GetBytes("<Footnote>" + v + "</Footnote>"));
								DRAROVIOFootnote footnote = new DRAROVIOFootnote(null);
								WRSXMLParser.ParseXML(footstream, footnote);

								string marker = "<span>" + HTMLHelper.CreateFootnoteMarker(htmlPage, footnote, drarovioTextStyle) + "</span>";
								XElement elMarker = new XElement("span");
								elMarker = XElement.Parse(marker);
								e.ReplaceWith(elMarker);
							}
							else if (altSrc == "insert_fn.gif")
							{
								// Marker images for footnote insertion, page breaks and keep
								// options produce no output and are simply removed.
								e.Remove();
							}
							else if (altSrc == "insert_pagebreak.gif")
							{
								e.Remove();
							}
							else if (altSrc == "keepwithnext.gif")
							{
								e.Remove();
							}
							else if (altSrc == "keeptogether.gif")
							{
								e.Remove();
							}
							else
							{
								// Other images are embedded and src becomes the returned name. A
								// name ending in red.png adds an error to the owning component: a
								// time-stamped "File not found" when VerboseErrorMessages is 0,
								// otherwise the image name.
								string imgName = HTMLHelper.EmbedHTMLPicture(reportDetails, htmlPage, altSrc, resourceCache, msApps);
								attr.Value = imgName;
								if (imgName.EndsWith("red.png"))
								{
									if (ConfigurationHelper.GetGlobalValue("VerboseErrorMessages", "1").Trim().Equals("0"))
									{
										(drarovioTextStyle._parent as DRAROVIOComponent).AddNewError("File not found " + DateTime.Now.ToString("[yyyy-MM-dd HH:mm:ss,fff]"));
									}
									else
									{
										(drarovioTextStyle._parent as DRAROVIOComponent).AddNewError("Could not find image file " + altSrc);
									}
								}
							}
						}
					}
				}
			}

			// The returned string still contains tags; InsertHTML then passes it through
			// StripHTMLTags.
			return doc.ToString();
		#endregion
		}

	}
}
