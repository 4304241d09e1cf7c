/*
 * Turns a downloaded WordML grid into an HTML chunk on the report's current page. RenderGrid reads
 * the file, patches entities and system variables, parses the text as XML and pulls out the head
 * style block. A first pass over the elements turns footnote data into footnote markers and embeds
 * images, logging an error on the grid component for each missing image. A second pass strips the
 * footnote attributes and the placeholder images. The first div under body, optionally preceded by
 * a TOC bookmark, is then added to the page together with the extracted style.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using System.Xml;
using System.Web;
using System.IO;
using System.Reflection;
using log4net;
using JalriNia.Domain;
using JalriNia.Domain.RD;
using JalriNia.Utility;
using JalriNia.Settings;
using JalriNia.DAO;
using JalriNia.Helper.OfficeAutomation;

namespace JalriNia.Helper 
{
	internal class HTMLGridRenderer
	{
		private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

		public static void RenderGrid(HTMLReport htmlReport, DRAROVIOComponent drarovioGridComp, ReportDetails reportDetails,
									  List<string> resourceCache, bool doneToc, OfficeApps msApps, GeneralDAO dao)
		{
			HTMLPage page = htmlReport.CurrentHTMLPage();
			DRAROVIOGridStyle drarovioGridStyle = (DRAROVIOGridStyle)drarovioGridComp.ComponentStyle;
			// The helper yields a local file path, which is then read whole into wordML.
			String htmlURL = UtilityHelper.DownloadWordMLFile(reportDetails.TenancyId, reportDetails.TenancyCd, drarovioGridStyle.WordMLURL, reportDetails);
			String wordML = String.Empty;
			using(StreamReader reader = new StreamReader(htmlURL))
			{
				wordML = reader.ReadToEnd();
			}
			//Replace &nbsp; to &#160; in the XML file, or the Parent HTML file's DocType must be in the format of
			//<!DOCTYPE HTML PUBLIC "-//W3C//DTD HTML 4.01 Transitional//EN" "http://www.w3.org/TR/html4/transitional.dtd">
			wordML = wordML.Replace("&nbsp;", "&#160;");
			// Leading whitespace would make XmlReader reject an XML declaration that follows it.
			wordML = wordML.Trim();
			
			// Variables are resolved on the raw text before parsing, so their substituted values
			// are parsed as part of the XML.
			wordML = HTMLHelper.ResolveSystemVariables(htmlReport, wordML, dao, reportDetails);
			XDocument doc = new XDocument();
			using(StringReader sr = new StringReader(wordML))
			{
				doc = XDocument.Load(XmlReader.Create(sr));
			}
			XName xNameHead = "head";
			XName xNameStyle = "style";
			// The code expects both head and style to exist; the style text is kept for the final
			// chunk and removed from the document.
			XElement styleElement = doc.Root.Element(xNameHead).Element(xNameStyle);
			String styleStr = styleElement.Value.Trim();
			styleElement.Remove();

			IEnumerable<XElement> resultEle = doc.Descendants();
			foreach(XElement ele in resultEle)
			{
				if (ele.HasAttributes)
				{
					if (ele.Name.LocalName.ToLower() == "td")
					{
						//whether the cell has referenced any footnote
						XAttribute footnoteAttr = ele.Attribute("footnote");
						if(footnoteAttr != null)
						{
							//put the footnote into a td element
							
							String fxmlStr = footnoteAttr.Value;
							// The attribute holds URL-encoded footnote XML, which is parsed as it
							// stands into a new footnote.
							fxmlStr = HttpUtility.UrlDecode(fxmlStr, Encoding.UTF8);
							
							DRAROVIOFootnote newFootnote = new DRAROVIOFootnote(null);
							MemoryStream fms = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(fxmlStr));
							WRSXMLParser.ParseXML(fms, newFootnote);
							// The marker string is wrapped in a span so XElement.Parse gets a
							// single root element, and the marker is appended inside the cell.
							String marker = "<span>" + HTMLHelper.CreateFootnoteMarker(htmlReport.CurrentHTMLPage(), newFootnote, drarovioGridComp.ComponentStyle) + "</span>";
							XElement markerEle = XElement.Parse(marker);
							ele.Add(markerEle);
						}
					}
					else if (ele.Name.LocalName.ToLower() == "img")
					{
						//grids that contain images
						XName xImgNameSrc = "src";
						XAttribute imgSrcAttr = ele.Attribute(xImgNameSrc);
						if(imgSrcAttr != null)
						{
							String imgSrcValue = imgSrcAttr.Value.Trim();
							int idx = imgSrcValue.LastIndexOfAny(new char[] { '\\', '/' });
							String imgFileName = (idx == -1) ? imgSrcValue
															 : imgSrcValue.Substring(idx + 1);
							imgFileName = Uri.UnescapeDataString(imgFileName).ToLower();
							// Only the lowercased, unescaped last path segment is compared, e.g.
							// "pics\DRAROVIOFootnote.GIF" gives "vrsfootnote.gif".
							if (imgFileName == "vrsfootnote.gif")
							{
								//grids that contains footnotes
								XName xNameFntAlt = "alt";
								String attrAlt = ele.Attribute(xNameFntAlt).Value;
								attrAlt = HttpUtility.UrlDecode(attrAlt, Encoding.UTF8);

								//create new footnote object from the footnote picture tag data and find its index in the page
								DRAROVIOFootnote fnt = new DRAROVIOFootnote(null);
								// Unlike the td case, the decoded alt text has no root of its own,
								// so it is wrapped in a Footnote element before parsing; the
								// marker goes right after the image, which the second pass
								// removes.
								MemoryStream msFnt = new MemoryStream(System.Text.Encoding.UTF8.GetBytes("<Footnote>" + attrAlt + "</Footnote>"));
								WRSXMLParser.ParseXML(msFnt, fnt);
								String marker = "<span>" + HTMLHelper.CreateFootnoteMarker(htmlReport.CurrentHTMLPage(), fnt, drarovioGridComp.ComponentStyle) + "</span>";
								XElement markerEle = new XElement("span");
								markerEle = XElement.Parse(marker);
								ele.AddAfterSelf(markerEle);
							}
							else
							{
								// Other images are embedded by their bare file name, and the
								// returned value replaces src.
								String attVal = HTMLHelper.EmbedHTMLPicture(reportDetails, page, imgFileName, resourceCache, msApps);
								imgSrcAttr.Value = attVal;

								// A value ending in red.png is treated as a missing image; with
								// VerboseErrorMessages set to 0 the error gives only a timestamp,
								// otherwise it names the file.
								if(attVal.EndsWith("red.png"))
								{
									if(ConfigurationHelper.GetGlobalValue("VerboseErrorMessages", "1").Trim().Equals("0"))
									{
										drarovioGridComp.AddNewError("File not found " + DateTime.Now.ToString("[yyyy-MM-dd HH:mm:ss,fff]"));
									}
									else
									{
										drarovioGridComp.AddNewError("Could not find image file " + imgFileName);
									}
								}
							}

						}
					}
				}
			}
			// Descendants are copied to a list and walked from the end, so removing an image
			// element does not disturb the traversal.
			List<XElement> resultStyles = doc.Descendants().ToList();
			for (int i = resultStyles.Count - 1; i >=0; i--)
			{
				XElement ele = resultStyles[i];
				if (ele.HasAttributes)
				{
					IEnumerable<XAttribute> attrs = ele.Attributes();
					if (ele.Name.LocalName.ToLower() == "td")
					{
						foreach (XAttribute attri in attrs)
						{
							if (attri.Name.LocalName.ToLower() == "footnote")
								attri.Remove();
						}
					}
					else if(ele.Name.LocalName.ToLower() == "img")
					{
						foreach(XAttribute attri in attrs)
						{
							if(attri.Name.LocalName.ToLower() == "src")
							{
								String imgSrcValue = attri.Value.ToLower().Trim();
								int idx = imgSrcValue.LastIndexOfAny(new char[] { '\\', '/' });
								String imgFileName = (idx == -1) ? imgSrcValue
																: imgSrcValue.Substring(idx + 1);
								imgFileName = Uri.UnescapeDataString(imgFileName).ToLower();
								// For footnote placeholders and these marker images the whole img
								// element is removed, not only the attribute.
								if (imgFileName == "vrsfootnote.gif" 
									|| imgFileName == "insert_fn.gif"
									|| imgFileName == "insert_pagebreak.gif"
									|| imgFileName == "keepwithnext.gif"
									|| imgFileName == "keeptogether.gif")
								{
									ele.Remove();
								}
							}
						}
					}
				}
			}

			XName xNameDiv = "div";
			XName xNameBody = "body";
			// Only the first div under body is emitted; any other body content is dropped.
			XElement currentDoc = doc.Root.Element(xNameBody).Element(xNameDiv);
			String tocStr = String.Empty;
			if(!doneToc)
			{
				tocStr = HTMLHelper.BookmarkTOC(page, drarovioGridStyle.TOCEntry);
				doneToc = true;
			}
			// The TOC bookmark, if any, is prepended to the div markup, and the extracted style
			// travels with the chunk.
			HTMLChunk finalHTMLChunk = new HTMLChunk(tocStr + currentDoc.ToString(), styleStr);
			htmlReport.CurrentHTMLPage().addHTMLChunk(finalHTMLChunk);
		}
	}
}
