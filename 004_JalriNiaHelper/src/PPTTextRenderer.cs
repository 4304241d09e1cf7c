/*
 * Builds one PowerPoint text box on a slide for a text component and fills it with data.
 * RenderText creates the shape, sets its background fill and adds it to the slide's shape tree. It
 * then fills the text body either from a prebuilt XHTML document on the log entry or from one
 * column of the component's rows, handing HTML values to PPTTextHTMLHelper and writing plain
 * values as one paragraph per row. A final pass gives paragraphs holding a single empty run their
 * end-of-paragraph properties.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using log4net;
using System.Reflection;
using System.Xml.Linq;
using DocumentFormat.OpenXml.Drawing;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Presentation;
using Shape = DocumentFormat.OpenXml.Presentation.Shape;
using ShapeProperties = DocumentFormat.OpenXml.Presentation.ShapeProperties;
using Text = DocumentFormat.OpenXml.Drawing.Text;

namespace JalriNia.Helper
{
    public static class PPTTextRenderer
    {
        private static readonly log4net.ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Adds exactly one shape per call when the component has rows and none otherwise; the
        /// shape's id comes from reportDetails.GetUId and its position from logEntry.Position.
        /// </summary>
        public static void RenderText(JalriNia.Domain.RD.DRAROVIOComponent drarovioTextComp, SlidePart partSlide, JalriNia.Domain.ReportDetails reportDetails,
                                      List<string> resourceCache, Dictionary<string, ImagePart> imageParts, RenderLogHelper.RenderLogEntry logEntry,
                                      JalriNia.Helper.OfficeAutomation.OfficeApps msApps)
        {
            // The cast throws InvalidCastException if the component's style is not a text style.
            JalriNia.Domain.RD.DRAROVIOTextStyle textStyle = (JalriNia.Domain.RD.DRAROVIOTextStyle)drarovioTextComp.ComponentStyle;
            ShapeTree shapeTree = partSlide.Slide.CommonSlideData.ShapeTree;

            // Returning before the shape is created means an empty data set leaves the slide
            // unchanged, even when the log entry carries XHTML.
            if (drarovioTextComp.ComponentData.RowList.Count == 0) return;

            Shape shapeText = PresentationHelper.CreateTextBox((uint)reportDetails.GetUId(), "Text Component " + drarovioTextComp.Id, logEntry.Position);

            // If CreateTextBox returned a shape without properties, one is added here so the fill
            // below has a parent.
            ShapeProperties shapeProperties2 = shapeText.GetFirstChild<ShapeProperties>();
            if (shapeProperties2 == null)
            {
                shapeProperties2 = new ShapeProperties();
                shapeText.Append(shapeProperties2);
            }

            // A set A flag on the background colour gives a transparent box; otherwise the
            // colour's GetRGB hex string becomes a solid fill.
            if (textStyle.Default.Font.FontBG.A) shapeProperties2.AppendChild(new NoFill());
            else shapeProperties2.AppendChild(new SolidFill()
                                                  {
                                                      RgbColorModelHex = new RgbColorModelHex() { Val = new DocumentFormat.OpenXml.HexBinaryValue
                                                                                                      {
                                                                                                          Value = textStyle.Default.Font.FontBG.GetRGB()
                                                                                                      }
                                                      }
                                                  });

            // The shape joins the tree before any text is written; the steps below fill its
            // TextBody in place.
            shapeTree.AppendChild(shapeText);

            {
                XDocument docXHTML = logEntry.XHTML;

                // Without prebuilt XHTML, the text comes from the column named by DMSrVal.
                if (docXHTML == null)
                {
                    // Names are compared after ToLower, so matching ignores case; First throws
                    // InvalidOperationException when no column matches.
                    JalriNia.Domain.DS.DRAROVIODataColumn dataCol = drarovioTextComp.ComponentData.ColumnList.Where(c => c.Name.ToLower() == drarovioTextComp.DMSrVal.ToLower()).First();
                    int colno = drarovioTextComp.ComponentData.ColumnList.IndexOf(dataCol);
                    string dataType = dataCol.DataType;
                    for (int i = 0; i < drarovioTextComp.ComponentData.RowList.Count; i++)
                    {
                        JalriNia.Domain.DS.DRAROVIODataRow dataRow = drarovioTextComp.ComponentData.RowList[i];

                        // The cell at colno is read through SortableValue with the column's data
                        // type and the default font case, then turned into a string.
                        string strCellValue = dataRow.SortableValue(colno, dataType, textStyle.Default.Font.FontCase).ToString();

                        int recordCount = drarovioTextComp.ComponentData.RowList.Count;
                        
                        // A value counts as HTML when the column type is "html" or the text opens
                        // with "<html>" in any letter case; for example "<HTML><b>x</b></HTML>"
                        // goes to InsertHTML, while "x" becomes a plain paragraph.
                        if (dataType == "html" || strCellValue.StartsWith("<html>", StringComparison.CurrentCultureIgnoreCase))
                        {
                            // Each HTML row is inserted with part number 1, appending to the same
                            // text body as earlier rows.
                            PPTTextHTMLHelper.InsertHTML(strCellValue, drarovioTextComp, partSlide,
                                                         shapeText.TextBody,
                                                         reportDetails,
                                                         resourceCache,
                                                         imageParts,
                                                         null, 1, msApps);
                        }
                        else
                        {
                            // Each plain row gets its own paragraph sized by the default font,
                            // holding a single run with the raw cell text.
                            DocumentFormat.OpenXml.Drawing.Paragraph paragraph = PPTTextHTMLHelper.CreateParagraph(textStyle.Default.Font.FontSize, textStyle, partSlide, imageParts, reportDetails, resourceCache);
                            shapeText.TextBody.AppendChild(paragraph);

                            Run run = PPTTextHTMLHelper.CreateRun(textStyle.Default.Font, textStyle.Default.Kerning);

                            paragraph.AppendChild(run).AppendChild(new Text(strCellValue));
                        }
                    }
                }
                else
                {
                    // The XHTML root is serialized with formatting disabled, so no indentation
                    // whitespace is added to the markup, and is inserted for the log entry's part
                    // number.
                    PPTTextHTMLHelper.InsertHTML(docXHTML.Root.ToString(SaveOptions.DisableFormatting),
                                                     drarovioTextComp, partSlide,
                                                     shapeText.TextBody,
                                                     reportDetails,
                                                     resourceCache,
                                                     imageParts,
                                                     null, logEntry.PartNo, msApps);
                }

                // For each paragraph whose only run has run properties but null or empty text,
                // end-paragraph run properties built from those run properties are appended once,
                // so the empty line keeps that run's formatting.
                foreach (DocumentFormat.OpenXml.Drawing.Paragraph pa in shapeText.TextBody.Elements<DocumentFormat.OpenXml.Drawing.Paragraph>())
                {
                    DocumentFormat.OpenXml.Drawing.Run r = pa.Elements<DocumentFormat.OpenXml.Drawing.Run>().FirstOrDefault();
                    // ElementAtOrDefault(1) being null means the paragraph has exactly one run.
                    if (r != null && pa.Elements<DocumentFormat.OpenXml.Drawing.Run>().ElementAtOrDefault(1) == null)
                    {
                        if (r.RunProperties != null)
                        {
                            if (r.Text == null || r.Text.Text == null || r.Text.Text == "")
                            {
                                if (!pa.Elements<EndParagraphRunProperties>().Any())
                                {
                                    pa.AppendChild(PresentationHelper.CreateEndParagraphRunProperties(r.RunProperties));
                                }
                            }
                        }
                    }
                }
            }
        }

    }
}
